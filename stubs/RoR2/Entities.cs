// Stand-in for RoR2's entity state machines and the stock states (EntityStates.*): interrupt priorities, main/idle/death states, player movement, jumps and skill input.
using System;
using EntityStates;
using ExtraSkillSlots;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type type) { stateType = type; }
        public Type stateType { get; set; }
        public EntityStates.EntityState Instantiate() => stateType != null ? (EntityStates.EntityState)Activator.CreateInstance(stateType) : null;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityStates.EntityState state { get; private set; }
        public EntityStates.EntityState nextState { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject go, string name)
        {
            foreach (var m in go.GetComponents<EntityStateMachine>()) if (m.customName == name) return m;
            return null;
        }

        void Start()
        {
            if (state == null) SetState(nextState ?? initialStateType.Instantiate() ?? new EntityStates.Idle());
        }

        public void SetNextState(EntityStates.EntityState s) { s.outer = this; nextState = s; }
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new EntityStates.Idle());
        public bool HasPendingState() => nextState != null;

        // A state may be interrupted when its minimum interrupt priority is at most the asking priority.
        public bool CanInterruptState(InterruptPriority p) => (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= p;

        public bool SetInterruptState(EntityStates.EntityState s, InterruptPriority p)
        {
            if (!CanInterruptState(p)) return false;
            SetNextState(s);
            return true;
        }

        // The pending state is still readable from the leaving state's OnExit.
        public void SetState(EntityStates.EntityState s)
        {
            s.outer = this;
            state?.OnExit();
            nextState = null;
            state = s;
            s.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() => state?.Update();
    }

    // Keeps the body's machines listed for syncing; a single-player host has nothing to send.
    public class NetworkStateMachine : MonoBehaviour
    {
        [SerializeField] internal EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected T GetComponent<T>() => outer.GetComponent<T>();
        // A single-player host owns every object.
        protected bool isAuthority => NetworkServer.active;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        protected CameraTargetParams cameraTargetParams => outer.GetComponent<CameraTargetParams>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
    }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;

        /// <summary>
        /// Only attack speed is read from the body here; the game's BaseState also takes the
        /// damage, crit and move speed stats on enter.
        /// </summary>
        public override void OnEnter()
        {
            var b = characterBody;
            if (b) attackSpeedStat = b.attackSpeed;
        }

        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);

        // Turns the body toward the aim (at once with snap) and holds aim mode for the duration.
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            var d = GetAimRay().direction;
            var dir = characterDirection;
            if (dir && d != Vector3.zero) { if (snap) dir.forward = d; else dir.moveVector = d; }
            if (characterBody) characterBody.SetAimTimer(duration);
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
    }

    // Spawn state of player bodies: hands over to the body's main state.
    public class SpawnTeleporterState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); outer.SetNextStateToMain(); }
    }

    public class GenericCharacterMain : BaseState
    {
        protected bool jumpInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var ib = inputBank; var body = characterBody; var motor = characterMotor;
            if (!ib || !body) return;
            var moveVector = ib.moveVector;
            jumpInputReceived = ib.jump.justPressed;
            Vector3 aimFlat = ib.aimDirection; aimFlat.y = 0f;
            // Sprint runs while the game's sprint is on and the body moves.
            body.isSprinting = ib.sprint.down && moveVector.sqrMagnitude > 0.01f;
            if (motor) motor.moveDirection = moveVector;
            var dir = characterDirection;
            if (dir) dir.moveVector = body.shouldAim && aimFlat.sqrMagnitude > 1e-4f ? aimFlat : moveVector;
            ProcessJump();
            jumpInputReceived = false;
            if (!isAuthority) return;
            var sl = skillLocator;
            if (sl)
            {
                HandleSkill(sl.primary, ref ib.skill1); HandleSkill(sl.secondary, ref ib.skill2);
                HandleSkill(sl.utility, ref ib.skill3); HandleSkill(sl.special, ref ib.skill4);
            }
            var xl = GetComponent<ExtraSkillLocator>(); var xb = GetComponent<ExtraInputBankTest>();
            if (xl && xb)
            {
                HandleSkill(xl.extraFirst, ref xb.extraSkill1); HandleSkill(xl.extraSecond, ref xb.extraSkill2);
            }
        }

        // A must-key-press skill fires once per press; a press stays unclaimed until a cast succeeds.
        static void HandleSkill(GenericSkill s, ref InputBankTest.ButtonState b)
        {
            if (!b.down || !s || !s.skillDef) return;
            if (s.skillDef.mustKeyPress && b.hasPressBeenClaimed) return;
            if (s.ExecuteIfReady()) b.hasPressBeenClaimed = true;
        }

        // The first jump may leave the ground; every jump counts against maxJumpCount until landing.
        public virtual void ProcessJump()
        {
            var motor = characterMotor; var body = characterBody;
            // Velocity comes straight from move direction and jump power, with no jump sound and
            // no extra boost or feather effect for air jumps, which the game's version adds.
            if (!jumpInputReceived || !motor || !body || motor.jumpCount >= body.maxJumpCount) return;
            Vector3 h = motor.moveDirection; h.y = 0f;
            if (h.sqrMagnitude > 1f) h.Normalize();
            Vector3 v = h * body.moveSpeed;
            v.y = body.jumpPower;
            motor.velocity = v;
            motor.Motor.ForceUnground();
            motor.jumpCount++;
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        public virtual bool shouldAutoDestroy => true;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
            PlayDeathAnimation();
        }

        /// <summary>
        /// The body is empty here, so no death animation plays; in the game this crossfades the
        /// model's animator into its death animation.
        /// </summary>
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }

        // The server removes the body two seconds after death, unless the state holds it.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= 2f && shouldAutoDestroy) UnityEngine.Object.Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.Loader
{
    public class GroundSlam : BaseState { }
}
