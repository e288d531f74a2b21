// Stand-in for the game's entity states (namespaces EntityStates, RoR2): state machines run as the
// game runs them: a state set with SetNextState is entered on the machine's next FixedUpdate, an
// interrupt is taken only at or above the current state's minimum priority, and states count
// fixedAge in FixedUpdate and age in Update. The game cannot be had here.
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Vehicle = 6, Death }

    public struct SerializableEntityStateType
    {
        public string typeName;
        public SerializableEntityStateType(Type type) => typeName = type?.AssemblyQualifiedName;
        public Type stateType => typeName == null ? null : Type.GetType(typeName);
        public EntityState Instantiate() => stateType == null ? null : (EntityState)Activator.CreateInstance(stateType);
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age { get; private set; }
        public float fixedAge { get; private set; }
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        /// <summary>
        /// Every state counts as having authority in this stub, unlike the game, where this depends
        /// on the network authority over the object.
        /// </summary>
        public bool isAuthority => true;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        protected T GetComponent<T>() => outer.GetComponent<T>();
        protected Transform GetModelTransform() { var locator = outer.GetComponent<ModelLocator>(); return locator ? locator.modelTransform : null; }
        protected Animator GetModelAnimator() { var model = GetModelTransform(); return model ? model.GetComponent<Animator>() : null; }
        protected static void Destroy(UnityEngine.Object o) => UnityEngine.Object.Destroy(o);
    }

    public class Uninitialized : EntityState { }
    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, moveSpeedStat, critStat;
        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage; attackSpeedStat = body.attackSpeed; moveSpeedStat = body.moveSpeed; critStat = body.crit;
        }
        protected bool RollCrit() => Util.CheckRoll(critStat);
        protected Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);
        /// <summary>
        /// The duration and snap arguments are ignored: the body turns to the aim at once and no
        /// aim timer is kept, unlike the game, which snaps only when asked and holds the aim for
        /// the duration.
        /// </summary>
        protected void StartAimMode(float duration, bool snap) { if (characterDirection && inputBank) characterDirection.forward = inputBank.aimDirection; }
    }

    public class BaseSkillState : BaseState { }

    /// <summary>The Body machine's main state: moves by the input, and uses a skill whose key is
    /// down.</summary>
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var input = inputBank;
            if (!input) return;
            if (characterMotor) characterMotor.moveDirection = input.moveVector;
            if (characterDirection && input.moveVector.sqrMagnitude > .01f) characterDirection.forward = input.moveVector;
            var skills = skillLocator;
            if (!skills) return;
            if (input.skill1.down && skills.primary) skills.primary.ExecuteIfReady();
            if (input.skill2.down && skills.secondary) skills.secondary.ExecuteIfReady();
            if (input.skill3.down && skills.utility) skills.utility.ExecuteIfReady();
            if (input.skill4.down && skills.special) skills.special.ExecuteIfReady();
        }
    }

    public class GenericCharacterVehicleSeated : BaseState
    {
        protected VehicleSeat vehicleSeat;
        public override void OnEnter() { base.OnEnter(); vehicleSeat = characterBody ? characterBody.currentVehicle : null; }
    }
}

namespace EntityStates
{
    public static class SurvivorPod
    {
    /// <summary>Plays the pod's descent: its Travel bone comes down from the sky over the
    /// animation, then the pod has landed.</summary>
    public class Descent : EntityState
    {
        public static float height = 24, duration = 4;
        Transform travel;
        public override void OnEnter()
        {
            base.OnEnter();
            var animator = GetModelAnimator();
            if (animator) { animator.currentLength = duration; animator.Play("Descent", 0, 0); }
            var locator = GetModelTransform() ? GetModelTransform().GetComponent<ChildLocator>() : null;
            travel = locator ? locator.FindChild("Travel") : null;
        }
        public override void Update()
        {
            base.Update();
            var animator = GetModelAnimator();
            float t = animator ? Mathf.Clamp01(animator.GetCurrentAnimatorStateInfo(0).normalizedTime) : Mathf.Clamp01(age / duration);
            if (travel) travel.localPosition = Vector3.up * (height * (1 - t * t));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var animator = GetModelAnimator();
            if ((animator ? animator.GetCurrentAnimatorStateInfo(0).normalizedTime : fixedAge / duration) >= 1) outer.SetNextState(new Landed());
        }
    }

    public class Landed : EntityState { }
    }
}

namespace RoR2
{
    using EntityStates;

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject go, string name) => go ? go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name) : null;

        void Awake() => state = new Uninitialized { outer = this };
        void Start() { if (state is Uninitialized && nextState == null) SetState(initialStateType.Instantiate() ?? new Idle()); }

        public void SetNextState(EntityState next) { next.outer = this; nextState = next; }
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());
        public bool CanInterruptState(InterruptPriority priority) => (nextState ?? state).GetMinimumInterruptPriority() <= priority;
        public bool SetInterruptState(EntityState next, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(next);
            return true;
        }

        void SetState(EntityState next)
        {
            nextState = null;
            next.outer = this;
            state?.OnExit();
            state = next;
            state.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
        void Update() => state?.Update();
        void OnDestroy() => state?.OnExit();
    }
}
