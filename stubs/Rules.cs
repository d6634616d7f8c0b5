// Stand-in for Risk of Rain 2's game rules (RoR2 assembly): bodies and stats, health and damage, teams, buffs,
// masters, run and stages, catalogs, achievements and unlockables, language, skins and model helpers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Achievements;
using RoR2.ContentManagement;
using MonoMod.RuntimeDetour;
using EntityStates;
namespace RoR2
{
    /// <summary>
    /// Imitates the game's rules well enough for a plug-in to run against them. At load the
    /// catalogs number their buffs, bodies, survivors and unlockables. Each body rebuilds its stats
    /// from base and per-level values plus a few buffs. Damage is taken on the server through
    /// barrier, shield and then health, reported to listeners, and can end in death. Masters spawn
    /// and respawn bodies, taking the prefab from pushed handling configs and the skin and skill
    /// variants from the loadout. A run builds a flat stage, spawns players and monsters, and
    /// produces a game-over report once every player master has lost its body. RecalculateStats and
    /// TakeDamage pass their core work to DetourTable.Invoke as a callback.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Void = 4, Count = 5 }
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum UnlockableIndex { None = -1 }
    public enum HullClassification { Human }
    public enum DamageColorIndex : byte { Default }
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1u << 0, BypassArmor = 1u << 1, SlowOnHit = 1u << 3,
        Stun1s = 1u << 5, Freeze2s = 1u << 8,
        DoT = 1u << 10, VoidDeath = 1u << 13
    }
    [Flags]
    public enum DamageTypeExtended : uint { Generic = 0 }
    public enum DamageSource : byte { NoneSpecified }
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        { this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource; }
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageType operator &(DamageTypeCombo combo, DamageType type) => combo.damageType & type;
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.damageType == b.damageType && a.damageTypeExtended == b.damageTypeExtended && a.damageSource == b.damageSource;
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !(a == b);
        public override bool Equals(object obj) => obj is DamageTypeCombo other && this == other;
        public override int GetHashCode() => ((int)damageType * 397) ^ (int)damageTypeExtended ^ ((int)damageSource << 24);
        public override string ToString() => damageType.ToString();
    }
    /// <summary>
    /// Empty in this stub, so it carries nothing through a hit or a heal. In the game,
    /// ProcChainMask records which proc effects a chain of hits has already set off.
    /// </summary>
    public struct ProcChainMask
    {
    }

    // ---------------------------------------------------------------- teams
    public struct TeamMask
    {
        public byte a;
        public static TeamMask all => new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };
        public static TeamMask allButNeutral { get { var m = all; m.RemoveTeam(TeamIndex.Neutral); return m; } }
        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;
        public void RemoveTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team); }
        // Every team but the given one and Neutral is an enemy.
        public static TeamMask GetEnemyTeams(TeamIndex team) { var m = allButNeutral; m.RemoveTeam(team); return m; }
    }
    public class TeamComponent : NetworkBehaviour
    {
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (!gameObject) return TeamIndex.None;
            var team = gameObject.GetComponent<TeamComponent>();
            if (team) return team.teamIndex;
            var body = gameObject.GetComponent<CharacterBody>();
            return body && body.master ? body.master.teamIndex : TeamIndex.None;
        }
    }

    // ---------------------------------------------------------------- damage
    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public HurtBox inflictedHurtbox;
    }
    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;
        public readonly DamageTypeCombo damageType;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage; damageType = damageInfo.damageType;
            attacker = damageInfo.attacker;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody ? TeamComponent.GetObjectTeam(victimBody.gameObject) : TeamIndex.None;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attacker ? TeamComponent.GetObjectTeam(attacker) : TeamIndex.None;
        }
    }
    public interface IOnIncomingDamageServerReceiver { void OnIncomingDamageServer(DamageInfo damageInfo); }
    public interface IOnTakeDamageServerReceiver { void OnTakeDamageServer(DamageReport damageReport); }
    // ---------------------------------------------------------------- buffs
    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public Sprite iconSprite;
    }
    public static class BuffCatalog
    {
        static BuffDef[] buffDefs = Array.Empty<BuffDef>();
        public static int buffCount => buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < buffDefs.Length ? buffDefs[(int)index] : null;
        // The game's own buffs come first, then those of the content packs.
        public static void SetBuffDefs(IEnumerable<BuffDef> defs)
        {
            buffDefs = RoR2Content.Buffs.all.Concat(defs.Where(d => d && !RoR2Content.Buffs.all.Contains(d))).Distinct().ToArray();
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }
    }
    public static class RoR2Content
    {
        public static class Buffs
        {
            /// <summary>
            /// Only these seven buffs exist in this stub, and Make creates them at runtime. The
            /// game's RoR2Content.Buffs holds many more, loaded from its content pack.
            /// </summary>
            public static readonly BuffDef HiddenInvincibility = Make("bdHiddenInvincibility", false, false);
            public static readonly BuffDef Immune = Make("bdImmune", false, false);
            public static readonly BuffDef Slow50 = Make("bdSlow50", false, true);
            public static readonly BuffDef Slow60 = Make("bdSlow60", false, true);
            public static readonly BuffDef Cripple = Make("bdCripple", false, true);
            public static readonly BuffDef CloakSpeed = Make("bdCloakSpeed", false, false);
            public static readonly BuffDef Warbanner = Make("bdWarbanner", false, false);
            internal static readonly BuffDef[] all = { HiddenInvincibility, Immune, Slow50, Slow60, Cripple, CloakSpeed, Warbanner };
            static BuffDef Make(string name, bool stack, bool debuff)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name; def.canStack = stack; def.isDebuff = debuff;
                return def;
            }
            static Buffs() { for (int i = 0; i < all.Length; i++) all[i].buffIndex = (BuffIndex)i; }
        }
        public static class GameEndings
        {
            public static readonly GameEndingDef MainEnding = Make("MainEnding", true);
            public static readonly GameEndingDef StandardLoss = Make("StandardLoss", false);
            static GameEndingDef Make(string name, bool win)
            {
                var def = ScriptableObject.CreateInstance<GameEndingDef>();
                def.name = name; def.cachedName = name; def.isWin = win; def.endingTextToken = "GAME_RESULT_" + name.ToUpperInvariant();
                return def;
            }
        }
    }
    public class AlterBuffDuration : MonoBehaviour
    {
        public float durationScalar = 1f;
        public Type[] affectedStunStates = Array.Empty<Type>();
        public bool IsStunStateAffected(Type stateType) => stateType != null && affectedStunStates.Any(t => t != null && t.IsAssignableFrom(stateType));
    }

    // ---------------------------------------------------------------- character body
    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0, IgnoreKnockback = 16,
            IgnoreKnockup = 32, ImmuneToExecutes = 256, Void = 512
        }
        struct TimedBuff { public BuffIndex buffIndex; public float timer; }

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken;
        public string subtitleNameToken;
        public Color bodyColor = Color.clear;
        public Texture portraitIcon;
        public GameObject preferredPodPrefab;
        public HullClassification hullClassification;
        public Transform aimOriginTransform;
        public Transform coreTransform;
        public BodyFlags bodyFlags;
        public float sprintingSpeedMultiplier = 1.45f;
        public float critMultiplier = 2f;

        public float baseMaxHealth = 100f, baseRegen = 1f, baseMaxShield, baseMoveSpeed = 7f, baseAcceleration = 80f, baseJumpPower = 15f,
            baseDamage = 12f, baseAttackSpeed = 1f, baseCrit = 1f, baseArmor;
        public int baseJumpCount = 1;
        public float levelMaxHealth = 30f, levelRegen = 0.2f, levelMaxShield, levelMoveSpeed, levelJumpPower, levelDamage = 2.4f,
            levelAttackSpeed, levelCrit, levelArmor;

        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public bool statsDirty { get; private set; } = true;

        public BodyIndex bodyIndex = BodyIndex.None;
        public uint skinIndex;
        public GameObject masterObject;
        public int suspendEquipmentInputCount;
        public bool isBoss;
        public bool isFlying;
        [SerializeField] bool _isSprinting;
        public bool isSprinting { get => _isSprinting; set { if (_isSprinting != value) { _isSprinting = value; statsDirty = true; } } }

        public float outOfCombatStopwatch { get; private set; } = float.PositiveInfinity;
        public float outOfDangerStopwatch { get; private set; } = float.PositiveInfinity;
        public bool outOfCombat => outOfCombatStopwatch >= 5f;
        public bool outOfDanger => outOfDangerStopwatch >= 7f;

        int[] buffs = Array.Empty<int>();
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        // The bottom of the body's capsule, or the root when it has none.
        public Vector3 footPosition
        {
            get
            {
                var capsule = GetComponent<CapsuleCollider>();
                if (!capsule) return transform.position;
                return transform.TransformPoint(capsule.center - Vector3.up * (capsule.height * 0.5f));
            }
        }
        public float radius { get { var capsule = GetComponent<CapsuleCollider>(); return capsule ? capsule.radius : 1f; } }

        protected virtual void Awake()
        {
            if (!coreTransform) coreTransform = transform;
        }
        protected virtual void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        protected virtual void OnDisable() { instancesList.Remove(this); }
        protected virtual void Start()
        {
            if (!InitializeStatsAndPools()) RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }
        bool poolsInitialized;
        // A new body's first stats and full health and shield: at spawn, or at Start when nothing spawned it.
        internal bool InitializeStatsAndPools()
        {
            if (poolsInitialized) return false;
            poolsInitialized = true;
            RecalculateStats();
            var health = healthComponent;
            if (health && NetworkServer.active)
            {
                health.Networkhealth = maxHealth;
                health.Networkshield = maxShield;
            }
            return true;
        }
        protected virtual void OnDestroy()
        {
            instancesList.Remove(this);
        }
        protected virtual void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            outOfCombatStopwatch += dt;
            outOfDangerStopwatch += dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = timedBuffs[i];
                timed.timer -= dt;
                if (timed.timer <= 0f) { timedBuffs.RemoveAt(i); RemoveBuff(timed.buffIndex); }
                else timedBuffs[i] = timed;
            }
            if (statsDirty) RecalculateStats();
        }

        public void OnTakeDamageServer(DamageReport report)
        {
            outOfDangerStopwatch = 0f;
            outOfCombatStopwatch = 0f;
        }
        public void OnDamageDealt(DamageReport report) { outOfCombatStopwatch = 0f; }

        public bool RollCrit() => Util.CheckRoll(crit, master);

        // ---- buffs
        public int GetBuffCount(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffs.Length ? buffs[(int)buffIndex] : 0;
        public bool HasBuff(BuffIndex buffIndex) => GetBuffCount(buffIndex) > 0;
        public bool HasBuff(BuffDef buffDef) => buffDef && HasBuff(buffDef.buffIndex);
        public void SetBuffCount(BuffIndex buffIndex, int count)
        {
            if (buffIndex < 0) return;
            if ((int)buffIndex >= buffs.Length) Array.Resize(ref buffs, Math.Max((int)buffIndex + 1, BuffCatalog.buffCount));
            count = Math.Max(0, count);
            if (buffs[(int)buffIndex] == count) return;
            buffs[(int)buffIndex] = count;
            if (count == 0) timedBuffs.RemoveAll(t => t.buffIndex == buffIndex);
            statsDirty = true;
        }
        public void AddBuff(BuffDef buffDef)
        {
            if (!buffDef || buffDef.buffIndex < 0) return;
            if (!buffDef.canStack && HasBuff(buffDef.buffIndex)) return;
            SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) + 1);
        }
        public void RemoveBuff(BuffIndex buffIndex) { if (HasBuff(buffIndex)) SetBuffCount(buffIndex, GetBuffCount(buffIndex) - 1); }
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }
        public void AddTimedBuff(BuffDef buffDef, float duration) { if (buffDef) AddTimedBuff(buffDef, buffDef.buffIndex, duration); }
        void AddTimedBuff(BuffDef def, BuffIndex buffIndex, float duration)
        {
            if (buffIndex < 0 || duration <= 0f) return;
            bool stacks = def && def.canStack;
            if (!stacks)
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buffIndex == buffIndex)
                    {
                        var timed = timedBuffs[i]; timed.timer = Mathf.Max(timed.timer, duration); timedBuffs[i] = timed;
                        return;
                    }
                if (HasBuff(buffIndex)) return;
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffIndex, timer = duration });
            SetBuffCount(buffIndex, GetBuffCount(buffIndex) + 1);
        }

        // ---- stats
        static MethodInfo recalculateStatsMethod;
        public void RecalculateStats()
        {
            recalculateStatsMethod ??= typeof(CharacterBody).GetMethod(nameof(RecalculateStats), BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            DetourTable.Invoke(recalculateStatsMethod, this, Array.Empty<object>(), a => { RecalculateStatsCore(); return null; });
        }
        void RecalculateStatsCore()
        {
            statsDirty = false;
            level = Run.instance ? Run.instance.GetTeamLevel(teamComponent ? teamComponent.teamIndex : TeamIndex.None) : 1f;
            float levels = level - 1f;
            float oldMaxHealth = maxHealth, oldMaxShield = maxShield;
            // This stub builds each stat only from the base and per-level values and the four
            // buffs checked below. The game also adds item terms to every one of these stats.
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            regen = baseRegen + levelRegen * levels;
            maxShield = baseMaxShield + levelMaxShield * levels;
            moveSpeed = baseMoveSpeed + levelMoveSpeed * levels;
            jumpPower = baseJumpPower + levelJumpPower * levels;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * levels;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levels;
            crit = baseCrit + levelCrit * levels;
            armor = baseArmor + levelArmor * levels;
            // In this stub Warbanner multiplies damage and attack speed by 1.3. In the game,
            // Warbanner raises attack speed and movement speed by 30% and leaves damage alone.
            if (HasBuff(RoR2Content.Buffs.Warbanner)) { damage *= 1.3f; attackSpeed *= 1.3f; }
            float speedBonus = 0f, speedPenalty = 0f;
            if (HasBuff(RoR2Content.Buffs.CloakSpeed)) speedBonus += 0.4f;
            if (HasBuff(RoR2Content.Buffs.Slow50)) speedPenalty += 0.5f;
            if (HasBuff(RoR2Content.Buffs.Slow60)) speedPenalty += 0.6f;
            if (HasBuff(RoR2Content.Buffs.Cripple)) { speedPenalty += 1f; armor -= 20f; }
            moveSpeed *= (1f + speedBonus) / (1f + speedPenalty);
            if (isSprinting) moveSpeed *= sprintingSpeedMultiplier;
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
            var health = healthComponent;
            if (health && health.alive && NetworkServer.active)
            {
                // Raised maxima grant the difference, lowered ones clamp the pools.
                if (oldMaxHealth > 0f && maxHealth > oldMaxHealth) health.Networkhealth = health.health + (maxHealth - oldMaxHealth);
                if (maxShield > oldMaxShield && oldMaxHealth > 0f) health.Networkshield = health.shield + (maxShield - oldMaxShield);
                if (health.health > maxHealth) health.Networkhealth = maxHealth;
                if (health.shield > maxShield) health.Networkshield = maxShield;
            }
        }
    }

    // ---------------------------------------------------------------- health
    public class HealthComponent : NetworkBehaviour
    {
        public float health;
        public float shield;
        public float barrier;
        public bool godMode;
        public const float frozenExecuteThreshold = 0.3f;
        public CharacterBody body => GetComponent<CharacterBody>();
        /// <summary>
        /// In this stub these setters only assign the field. In the game, the Network properties
        /// are sync-var setters that also mark the value as dirty, so it is sent to clients.
        /// </summary>
        public float Networkhealth { get => health; set => health = value; }
        public float Networkshield { get => shield; set => shield = value; }
        public float Networkbarrier { get => barrier; set => barrier = value; }
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float fullBarrier => fullCombinedHealth;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;
        public DamageTypeCombo killingDamageType { get; private set; }
        public bool isInFrozenState { get; set; }

        protected virtual void FixedUpdate()
        {
            if (!NetworkServer.active || !alive) return;
            float dt = Time.fixedDeltaTime;
            var b = body;
            if (b && b.regen != 0f) health = Mathf.Clamp(health + b.regen * dt, 0.0001f, Mathf.Max(health, fullHealth));
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullBarrier / 30f * dt);
            if (b && b.outOfDanger && shield < fullShield) shield = Mathf.Min(fullShield, shield + fullShield * 0.5f * dt);
        }

        /// <summary>
        /// In this stub the amount is added unchanged, and procChainMask and nonRegen are ignored.
        /// The game's Heal first scales the amount by the body's healing modifiers, such as items
        /// that increase healing.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!NetworkServer.active || !alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(health + amount, Mathf.Max(health, fullHealth));
            return health - before;
        }
        public void AddBarrier(float value)
        {
            if (!NetworkServer.active || !alive) return;
            barrier = Mathf.Clamp(barrier + value, 0f, fullBarrier);
        }
        public void TakeDamageForce(DamageInfo damageInfo, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            TakeDamageForce(damageInfo.force, alwaysApply, disableAirControlUntilCollision);
        }
        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            var info = PhysForceInfo.Create(); info.force = force; info.disableAirControlUntilCollision = disableAirControlUntilCollision;
            if (alwaysApply || !body || (body.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockback) == 0) ApplyForce(info);
        }
        public void TakeDamageForce(PhysForceInfo forceInfo)
        {
            var b = body;
            if (b && (b.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockback) != 0) return;
            if (b && forceInfo.respectKnockupImmune && (b.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockup) != 0 && forceInfo.force.y > 0f)
                forceInfo.force.y = 0f;
            ApplyForce(forceInfo);
        }
        void ApplyForce(PhysForceInfo info)
        {
            if (info.force == Vector3.zero) return;
            var motor = GetComponent<IPhysMotor>();
            if (motor != null) { motor.ApplyForceImpulse(in info); return; }
            var rigidbody = GetComponent<Rigidbody>();
            if (rigidbody && !rigidbody.isKinematic) rigidbody.velocity += info.massIsOne ? info.force : info.force / Mathf.Max(rigidbody.mass, 0.0001f);
        }

        static MethodInfo takeDamageProcessMethod;
        public void TakeDamage(DamageInfo damageInfo)
        {
            takeDamageProcessMethod ??= typeof(HealthComponent).GetMethod(nameof(TakeDamageProcess), BindingFlags.Instance | BindingFlags.NonPublic);
            DetourTable.Invoke(takeDamageProcessMethod, this, new object[] { damageInfo }, a => { TakeDamageProcess((DamageInfo)a[0]); return null; });
        }

        // Server damage: receivers, rejection, crit and armor, then barrier, shield and health; the report; death.
        // The IL after the report (final alive branch, killing damage type, execution gate) is what the
        // plug-in's health hook validates, so keep that part's shape.
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive || godMode || damageInfo == null) return;
            CharacterBody victimBody = body;
            foreach (var receiver in GetComponents<IOnIncomingDamageServerReceiver>()) receiver.OnIncomingDamageServer(damageInfo);
            if (victimBody && (victimBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || victimBody.HasBuff(RoR2Content.Buffs.Immune))) damageInfo.rejected = true;
            if (damageInfo.rejected) return;
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= attackerBody ? attackerBody.critMultiplier : 2f;
            if ((damageInfo.damageType & DamageType.BypassArmor) == 0 && victimBody)
            {
                float armor = victimBody.armor;
                amount *= armor >= 0f ? 1f - armor / (armor + 100f) : 2f - 100f / (100f - armor);
            }
            if ((damageInfo.damageType & DamageType.NonLethal) != 0) amount = Mathf.Min(amount, combinedHealth - 1f);
            amount = Mathf.Max(0f, amount);
            float combinedBefore = combinedHealth;
            float remaining = amount;
            if (barrier > 0f) { float taken = Mathf.Min(barrier, remaining); Networkbarrier = barrier - taken; remaining -= taken; }
            if (shield > 0f) { float taken = Mathf.Min(shield, remaining); Networkshield = shield - taken; remaining -= taken; }
            Networkhealth = Mathf.Max(0f, health - remaining);
            float executionHealthLost = 0f;
            bool executed = false;
            if (alive && isInFrozenState && combinedHealthFraction < frozenExecuteThreshold
                && !(victimBody && (victimBody.bodyFlags & CharacterBody.BodyFlags.ImmuneToExecutes) != 0))
            {
                executionHealthLost = health + shield;
                Networkhealth = 0f; Networkshield = 0f;
                executed = true;
            }
            if (damageInfo.force != Vector3.zero) TakeDamageForce(damageInfo);
            var stateOnHurt = GetComponent<SetStateOnHurt>();
            if (stateOnHurt && alive)
            {
                if ((damageInfo.damageType & DamageType.Freeze2s) != 0) stateOnHurt.SetFrozen(2f * damageInfo.procCoefficient);
                else if ((damageInfo.damageType & DamageType.Stun1s) != 0) stateOnHurt.SetStun(1f);
            }
            var report = new DamageReport(damageInfo, this, amount, combinedBefore);
            if (victimBody) victimBody.OnTakeDamageServer(report);
            if (attackerBody) attackerBody.OnDamageDealt(report);
            foreach (var receiver in GetComponents<IOnTakeDamageServerReceiver>()) receiver.OnTakeDamageServer(report);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive)
            {
                killingDamageType = damageInfo.damageType;
                if (executed) GlobalEventManager.ServerCharacterExecuted(report, executionHealthLost);
                Die(report);
            }
        }

        void Die(DamageReport report)
        {
            var b = body;
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            if (b && b.master) b.master.OnBodyDeath(b);
            GlobalEventManager.ServerCharacterDeath(report);
            if (!death) Destroy(gameObject);
        }
    }

    // ---------------------------------------------------------------- global events
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport, float> onServerCharacterExecuted;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onCharacterDeathServer;
        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        public static void ServerDamageDealt(DamageReport damageReport) { onServerDamageDealt?.Invoke(damageReport); }
        public static void ServerCharacterExecuted(DamageReport damageReport, float executionHealthLost) { onServerCharacterExecuted?.Invoke(damageReport, executionHealthLost); }
        public static void ServerCharacterDeath(DamageReport damageReport)
        {
            onCharacterDeathServer?.Invoke(damageReport);
            onCharacterDeathGlobal?.Invoke(damageReport);
        }
        // On-hit effects of the damage type, run by whoever dealt the hit after TakeDamage; the stand-in has no items to proc.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || !victim || damageInfo.rejected || damageInfo.procCoefficient <= 0f) return;
            var victimBody = victim.GetComponent<CharacterBody>();
            if (victimBody && (damageInfo.damageType & DamageType.SlowOnHit) != 0) victimBody.AddTimedBuff(RoR2Content.Buffs.Slow60, 2f * damageInfo.procCoefficient);
        }
        /// <summary>
        /// Empty in this stub. In the game, OnHitAll runs the effects that fire on any object a hit
        /// strikes, enemy or not, such as item-driven explosions.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    // ---------------------------------------------------------------- masters and respawn
    public enum BodyHandlingPresetIndex { Default, CharacterPickup }
    public enum BodyHandlingOption { SpawnPreferState, SkillReplacements, StateLock, KeepInventory, KeepHealthFraction, Count }
    public class BodyHandlingConfig
    {
        readonly bool[] options = new bool[(int)BodyHandlingOption.Count];
        public BodyIndex bodyIndex;
        public BodyHandlingPresetIndex preset;
        public BodyHandlingConfig(BodyIndex bodyIndex, BodyHandlingPresetIndex preset) { this.bodyIndex = bodyIndex; this.preset = preset; }
        public bool this[BodyHandlingOption option] { get => options[(int)option]; set => options[(int)option] = value; }
    }
    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
        public class BodyLoadoutManager
        {
            readonly Dictionary<(BodyIndex, int), uint> skills = new Dictionary<(BodyIndex, int), uint>();
            readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) => skills.TryGetValue((bodyIndex, skillSlot), out var v) ? v : 0u;
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint variant) { skills[(bodyIndex, skillSlot)] = variant; }
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out var v) ? v : 0u;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) { skins[bodyIndex] = skinIndex; }
            // The skin a user wears: one whose unlockable the user's profile lacks is worn as skin 0.
            public uint GetSkinIndex(BodyIndex bodyIndex, LocalUser user)
            {
                uint index = GetSkinIndex(bodyIndex);
                var skinDefs = BodyCatalog.GetBodySkins(bodyIndex);
                var unlockable = index < skinDefs.Length && skinDefs[index] ? skinDefs[index].unlockableDef : null;
                return unlockable && (user == null || !user.userProfile.HasUnlockable(unlockable.cachedName)) ? 0u : index;
            }
        }
    }
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
    }
    public class CharacterMaster : NetworkBehaviour
    {
        public struct SpawnBodyArgs
        {
            public Vector3 spawnPointPosition;
            public Quaternion spawnPointRotation;
            public bool spawnPointIsFootPos;
        }
        public struct RespawnArgs
        {
            public SpawnBodyArgs spawnBodyArgs;
            public bool ignoreMetamorphosis;
            public bool wasRevivedMidStage;
        }
        static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Player;
        public Loadout loadout = new Loadout();
        public bool lostBodyToDeath { get; private set; }
        public BodyIndex lastBodyIndex { get; private set; } = BodyIndex.None;
        GameObject bodyInstanceObject;
        readonly Stack<(BodyHandlingConfig config, GameObject prefab, bool keep)> bodyHandling = new Stack<(BodyHandlingConfig, GameObject, bool)>();

        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject ? bodyInstanceObject : null;

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
        void OnDestroy() { instancesList.Remove(this); }

        // The next Respawn spawns this prefab once; the one after spawns bodyPrefab again.
        public void PushBodyHandlingConfig(BodyHandlingConfig config, GameObject prefab, bool keepAfterSpawn)
        {
            bodyHandling.Push((config, prefab, keepAfterSpawn));
        }
        public CharacterBody Respawn(ref RespawnArgs args)
        {
            DestroyBody();
            GameObject prefab = bodyPrefab;
            if (bodyHandling.Count > 0)
            {
                var top = bodyHandling.Peek();
                if (top.prefab) prefab = top.prefab;
                if (!top.keep) bodyHandling.Pop();
            }
            return SpawnBody(prefab, args.spawnBodyArgs);
        }
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            var args = new RespawnArgs { spawnBodyArgs = new SpawnBodyArgs { spawnPointPosition = footPosition, spawnPointRotation = rotation, spawnPointIsFootPos = true }, wasRevivedMidStage = wasRevivedMidStage };
            return Respawn(ref args);
        }
        CharacterBody SpawnBody(GameObject prefab, SpawnBodyArgs args)
        {
            if (!NetworkServer.active || !prefab) return null;
            if (bodyInstanceObject) DestroyBody();
            var bodyObject = Instantiate(prefab, args.spawnPointPosition, args.spawnPointRotation);
            var body = bodyObject.GetComponent<CharacterBody>();
            body.masterObject = gameObject;
            var user = playerCharacterMasterController ? playerCharacterMasterController.networkUser : null;
            body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex, user ? user.localUser : null);
            if (args.spawnPointIsFootPos) bodyObject.transform.position = args.spawnPointPosition + (bodyObject.transform.position - body.footPosition);
            var team = bodyObject.GetComponent<TeamComponent>() ?? bodyObject.AddComponent<TeamComponent>();
            team.teamIndex = teamIndex;
            bodyObject.layer = (teamIndex == TeamIndex.Player ? LayerIndex.playerBody : LayerIndex.enemyBody).intVal;
            // The loadout picks each slot's variant, by the slot's order on the body.
            var slots = bodyObject.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                var family = slots[i].skillFamily;
                uint variant = loadout.bodyLoadoutManager.GetSkillVariant(body.bodyIndex, i);
                if (family && variant < family.variants.Length && family.variants[variant].skillDef) slots[i].SetBaseSkill(family.variants[variant].skillDef);
            }
            body.InitializeStatsAndPools();
            bodyInstanceObject = bodyObject;
            lastBodyIndex = body.bodyIndex;
            lostBodyToDeath = false;
            // A player's body belongs to the player's connection, like its master.
            var owner = networkIdentity ? networkIdentity.clientAuthorityOwner : null;
            if (owner != null) NetworkServer.SpawnWithClientAuthority(bodyObject, owner);
            else NetworkServer.Spawn(bodyObject);
            return body;
        }
        public void DestroyBody()
        {
            if (bodyInstanceObject) Destroy(bodyInstanceObject);
            bodyInstanceObject = null;
        }
        public void OnBodyDeath(CharacterBody body)
        {
            if (!body || body.gameObject != bodyInstanceObject) return;
            lostBodyToDeath = true;
        }
        /// <summary>
        /// This stub counts no extra lives. In the game, a master whose inventory still holds an
        /// extra-life item, such as Dio's Best Friend, is not yet out of lives, and its revival is
        /// started instead.
        /// </summary>
        public bool IsDeadAndOutOfLivesServer()
        {
            var body = GetBody();
            return lostBodyToDeath && (!body || !body.healthComponent || !body.healthComponent.alive);
        }
    }

    // ---------------------------------------------------------------- players and local users
    public class UserProfile
    {
        public string name;
        public readonly List<string> achievementsList = new List<string>();
        public readonly List<string> unlockablesList = new List<string>();
        public bool HasAchievement(string identifier) => achievementsList.Contains(identifier);
        public bool HasUnlockable(string name) => unlockablesList.Contains(name);
        public void AddAchievement(string identifier) { if (!achievementsList.Contains(identifier)) achievementsList.Add(identifier); }
        public void GrantUnlockable(UnlockableDef def)
        {
            if (!def || unlockablesList.Contains(def.cachedName)) return;
            unlockablesList.Add(def.cachedName);
        }
    }
    public class LocalUser
    {
        public int id;
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public CameraRigController cameraRigController;
        public object eventSystem = new object();
        public bool isUIFocused;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        internal readonly List<BaseAchievement> achievements = new List<BaseAchievement>();
    }
    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        // Stand-in: signs a local user in; its achievements are installed at once.
        public static LocalUser AddUser(string profileName)
        {
            var user = new LocalUser { id = users.Count + 1, userProfile = new UserProfile { name = profileName } };
            users.Add(user);
            AchievementManager.OnUserSignIn(user);
            return user;
        }
    }
    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();
        public LocalUser localUser;
        public GameObject masterObject;
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public string userName => localUser != null && localUser.userProfile != null ? localUser.userProfile.name : name;
        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
    }

    // ---------------------------------------------------------------- run, stage, teleporter
    public class GameEndingDef : ScriptableObject
    {
        public string cachedName;
        public bool isWin;
        public string endingTextToken;
    }
    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public int stageOrder;
    }
    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public SceneDef sceneDef;
        public Vector3 spawnPosition;
        // The stage's map zone: positions outside it are out of bounds.
        public Bounds mapBounds = new Bounds(Vector3.zero, new Vector3(4000f, 2000f, 4000f));
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }
    public class RunReport
    {
        public class PlayerInfo
        {
            public CharacterMaster master;
            public NetworkUser networkUser;
            public LocalUser localUser;
            public BodyIndex bodyIndex = BodyIndex.None;
            public BodyIndex originalBodyIndex = BodyIndex.None;
            public string name;
            }
        public GameEndingDef gameEnding;
        public int stageClearCount;
        public PlayerInfo[] playerInfos = Array.Empty<PlayerInfo>();
        public PlayerInfo FindPlayerInfo(LocalUser localUser) => localUser == null ? null : playerInfos.FirstOrDefault(p => p.localUser == localUser);
        public static RunReport Generate(Run run, GameEndingDef gameEnding)
        {
            var report = new RunReport { gameEnding = gameEnding, stageClearCount = run ? run.stageClearCount : 0 };
            report.playerInfos = NetworkUser.readOnlyInstancesList.Where(u => u).Select(u =>
            {
                var master = u.master;
                var body = master ? master.GetBody() : null;
                var original = master ? BodyCatalog.FindBodyIndex(master.bodyPrefab) : BodyIndex.None;
                return new PlayerInfo
                {
                    master = master, networkUser = u, localUser = u.localUser, name = u.userName, originalBodyIndex = original,
                    bodyIndex = body ? body.bodyIndex : master && master.lastBodyIndex != BodyIndex.None ? master.lastBodyIndex : original,
                };
            }).ToArray();
            return report;
        }
    }
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        public int stageClearCount;
        public bool isGameOverServer { get; private set; }
        public RunReport gameOverReport { get; private set; }
        readonly Dictionary<TeamIndex, float> teamLevels = new Dictionary<TeamIndex, float>();

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        void OnDestroy() { if (instance == this) instance = null; onRunDestroyGlobal?.Invoke(this); }
        void FixedUpdate()
        {
            // The run is lost once every player has lost its body to death.
            if (isGameOverServer || !NetworkServer.active) return;
            var players = CharacterMaster.readOnlyInstancesList.Where(m => m && m.playerCharacterMasterController).ToList();
            if (players.Count > 0 && players.All(m => m.IsDeadAndOutOfLivesServer())) BeginGameOver(RoR2Content.GameEndings.StandardLoss);
        }
        /// <summary>
        /// Nothing in this stub fills teamLevels, so every team stays at level 1 and no body gains
        /// per-level stats. In the game, team levels rise as the team earns experience.
        /// </summary>
        public float GetTeamLevel(TeamIndex team) => teamLevels.TryGetValue(team, out var level) ? level : 1f;

        // Stand-in for the host: starts a run on one flat stage (with a teleporter) and the game's event manager.
        public static Run Begin(string stageName = "flatStage")
        {
            if (instance) throw new InvalidOperationException("A run is already going.");
            if (!GlobalEventManager.instance) new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            var run = new GameObject("Run").AddComponent<Run>();
            if (run.GetComponent<NetworkIdentity>() == null) run.gameObject.AddComponent<NetworkIdentity>();
            run.StartStage(stageName);
            return run;
        }
        void StartStage(string stageName)
        {
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            UnityEngine.SceneManagement.SceneManager.LoadScene(stageName, () => BuildStage(stageName));
        }
        void BuildStage(string stageName)
        {
            var sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            sceneDef.name = sceneDef.cachedName = stageName; sceneDef.stageOrder = stageClearCount + 1;
            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = sceneDef;
            stage.gameObject.AddComponent<TeleporterInteraction>();
            // The flat stage: a 1000 x 1000 floor whose top is at y = 0.
            var ground = new GameObject("Ground");
            ground.layer = LayerIndex.world.intVal;
            ground.transform.SetParent(stage.transform, false);
            var floor = ground.AddComponent<BoxCollider>();
            floor.size = new Vector3(1000f, 1f, 1000f);
            floor.center = new Vector3(0f, -0.5f, 0f);
        }
        // Stand-in for the host: a player master with a network user for the local user, and its body.
        public CharacterMaster SpawnPlayer(LocalUser localUser, GameObject bodyPrefab, Vector3 footPosition, Quaternion rotation, Loadout loadout = null)
        {
            var userObject = new GameObject("NetworkUser");
            userObject.AddComponent<NetworkIdentity>();
            var user = userObject.AddComponent<NetworkUser>();
            user.localUser = localUser;
            if (localUser != null) localUser.currentNetworkUser = user;
            var master = CreateMaster("PlayerMaster", bodyPrefab, TeamIndex.Player);
            if (loadout != null) master.loadout = loadout;
            master.gameObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            user.masterObject = master.gameObject;
            // The local player's objects belong to the host's own client connection.
            var connection = localUser != null && NetworkServer.localConnections.Count > 0 ? NetworkServer.localConnections[0] : null;
            if (connection != null) { NetworkServer.SpawnWithClientAuthority(userObject, connection); NetworkServer.SpawnWithClientAuthority(master.gameObject, connection); }
            else { NetworkServer.Spawn(userObject); NetworkServer.Spawn(master.gameObject); }
            master.Respawn(footPosition, rotation);
            return master;
        }
        // Stand-in for the host: an AI-less monster master and its body; bosses join the teleporter's boss group.
        public CharacterMaster SpawnMonster(GameObject bodyPrefab, Vector3 footPosition, Quaternion rotation, TeamIndex team = TeamIndex.Monster, bool boss = false)
        {
            var master = CreateMaster("MonsterMaster", bodyPrefab, team);
            NetworkServer.Spawn(master.gameObject);
            var body = master.Respawn(footPosition, rotation);
            if (boss && TeleporterInteraction.instance)
            {
                TeleporterInteraction.instance.bossGroup.combatSquad.AddMember(master);
                if (body) body.isBoss = true;
            }
            return master;
        }
        static CharacterMaster CreateMaster(string name, GameObject bodyPrefab, TeamIndex team)
        {
            var masterObject = new GameObject(name);
            masterObject.AddComponent<NetworkIdentity>();
            var master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = team;
            return master;
        }
        // Stand-in for the host: clears the stage and moves on. Monsters are removed; players respawn their own
        // body at the new stage's spawn point, as after a teleporter.
        public void AdvanceStage(string nextStageName = null)
        {
            if (isGameOverServer) return;
            stageClearCount++;
            foreach (var master in CharacterMaster.readOnlyInstancesList.ToArray())
                if (master && !master.playerCharacterMasterController) { master.DestroyBody(); Destroy(master.gameObject); }
            StartStage(nextStageName ?? (Stage.instance && Stage.instance.sceneDef ? Stage.instance.sceneDef.cachedName : "flatStage"));
            foreach (var master in CharacterMaster.readOnlyInstancesList.ToArray())
                if (master && master.playerCharacterMasterController && !master.IsDeadAndOutOfLivesServer())
                    master.Respawn(Stage.instance.spawnPosition, Quaternion.identity);
        }
        public void Win() => BeginGameOver(RoR2Content.GameEndings.MainEnding);
        // Ends the run: the report is built while the bodies still exist and clients are told; the run and its bodies
        // stay (behind the game-over screen) until the host leaves it with End.
        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer) return;
            isGameOverServer = true;
            gameOverReport = RunReport.Generate(this, gameEndingDef);
            onClientGameOverGlobal?.Invoke(this, gameOverReport);
        }
        // Leaves the run: its masters, bodies, players and stage go with it, and a new run may begin at once.
        public void End()
        {
            foreach (var master in CharacterMaster.readOnlyInstancesList.ToArray()) if (master) { master.DestroyBody(); Destroy(master.gameObject); }
            foreach (var user in NetworkUser.readOnlyInstancesList.ToArray()) if (user) { if (user.localUser != null) user.localUser.currentNetworkUser = null; Destroy(user.gameObject); }
            if (Stage.instance) Destroy(Stage.instance.gameObject);
            if (instance == this) instance = null;
            Destroy(gameObject);
        }
        // Drops the position onto the world below it; the start position when there is nothing below.
        public Vector3 FindSafeTeleportPositionSimplified(HullClassification hull, Vector3 startPos, float minDistance, float maxDistance)
        {
            if (Physics.Raycast(startPos + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 2000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return hit.point;
            return startPos;
        }
    }
    public static class TeleportHelper
    {
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            if (!gameObject) return;
            var motor = gameObject.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            if (motor) motor.SetPosition(newPosition, true);
            gameObject.transform.position = newPosition;
        }
    }
    public class CombatSquad : MonoBehaviour
    {
        readonly List<CharacterMaster> members = new List<CharacterMaster>();
        public void AddMember(CharacterMaster member) { if (member && !members.Contains(member)) members.Add(member); }
        public bool ContainsMember(CharacterMaster master) => master && members.Contains(master);
    }
    public class BossGroup : MonoBehaviour
    {
        public CombatSquad combatSquad;
        void Awake() { if (!combatSquad) combatSquad = GetComponent<CombatSquad>() ?? gameObject.AddComponent<CombatSquad>(); }
    }
    public class TeleporterInteraction : NetworkBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public BossGroup bossGroup;
        void Awake() { if (!bossGroup) bossGroup = GetComponent<BossGroup>() ?? gameObject.AddComponent<BossGroup>(); }
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    // ---------------------------------------------------------------- catalogs, language, application
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public Color primaryColor;
        public string descriptionToken;
        public string outroFlavorToken;
        public float desiredSortPosition;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }
    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public Sprite achievementIcon;
        public UnlockableIndex index = UnlockableIndex.None;
    }
    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        public static void SetBodyPrefabs(IEnumerable<GameObject> prefabs)
        {
            bodyPrefabs = prefabs.Where(p => p && p.GetComponent<CharacterBody>()).Distinct().ToArray();
            for (int i = 0; i < bodyPrefabs.Length; i++) bodyPrefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex] : null;
        public static SkinDef[] GetBodySkins(BodyIndex bodyIndex)
        {
            var prefab = GetBodyPrefab(bodyIndex);
            var locator = prefab ? prefab.GetComponent<ModelLocator>() : null;
            var controller = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
            return controller ? controller.skins : Array.Empty<SkinDef>();
        }
        public static BodyIndex FindBodyIndex(string bodyName) { for (int i = 0; i < bodyPrefabs.Length; i++) if (bodyPrefabs[i].name == bodyName) return (BodyIndex)i; return BodyIndex.None; }
        public static BodyIndex FindBodyIndex(GameObject bodyObject) { var body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null; return body ? body.bodyIndex : BodyIndex.None; }
    }
    public static class SurvivorCatalog
    {
        static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        public static void SetSurvivorDefs(IEnumerable<SurvivorDef> defs)
        {
            survivorDefs = defs.Where(d => d).Distinct().ToArray();
            for (int i = 0; i < survivorDefs.Length; i++) survivorDefs[i].survivorIndex = (SurvivorIndex)i;
        }
        public static SurvivorDef FindSurvivorDef(string name) => survivorDefs.FirstOrDefault(s => s.cachedName == name || s.name == name);
    }
    public static class UnlockableCatalog
    {
        static UnlockableDef[] unlockableDefs = Array.Empty<UnlockableDef>();
        public static void SetUnlockableDefs(IEnumerable<UnlockableDef> defs)
        {
            unlockableDefs = defs.Where(d => d).Distinct().ToArray();
            for (int i = 0; i < unlockableDefs.Length; i++) unlockableDefs[i].index = (UnlockableIndex)i;
        }
        public static UnlockableDef GetUnlockableDef(string name) => string.IsNullOrEmpty(name) ? null : unlockableDefs.FirstOrDefault(d => d.cachedName == name);
    }
    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }
    // Token lookup for the current language; R2API's LanguageAPI holds the tokens mods add.
    public static class Language
    {
        public static string currentLanguageName = "en";
        public static string GetString(string token) => GetString(token, currentLanguageName);
        public static string GetString(string token, string language) => token == null ? null : R2API.LanguageAPI.Lookup(token, language) ?? token;
    }
    public static class RoR2Application
    {
        public static event Action onLoad;
        public static bool loaded { get; private set; }
        // Stand-in for the host, once the content packs are loaded: fills the catalogs from them, then raises onLoad.
        public static void Load()
        {
            var packs = ContentManager.allLoadedContentPacks;
            BuffCatalog.SetBuffDefs(packs.SelectMany(p => p.buffDefs));
            BodyCatalog.SetBodyPrefabs(packs.SelectMany(p => p.bodyPrefabs));
            SurvivorCatalog.SetSurvivorDefs(packs.SelectMany(p => p.survivorDefs));
            UnlockableCatalog.SetUnlockableDefs(packs.SelectMany(p => p.unlockableDefs));
            AchievementManager.CollectAchievementDefs();
            if (!GlobalEventManager.instance) new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            loaded = true;
            onLoad?.Invoke();
        }
    }
    public static class PauseManager
    {
        public static bool isPaused;
    }

    // ---------------------------------------------------------------- achievements
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;
        public readonly string prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier; this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier; this.lunarCoinReward = lunarCoinReward; this.serverTrackerType = serverTrackerType;
        }
    }
    public class AchievementDef
    {
        public string identifier;
        public string unlockableRewardIdentifier;
        public string prerequisiteAchievementIdentifier;
        public uint lunarCoinReward;
        public Type type;
    }
    public static class AchievementManager
    {
        static readonly List<AchievementDef> defs = new List<AchievementDef>();
        public static event Action<LocalUser, AchievementDef> onAchievementGranted;
        // Every BaseAchievement class carrying RegisterAchievement in the loaded assemblies.
        public static void CollectAchievementDefs()
        {
            defs.Clear();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var type in types)
                {
                    if (type.IsAbstract || !typeof(BaseAchievement).IsAssignableFrom(type)) continue;
                    var attribute = type.GetCustomAttribute<RegisterAchievementAttribute>();
                    if (attribute == null || defs.Any(d => d.identifier == attribute.identifier)) continue;
                    defs.Add(new AchievementDef { identifier = attribute.identifier, unlockableRewardIdentifier = attribute.unlockableRewardIdentifier, prerequisiteAchievementIdentifier = attribute.prerequisiteAchievementIdentifier, lunarCoinReward = attribute.lunarCoinReward, type = type });
                }
            }
            foreach (var user in LocalUserManager.readOnlyLocalUsersList) { OnUserSignOut(user); OnUserSignIn(user); }
        }
        internal static void OnUserSignIn(LocalUser user)
        {
            foreach (var def in defs)
            {
                if (user.userProfile.HasAchievement(def.identifier)) continue;
                if (!string.IsNullOrEmpty(def.prerequisiteAchievementIdentifier) && !user.userProfile.HasAchievement(def.prerequisiteAchievementIdentifier)) continue;
                var achievement = (BaseAchievement)Activator.CreateInstance(def.type);
                achievement.localUser = user; achievement.userProfile = user.userProfile; achievement.achievementDef = def;
                user.achievements.Add(achievement);
                achievement.OnInstall();
            }
        }
        internal static void OnUserSignOut(LocalUser user)
        {
            foreach (var achievement in user.achievements.ToArray()) Uninstall(achievement);
        }
        static void Uninstall(BaseAchievement achievement)
        {
            if (!achievement.localUser.achievements.Remove(achievement)) return;
            achievement.OnUninstall();
        }
        internal static void Grant(BaseAchievement achievement)
        {
            var user = achievement.localUser; var def = achievement.achievementDef;
            if (user == null || def == null || user.userProfile.HasAchievement(def.identifier)) return;
            user.userProfile.AddAchievement(def.identifier);
            user.userProfile.GrantUnlockable(UnlockableCatalog.GetUnlockableDef(def.unlockableRewardIdentifier));
            Uninstall(achievement);
            onAchievementGranted?.Invoke(user, def);
            foreach (var dependent in defs.Where(d => d.prerequisiteAchievementIdentifier == def.identifier))
                if (!user.achievements.Any(a => a.achievementDef == dependent)) { OnUserSignOut(user); OnUserSignIn(user); break; }
        }
    }

    // ---------------------------------------------------------------- util
    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject)
            => string.IsNullOrEmpty(soundString) ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat)
        {
            if (string.IsNullOrEmpty(soundString)) return 0u;
            AkSoundEngine.SetRTPCValue("attackSpeed", attackSpeedStat, gameObject);
            return AkSoundEngine.PostEvent(soundString, gameObject);
        }
        /// <summary>
        /// This stub passes zero luck whatever the master. In the game, this overload reads the
        /// luck of effectOriginMaster.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => CheckRoll(percentChance, 0f, effectOriginMaster);
        /// <summary>
        /// In this stub, luck and effectOriginMaster are ignored, so every call is a single roll.
        /// In the game, positive luck rolls again and succeeds if any roll does, and negative luck
        /// needs every roll to succeed.
        /// </summary>
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            if (percentChance >= 100f) return true;
            return UnityEngine.Random.Range(0f, 100f) < percentChance;
        }
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity)
            => networkIdentity && (networkIdentity.hasAuthority || (NetworkServer.active && networkIdentity.clientAuthorityOwner == null));
        public static bool IsPositionWithinMapBounds(Vector3 position)
        {
            if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z)) return false;
            return !Stage.instance || Stage.instance.mapBounds.Contains(position);
        }
        // The nearest hit along the ray that is not part of the character itself.
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Physics.RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default;
            float best = float.PositiveInfinity; bool found = false;
            foreach (var hit in hits)
            {
                if (hit.distance >= best || IsPartOf(hit.collider, bodyObject)) continue;
                best = hit.distance; hitInfo = hit; found = true;
            }
            return found;
        }
        static bool IsPartOf(Collider collider, GameObject bodyObject)
        {
            if (!collider || !bodyObject) return false;
            if (collider.transform == bodyObject.transform || collider.transform.IsChildOf(bodyObject.transform)) return true;
            var hurtBox = collider.GetComponent<HurtBox>();
            return hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.gameObject == bodyObject;
        }
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;
        public static NetworkUser LookUpBodyNetworkUser(CharacterBody body) => body ? LookUpBodyNetworkUser(body.gameObject) : null;
        public static NetworkUser LookUpBodyNetworkUser(GameObject bodyObject)
        {
            if (!bodyObject) return null;
            foreach (var user in NetworkUser.readOnlyInstancesList)
                if (user && user.master && user.master.GetBodyObject() == bodyObject) return user;
            return null;
        }
    }

    // ---------------------------------------------------------------- model helpers
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public bool dontDetatchFromParent;
    }
    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
        [SerializeField] private NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();
        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++) if (transformPairs[i].name == childName) return i;
            return -1;
        }
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
    }
    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal }
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public short indexInGroup = -1;
        public DamageModifier damageModifier;
    }
    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool hideOnDeath;
        }
        [Serializable]
        public struct LightInfo
        {
            public Light light;
            public Color defaultColor;
        }
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();
        public List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();
        public bool autoPopulateLightInfos = true;
        public bool forceUpdate;
        [SerializeField] private SkinnedMeshRenderer mainSkinnedMeshRenderer;
        public int invisibilityCount { get; set; }
        public bool visible => invisibilityCount <= 0;
        void Awake()
        {
            if (autoPopulateLightInfos && baseLightInfos.Length == 0)
                baseLightInfos = GetComponentsInChildren<Light>().Select(l => new LightInfo { light = l, defaultColor = l.color }).ToArray();
            if (!mainSkinnedMeshRenderer) mainSkinnedMeshRenderer = baseRendererInfos.Select(i => i.renderer).OfType<SkinnedMeshRenderer>().FirstOrDefault();
        }
        // Every frame each base renderer shows its default material and is hidden while invisible or dead.
        void LateUpdate()
        {
            bool dead = body && body.healthComponent && !body.healthComponent.alive;
            foreach (var info in baseRendererInfos)
            {
                if (!info.renderer) continue;
                info.renderer.enabled = visible && !(dead && info.hideOnDeath);
                if (info.defaultMaterial && info.renderer.sharedMaterial != info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
            }
            forceUpdate = false;
        }
    }
    public class SkinDefParams : ScriptableObject
    {
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();
        public CharacterModel.LightInfo[] lightReplacements = Array.Empty<CharacterModel.LightInfo>();
    }
    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams;
        // Applies the skin to a model: renderer infos (by renderer name under the model), activations and meshes.
        public void Apply(GameObject modelObject)
        {
            if (!modelObject || !skinDefParams) return;
            var model = modelObject.GetComponent<CharacterModel>();
            var renderers = modelObject.GetComponentsInChildren<Renderer>(true);
            Renderer Match(Renderer source) => source ? renderers.FirstOrDefault(r => r == source) ?? renderers.FirstOrDefault(r => r.name == source.name) : null;
            var infos = skinDefParams.rendererInfos.Select(info => { info.renderer = Match(info.renderer); return info; }).Where(info => info.renderer).ToArray();
            foreach (var info in infos) if (info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
            if (model && infos.Length > 0) model.baseRendererInfos = infos;
            var transforms = modelObject.GetComponentsInChildren<Transform>(true);
            foreach (var activation in skinDefParams.gameObjectActivations)
            {
                if (!activation.gameObject) continue;
                var target = transforms.FirstOrDefault(t => t.gameObject == activation.gameObject) ?? transforms.FirstOrDefault(t => t.name == activation.gameObject.name);
                if (target) target.gameObject.SetActive(activation.shouldActivate);
            }
            foreach (var replacement in skinDefParams.meshReplacements)
            {
                var renderer = Match(replacement.renderer);
                if (renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = replacement.mesh;
                else if (renderer) { var filter = renderer.GetComponent<MeshFilter>(); if (filter) filter.sharedMesh = replacement.mesh; }
            }
            if (model) model.forceUpdate = true;
        }
    }
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public CharacterModel characterModel;
        public int currentSkinIndex { get; private set; } = -1;
        public event Action<int> onSkinApplied;
        void Awake() { if (!characterModel) characterModel = GetComponent<CharacterModel>(); }
        // A body's model wears the skin its master chose; a display model wears skin 0 unless its slot applied one.
        void Start()
        {
            var body = characterModel ? characterModel.body : null;
            if (currentSkinIndex < 0 && skins.Length > 0) ApplySkin(body ? (int)body.skinIndex : 0);
        }
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
            onSkinApplied?.Invoke(skinIndex);
        }
    }
    public class AimAnimator : MonoBehaviour
    {
        public enum AimType { Direct }
        public InputBankTest inputBank;
        public CharacterDirection directionComponent;
        public float pitchRangeMin = -70f, pitchRangeMax = 70f, yawRangeMin = -135f, yawRangeMax = 135f;
        public float pitchGiveupRange = 30f, yawGiveupRange = 10f, giveupDuration = 8f;
        public float raisedApproachSpeed = 720f, loweredApproachSpeed = 360f, smoothTime = 0.1f;
        public bool fullYaw;
        public AimType aimType;
        public bool enableAimWeight;
        Animator animator;
        float pitch, yaw;
        void Awake() { animator = GetComponent<Animator>(); }
        // Drives the animator's aim blend: pitch and yaw of the aim relative to the facing, mapped onto 0..1 over the ranges.
        void LateUpdate()
        {
            if (!animator || !inputBank || !directionComponent) return;
            Vector3 aim = inputBank.aimDirection, forward = directionComponent.forward;
            if (aim.sqrMagnitude < 1e-6f || forward.sqrMagnitude < 1e-6f) return;
            float targetPitch = -Mathf.Asin(Mathf.Clamp(aim.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 flat = new Vector3(aim.x, 0f, aim.z);
            float targetYaw = flat.sqrMagnitude > 1e-6f ? Vector3.SignedAngle(new Vector3(forward.x, 0f, forward.z), flat, Vector3.up) : 0f;
            float step = raisedApproachSpeed * Time.deltaTime;
            pitch = Mathf.MoveTowards(pitch, Mathf.Clamp(targetPitch, pitchRangeMin, pitchRangeMax), step);
            yaw = Mathf.MoveTowards(yaw, Mathf.Clamp(targetYaw, yawRangeMin, yawRangeMax), step);
            animator.SetFloat("aimPitchCycle", Mathf.InverseLerp(pitchRangeMin, pitchRangeMax, pitch));
            animator.SetFloat("aimYawCycle", Mathf.InverseLerp(yawRangeMin, yawRangeMax, yaw));
        }
    }
    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString;
        public string sprintFootstepOverrideString;
        public bool enableFootstepDust;
        public GameObject footstepDustPrefab;
    }
    public class SfxLocator : MonoBehaviour
    {
        public string deathSound;
        public string landingSound;
        public string aliveLoopStart;
        public string aliveLoopStop;
        void Start() { Util.PlaySound(aliveLoopStart, gameObject); }
        void OnDestroy() { Util.PlaySound(aliveLoopStop, gameObject); }
    }
    public class InteractionDriver : MonoBehaviour { }
    public class Interactor : MonoBehaviour { }
    public class DeathRewards : MonoBehaviour { }
    /// <summary>
    /// In this stub the emitter only runs its stopwatch while running is true. The game's
    /// ShakeEmitter also shakes the cameras within radius by the wave, and fades the amplitude over
    /// the duration when amplitudeTimeDecay is set.
    /// </summary>
    public class ShakeEmitter : MonoBehaviour
    {
        [Serializable] public struct Wave { public float amplitude; public float frequency; }
        public bool shakeOnStart = true;
        public bool shakeOnEnable;
        public float duration = 1f;
        public float radius = 10f;
        public bool amplitudeTimeDecay = true;
        public Wave wave;
        float stopwatch = float.PositiveInfinity;
        public bool running => stopwatch < duration;
        void OnEnable() { if (shakeOnEnable) StartShake(); }
        void Start() { if (shakeOnStart) StartShake(); }
        void Update() { ManualUpdate(Time.deltaTime); }
        public void StartShake() { stopwatch = 0f; }
        public void ManualUpdate(float deltaTime) { if (running) stopwatch += deltaTime; }
    }
}
namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public LocalUser localUser;
        public UserProfile userProfile;
        public AchievementDef achievementDef;
        public bool shouldGrant { get; private set; }
        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }
        public void Grant()
        {
            if (shouldGrant) return;
            shouldGrant = true;
            AchievementManager.Grant(this);
        }
    }
}
// Namespaces the plug-in imports without using a type from them; one host type each keeps the import valid.
namespace RoR2.Orbs { public static class OrbManager { } }
namespace RoR2.ConVar { public abstract class BaseConVar { } }
namespace RoR2.CharacterAI { public class BaseAI : MonoBehaviour { } }
namespace RoR2.SurvivorMannequins
{
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser;
        public Loadout currentLoadout;
        SurvivorDef survivorDef;
        public Transform mannequinInstanceTransform { get; private set; }
        // Picking a survivor shows its display prefab as a child of the slot, in place of the previous one, wearing
        // the skin the user's loadout holds.
        public SurvivorDef currentSurvivorDef
        {
            get => survivorDef;
            set
            {
                if (survivorDef == value) return;
                survivorDef = value;
                if (mannequinInstanceTransform) Destroy(mannequinInstanceTransform.gameObject);
                mannequinInstanceTransform = value && value.displayPrefab ? Instantiate(value.displayPrefab, transform.position, transform.rotation, transform).transform : null;
                var skins = mannequinInstanceTransform && currentLoadout != null ? mannequinInstanceTransform.GetComponentInChildren<ModelSkinController>() : null;
                if (skins) skins.ApplySkin((int)currentLoadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(value.bodyPrefab), networkUser ? networkUser.localUser : null));
            }
        }
    }
}
namespace EntityStates.Huntress
{
    public class ArrowRain : BaseState
    {
        public static GameObject areaIndicatorPrefab;
    }
}
