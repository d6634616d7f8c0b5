// Stand-in for Risk of Rain 2's entity states and skills (EntityStates.*, RoR2.EntityStateMachine, RoR2.Skills.*,
// GenericSkill, SkillLocator, InputBankTest, SetStateOnHurt, CharacterDeathBehavior): plain state machines and skills.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Skills;
using EntityStates;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public string typeName;
        private Type resolved;
        public SerializableEntityStateType(Type stateType) { typeName = ""; resolved = null; this.stateType = stateType; }
        public Type stateType
        {
            get
            {
                if (resolved != null || string.IsNullOrEmpty(typeName)) return resolved;
                var type = Type.GetType(typeName);
                if (type == null)
                {
                    string fullName = typeName.Split(',')[0].Trim();
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                        if ((type = assembly.GetType(fullName)) != null) break;
                }
                return type != null && typeof(EntityState).IsAssignableFrom(type) ? type : null;
            }
            set
            {
                resolved = value != null && typeof(EntityState).IsAssignableFrom(value) ? value : null;
                typeName = resolved != null ? resolved.AssemblyQualifiedName : "";
            }
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age;
        public float fixedAge;

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected bool isAuthority => outer && outer.isAuthority;
        protected CharacterBody characterBody => Get<CharacterBody>();
        protected CharacterMotor characterMotor => Get<CharacterMotor>();
        protected CharacterDirection characterDirection => Get<CharacterDirection>();
        protected ModelLocator modelLocator => Get<ModelLocator>();
        protected InputBankTest inputBank => Get<InputBankTest>();
        protected HealthComponent healthComponent => Get<HealthComponent>();
        protected SkillLocator skillLocator => Get<SkillLocator>();

        private T Get<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        protected T GetComponent<T>() where T : Component => Get<T>();
        protected static void Destroy(UnityEngine.Object obj) { UnityEngine.Object.Destroy(obj); }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void ModifyNextState(EntityState nextState) { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }
        protected ChildLocator GetModelChildLocator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        protected void PlayAnimation(string layerName, string animationStateName) => Animate(layerName, (a, l) => a.Play(animationStateName, l, 0f));
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration) =>
            Animate(layerName, (a, l) => a.Play(animationStateName, l, 0f), playbackRateParam, duration);
        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration) =>
            Animate(layerName, (a, l) => a.CrossFadeInFixedTime(animationStateName, crossfadeDuration, l));
        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) =>
            Animate(layerName, (a, l) => a.CrossFadeInFixedTime(animationStateName, crossfadeDuration, l), playbackRateParam, duration);
        // Enters a state on the model's layer; with a rate parameter, only for a positive duration.
        void Animate(string layerName, Action<Animator, int> enter, string playbackRateParam = null, float duration = 0f)
        {
            var animator = GetModelAnimator();
            if (!animator || playbackRateParam != null && duration <= 0f) return;
            int layer = animator.GetLayerIndex(layerName);
            if (layer < 0) return;
            animator.speed = 1f;
            if (playbackRateParam != null) animator.SetFloat(playbackRateParam, 1f);
            enter(animator, layer);
            if (playbackRateParam != null) SetPlaybackRate(animator, layer, playbackRateParam, duration);
        }
        // As the game does: the rate parameter scales the entered state's clip so it lasts `duration`.
        private static void SetPlaybackRate(Animator animator, int layer, string playbackRateParam, float duration)
        {
            animator.Update(0f);
            var info = animator.IsInTransition(layer) ? animator.GetNextAnimatorStateInfo(layer) : animator.GetCurrentAnimatorStateInfo(layer);
            float length = info.length > 0f ? info.length : 1f;
            animator.SetFloat(playbackRateParam, length / duration);
        }
    }

    public class BaseState : EntityState
    {
        protected float damageStat;
        protected float attackSpeedStat;
        protected float critStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }

        protected bool isGrounded => characterMotor && characterMotor.isGrounded;
        protected bool RollCrit() => characterBody && characterBody.RollCrit();

        protected Ray GetAimRay()
        {
            var bank = inputBank;
            if (bank) return bank.GetAimRay();
            var t = transform;
            return t ? new Ray(t.position, t.forward) : new Ray(Vector3.zero, Vector3.forward);
        }

        protected void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            var direction = characterDirection;
            if (direction && aimRay.direction != Vector3.zero)
            {
                if (snap) direction.forward = aimRay.direction;
                direction.moveVector = aimRay.direction;
            }
            var bank = inputBank;
            if (bank) bank.aimModeUntil = Mathf.Max(bank.aimModeUntil, Time.fixedTime + duration);
        }
    }

    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class Idle : EntityState { }

    // The state every machine holds before its first real state.
    internal sealed class Uninitialized : EntityState { }

    public class BaseCharacterMain : BaseState { }

    public class GenericCharacterMain : BaseCharacterMain
    {
        protected Vector3 moveVector;
        protected Vector3 aimDirection;
        protected bool jumpInputReceived;
        protected bool sprintInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        protected virtual void GatherInputs()
        {
            var bank = inputBank;
            if (!bank) return;
            moveVector = bank.moveVector;
            aimDirection = bank.aimDirection;
            sprintInputReceived |= bank.sprint.down;
            jumpInputReceived |= bank.jump.justPressed;
        }

        public virtual void HandleMovements()
        {
            var motor = characterMotor;
            var direction = characterDirection;
            var bank = inputBank;
            if (motor) motor.moveDirection = moveVector;
            if (direction)
            {
                if (bank && Time.fixedTime < bank.aimModeUntil)
                {
                    var aim = aimDirection; aim.y = 0f;
                    direction.moveVector = aim.sqrMagnitude > 1e-6f ? aim.normalized : moveVector;
                }
                else direction.moveVector = moveVector;
            }
            ProcessJump();
            var body = characterBody;
            if (body) body.isSprinting = sprintInputReceived && moveVector.sqrMagnitude > 0.01f;
        }

        public virtual void ProcessJump()
        {
            var motor = characterMotor;
            var body = characterBody;
            if (!jumpInputReceived || !motor || !body) return;
            if (motor.jumpCount >= body.maxJumpCount) return;
            // Every jump here uses bonuses fixed at 1, with no animation or effect. The game's
            // GenericCharacterMain raises both bonuses to 1.5 for jumps beyond the body's base
            // jump count, and it plays jump animation and effects.
            ApplyJumpVelocity(motor, body, 1f, 1f, false);
            motor.jumpCount++;
        }

        public static void ApplyJumpVelocity(CharacterMotor characterMotor, CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault = false)
        {
            if (!characterMotor || !characterBody) return;
            Vector3 direction = characterMotor.moveDirection;
            direction.y = 0f;
            float magnitude = direction.magnitude;
            if (magnitude > 1f) direction /= magnitude;
            Vector3 velocity = direction * characterBody.moveSpeed * horizontalBonus;
            velocity.y = characterBody.jumpPower * verticalBonus;
            if (vault) velocity = direction * characterBody.moveSpeed + Vector3.up * characterBody.jumpPower;
            characterMotor.velocity = velocity;
            if (characterMotor.Motor) characterMotor.Motor.ForceUnground(0.1f);
        }

        protected virtual bool CanExecuteSkill(GenericSkill skillSlot) => true;

        private void PerformInputs()
        {
            if (isAuthority)
            {
                var bank = inputBank;
                var locator = skillLocator;
                if (bank && locator)
                {
                    HandleSkill(locator.primary, ref bank.skill1);
                    HandleSkill(locator.secondary, ref bank.skill2);
                    HandleSkill(locator.utility, ref bank.skill3);
                    HandleSkill(locator.special, ref bank.skill4);
                }
            }
            jumpInputReceived = false;
            sprintInputReceived = false;
        }

        private void HandleSkill(GenericSkill skillSlot, ref InputBankTest.ButtonState button)
        {
            if (!skillSlot || !button.down || !skillSlot.skillDef) return;
            if (skillSlot.skillDef.mustKeyPress && button.hasPressBeenClaimed) return;
            if (CanExecuteSkill(skillSlot) && skillSlot.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        private const float DestroyDelay = 2f;
        protected virtual bool shouldAutoDestroy => true;

        public override void OnEnter()
        {
            base.OnEnter();
            var sfx = GetComponent<SfxLocator>();
            if (sfx && !string.IsNullOrEmpty(sfx.deathSound)) Util.PlaySound(sfx.deathSound, gameObject);
            var motor = characterMotor;
            if (motor) motor.moveDirection = Vector3.zero;
            var direction = characterDirection;
            if (direction) direction.moveVector = direction.forward;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (shouldAutoDestroy && NetworkServer.active && fixedAge >= DestroyDelay) Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class FrozenState : BaseState
    {
        public float freezeDuration = 0.35f;
        private float duration;
        private Animator animator;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = freezeDuration;
            var health = healthComponent;
            if (health) health.isInFrozenState = true;
            animator = GetModelAnimator();
            if (animator) animator.enabled = false;
            var motor = characterMotor;
            if (motor) motor.velocity = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var motor = characterMotor;
            if (motor) { motor.moveDirection = Vector3.zero; motor.velocity = new Vector3(0f, motor.velocity.y, 0f); }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            var health = healthComponent;
            if (health) health.isInFrozenState = false;
            if (animator) animator.enabled = true;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            var motor = characterMotor;
            if (motor) motor.velocity = new Vector3(0f, motor.velocity.y, 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var motor = characterMotor;
            if (motor) motor.moveDirection = Vector3.zero;
            if (isAuthority && fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }
}

// Named game states the plug-in tests for by type; they carry no behaviour of their own here.

namespace EntityStates.TitanMonster { public class SpawnState : BaseState { } }
namespace EntityStates.BeetleQueenMonster { public class SpawnState : BaseState { } }
namespace EntityStates.BeetleGuardMonster { public class SpawnState : BaseState { } }
namespace EntityStates.ClayBoss { public class SpawnState : BaseState { } public class DeathState : GenericCharacterDeath { } }
namespace EntityStates.GrandParentBoss { public class SpawnState : BaseState { } public class DeathState : GenericCharacterDeath { } }
namespace EntityStates.MegaConstruct { public class Spawn : BaseState { } public class FallingDeath : GenericCharacterDeath { } }
namespace EntityStates.VultureHunter { public class DeathExplodeAirState : GenericCharacterDeath { } }
namespace EntityStates.Halcyonite
{
    public class SpawnState : BaseState { }
    public class DeathState : GenericCharacterDeath { }
    public class HalcyoniteBaseSkillState : BaseSkillState { }
}

namespace RoR2
{
    public static class EntityStateCatalog
    {
        public static EntityState InstantiateState(Type stateType)
        {
            if (stateType == null || !typeof(EntityState).IsAssignableFrom(stateType)) return null;
            return (EntityState)Activator.CreateInstance(stateType);
        }
        public static EntityState InstantiateState(ref SerializableEntityStateType type) => InstantiateState(type.stateType);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public delegate void ModifyNextStateDelegate(EntityStateMachine entityStateMachine, ref EntityState newNextState);

        public string customName = "";
        public SerializableEntityStateType initialStateType = new SerializableEntityStateType(typeof(Idle));
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(Idle));
        public ModifyNextStateDelegate nextStateModifier;
        public int networkIndex = -1;
        public NetworkStateMachine networker;
        public NetworkIdentity networkIdentity;

        [NonSerialized] private EntityState nextState;
        public EntityState state { get; private set; }

        internal bool isAuthority => Util.HasEffectiveAuthority(networkIdentity);

        private void Awake()
        {
            nextState = null;
            if (!networker) networker = GetComponent<NetworkStateMachine>();
            if (!networkIdentity) networkIdentity = GetComponent<NetworkIdentity>();
            state = new Uninitialized { outer = this };
        }

        private void Start()
        {
            if (state is Uninitialized && nextState == null)
            {
                var initial = EntityStateCatalog.InstantiateState(initialStateType.stateType);
                if (initial != null) SetState(initial);
            }
        }

        public void SetNextState(EntityState newNextState)
        {
            nextStateModifier?.Invoke(this, ref newNextState);
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType));

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            if (state == null) state = new Uninitialized { outer = this };
            state.ModifyNextState(newState);
            state.OnExit();
            state = newState;
            state.OnEnter();
            if (networkIndex >= 0 && networker) networker.SendSetEntityState(networkIndex);
        }

        public bool CanInterruptState(InterruptPriority interruptPriority)
            => (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;

        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (string.CompareOrdinal(machine.customName, customName) == 0) return machine;
            return null;
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update() { state?.Update(); }

        private void OnDestroy()
        {
            if (state != null) { state.OnExit(); state = null; }
        }
    }

    public class NetworkStateMachine : NetworkBehaviour
    {
        [SerializeField] private EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
        private NetworkIdentity networkIdentity;
        // Last state message written; one process is server and client, so nobody else reads it.
        [NonSerialized] internal byte[] lastSentState;

        private void Awake()
        {
            networkIdentity = GetComponent<NetworkIdentity>();
            for (int i = 0; i < stateMachines.Length; i++)
            {
                var machine = stateMachines[i];
                if (!machine) continue;
                machine.networkIndex = i;
                machine.networker = this;
                machine.networkIdentity = networkIdentity;
            }
        }

        // Writes the machine's state as the game sends it: machine index, state type, then the state's own fields.
        public void SendSetEntityState(int stateMachineIndex)
        {
            if (stateMachineIndex < 0 || stateMachineIndex >= stateMachines.Length) return;
            var machine = stateMachines[stateMachineIndex];
            if (!machine || machine.state == null || !machine.isAuthority) return;
            var writer = new NetworkWriter();
            writer.Write((byte)stateMachineIndex);
            writer.Write(machine.state.GetType().FullName);
            machine.state.OnSerialize(writer);
            // The message goes no further than this field. The game's NetworkStateMachine sends it
            // as a network message to the other side.
            lastSentState = writer.ToArray();
        }
    }

    public enum SkillSlot { Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] private SkillFamily _skillFamily;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; set; }
        public EntityStateMachine stateMachine { get; private set; }
        public CharacterBody characterBody { get; private set; }

        public int stock;
        public int maxStock { get; private set; }
        public int bonusStockFromBody;
        public float rechargeStopwatch;
        public float cooldownScale = 1f;
        public float flatCooldownReduction;
        public float baseRechargeInterval { get; private set; }
        public float finalRechargeInterval { get; private set; }

        public float cooldownRemaining => stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch;
        public string skillNameToken => skillDef ? skillDef.GetCurrentNameToken(this) : "";
        public string skillDescriptionToken => skillDef ? skillDef.GetCurrentDescriptionToken(this) : "";
        public Sprite icon => skillDef ? skillDef.GetCurrentIcon(this) : null;

        public event Action<GenericSkill> onSkillChanged;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            skillDef = null; baseSkill = null; skillInstanceData = null; stateMachine = null;
            SetBaseSkill(defaultSkillDef);
        }

        private void OnDestroy() => AssignSkill(null);

        private void FixedUpdate()
        {
            if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        // Loadout choice: the skill this slot uses (a variant of its family).
        public void SetBaseSkill(SkillDef newSkillDef)
        {
            baseSkill = newSkillDef;
            AssignSkill(newSkillDef);
        }

        private void AssignSkill(SkillDef newSkillDef)
        {
            if (skillDef == newSkillDef) return;
            if (skillDef) skillDef.OnUnassigned(this);
            skillInstanceData = null;
            stateMachine = null;
            skillDef = newSkillDef;
            if (skillDef)
            {
                stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
                skillInstanceData = skillDef.OnAssigned(this);
                RecalculateValues();
                if (skillDef.fullRestockOnAssign) { stock = maxStock; rechargeStopwatch = 0f; }
            }
            else { maxStock = 0; stock = 0; }
            onSkillChanged?.Invoke(this);
        }

        public void RecalculateValues()
        {
            if (!skillDef) return;
            maxStock = Mathf.Max(0, skillDef.GetMaxStock(this) + bonusStockFromBody);
            baseRechargeInterval = skillDef.GetRechargeInterval(this);
            finalRechargeInterval = Mathf.Min(baseRechargeInterval, Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction));
            if (stock > maxStock && skillDef.dontAllowPastMaxStocks) stock = maxStock;
        }

        public void RunRecharge(float dt)
        {
            if (!skillDef || stock >= maxStock) return;
            if (!skillDef.beginSkillCooldownOnSkillEnd || !InActivationState()) rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval) RestockSteplike();
        }

        private bool InActivationState()
        {
            if (!stateMachine || stateMachine.state == null) return false;
            var type = skillDef.GetActivationState(this).stateType;
            return type != null && stateMachine.state.GetType() == type;
        }

        private void RestockSteplike()
        {
            stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
            rechargeStopwatch = stock >= maxStock ? 0f : Mathf.Max(0f, rechargeStopwatch - finalRechargeInterval);
        }

        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);

        public bool IsReady() => skillDef && skillDef.IsReady(this);
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        /// <summary>
        /// In the game, an executed skill is also reported to its character body, so that effects
        /// tied to skill activation run. This stub does not report it; it only runs the skill
        /// definition's OnExecute.
        /// </summary>
        public void OnExecute() { if (skillDef) skillDef.OnExecute(this); }
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            private bool wasDown;
            public bool hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            // One frame of input: a released button frees its claimed press.
            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, sprint, interact, activateEquipment;
        public Vector3 moveVector;
        private Vector3 _aimDirection = Vector3.forward;
        [NonSerialized] public float aimModeUntil;

        public Vector3 aimDirection
        {
            get => _aimDirection;
            set => _aimDirection = value == Vector3.zero ? Vector3.forward : value.normalized;
        }

        public Vector3 aimOrigin
        {
            get
            {
                var body = GetComponent<CharacterBody>();
                if (body && body.aimOriginTransform) return body.aimOriginTransform.position;
                return body ? body.corePosition : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class SetStateOnHurt : NetworkBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public bool canBeStunned = true;
        public bool canBeFrozen = true;

        private bool CanTakeOver(InterruptPriority priority)
            => targetStateMachine && targetStateMachine.CanInterruptState(priority)
               && (!GetComponent<HealthComponent>() || GetComponent<HealthComponent>().alive);

        private void IdleOthers()
        {
            if (idleStateMachine == null) return;
            foreach (var machine in idleStateMachine)
                if (machine && machine != targetStateMachine) machine.SetNextState(new Idle());
        }

        public void SetFrozen(float duration)
        {
            if (!canBeFrozen || !CanTakeOver(InterruptPriority.Frozen)) return;
            targetStateMachine.SetInterruptState(new FrozenState { freezeDuration = duration }, InterruptPriority.Frozen);
            IdleOthers();
        }

        public void SetStun(float duration)
        {
            if (!canBeStunned || !CanTakeOver(InterruptPriority.Stun)) return;
            targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
            IdleOthers();
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        // Called when the body dies: the death state is queued on the death machine (ignoring priorities),
        // the idle machines (every other machine when none are listed) are sent to Idle.
        public void OnDeath()
        {
            if (!Util.HasEffectiveAuthority(gameObject)) return;
            var machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            var death = EntityStateCatalog.InstantiateState(deathState.stateType);
            if (machine && death != null) machine.SetNextState(death);
            var others = idleStateMachine != null && idleStateMachine.Length > 0 ? idleStateMachine : GetComponents<EntityStateMachine>();
            foreach (var other in others)
                if (other && other != machine) other.SetNextState(new Idle());
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }

        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public string activationStateMachineName = "";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool attackSpeedBuffsRestockSpeed;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCombatSkill = true;
        public bool cancelSprintingOnActivation = true;
        public bool mustKeyPress;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) { skillSlot.RunRecharge(deltaTime); }
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual string GetCurrentNameToken(GenericSkill skillSlot) => skillNameToken;
        public virtual string GetCurrentDescriptionToken(GenericSkill skillSlot) => skillDescriptionToken;
        public virtual ref SerializableEntityStateType GetActivationState(GenericSkill skillSlot) => ref activationState;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual bool CanExecute(GenericSkill skillSlot)
            => IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState()
               && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            if (skillSlot.stateMachine) skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = EntityStateCatalog.InstantiateState(ref GetActivationState(skillSlot));
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}
