using UnityEngine;
namespace DeidaraMod {
  /// <summary>
  /// Primary button queue policy. A fresh tap queues the next strike; a hold is accepted
  /// once the buffer window has passed and the button has been down for HoldMin.
  /// </summary>
  public sealed class OneClick {
    /// <summary>
    /// Kept per queue; a chained queue keeps the time of the hold that began under an earlier strike.
    /// </summary>
    float downSince;                            // when THIS hold first went down
    /// <summary>
    /// Starting as down means a button already held when the queue is made is not a new press; it
    /// counts as a hold from downSince.
    /// </summary>
    bool released, wasDown = true;
    // A hold shorter than this counts as a tap.
    public static float HoldMin = 0.22f;
    // `chained` = the previous queue, whose hold start carries over instead of restarting here.
    public OneClick(OneClick chained) { downSince = chained != null ? chained.downSince : Time.fixedTime; }
    // True = a new tap arrived and should begin now, during this strike's recovery.
    public bool Queue(RoR2.InputBankTest.ButtonState b, bool pastBuffer) {
      // Any release during this strike makes every later press a tap that queues at once.
      if (!b.down) { released = true; wasDown = false; return false; }
      // A press after a release restarts the hold timer.
      if (!wasDown) { wasDown = true; downSince = Time.fixedTime; }
      if (released) return true;
      // A held button queues only after the buffer and HoldMin. With a press at 10.00 s and
      // HoldMin 0.22, it first returns true at 10.22 s.
      return pastBuffer && Time.fixedTime - downSince >= HoldMin;
    }
  }
  /// <summary>Per-body time before which the primary cannot be used.</summary>
  public sealed class M1Gate : MonoBehaviour {
    public float readyAt;
    public static void Set(RoR2.CharacterBody b, float fixedTime) {
      // The gate component is added on first use. Later calls only move readyAt.
      if (!b) return; var g = b.GetComponent<M1Gate>() ?? b.gameObject.AddComponent<M1Gate>(); g.readyAt = fixedTime;
    }
    public static bool Open(RoR2.CharacterBody b) {
      // A missing body or a body that never had a gate counts as open.
      var g = b ? b.GetComponent<M1Gate>() : null; return !g || Time.fixedTime >= g.readyAt;
    }
  }
  /// <summary>The base condition with deidara's input lockout added.</summary>
  public sealed class HandsSkillDef : RoR2.Skills.SkillDef {
    /// <summary>
    /// A null slot passes a null body, which the gate treats as open.
    /// </summary>
    public override bool CanExecute(RoR2.GenericSkill skillSlot) =>
      base.CanExecute(skillSlot) && M1Gate.Open(skillSlot ? skillSlot.characterBody : null);
  }
}
