namespace DeidaraMod
{
    // The creature a clay charge is shaped as; sent as a byte.
    public enum ClayKind
    {
        Spider, Bird, Beetle, Snake
    }

    // A charge's life: thrown and moving, stuck on a body, set down on the ground, or spent.
    // Attached and Placed count as armed. Sent as a byte.
    public enum ClayState
    {
        Moving, Attached, Placed, Gone
    }
}
