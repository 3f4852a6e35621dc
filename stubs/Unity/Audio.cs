// Stand-in for the Wwise sound engine (global namespace): posted events and stopped playing ids are recorded; nothing is heard.
using System.Collections.Generic;
using UnityEngine;

public static class AkSoundEngine
{
    public struct Post
    {
        public uint id;
        public string eventName;
        public GameObject gameObject;
        public float time;
    }

    static uint last;
    public static readonly List<Post> Posted = new List<Post>();
    public static readonly List<uint> Stopped = new List<uint>();

    public static uint PostEvent(string eventName, GameObject go)
    {
        Posted.Add(new Post { id = ++last, eventName = eventName, gameObject = go, time = Time.time });
        return last;
    }

    public static void StopPlayingID(uint id, int fadeMs = 0) => Stopped.Add(id);
}

public class AkGameObj : MonoBehaviour { }
