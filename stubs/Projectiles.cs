// Stand-in for Risk of Rain 2's projectiles, effects and attacks (RoR2.Projectile, EffectManager, BulletAttack, BlastAttack, BullseyeSearch).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
namespace RoR2
{
    /// <summary>
    /// Imitates the game's effect and sound catalogs, effect spawning, bullet, blast and targeting
    /// attacks, and projectile components, all within one process. Effects are instantiated locally
    /// from catalogs rebuilt from the loaded content packs, projectiles move themselves by sphere
    /// sweeps, and damage is applied through a shared rule only while a network server is active.
    /// </summary>
    public enum EffectIndex { Invalid = -1 }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public EffectDef() { }
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    // Filled from the effectDefs of every loaded content pack (the game's own pack included).
    public static class EffectCatalog
    {
        static EffectDef[] entries = Array.Empty<EffectDef>();
        static ContentPack[] seen = Array.Empty<ContentPack>();
        static void Refresh()
        {
            var packs = ContentManager.allLoadedContentPacks;
            if (packs == null || packs.SequenceEqual(seen)) return;
            seen = packs.ToArray();
            entries = packs.SelectMany(pack => pack.effectDefs).Where(d => d != null && d.prefab).ToArray();
            for (int i = 0; i < entries.Length; i++) entries[i].index = (EffectIndex)i;
        }
        public static EffectDef GetEffectDef(EffectIndex index)
        {
            Refresh();
            return index >= 0 && (int)index < entries.Length ? entries[(int)index] : null;
        }
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            Refresh();
            if (!prefab) return EffectIndex.Invalid;
            foreach (var def in entries) if (def.prefab == prefab) return def.index;
            return EffectIndex.Invalid;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Vector3 start;
        public float genericFloat;
        public uint genericUInt;
        GameObject _rootObject;
        public GameObject rootObject { get => _rootObject; set => _rootObject = value; }
        public void SetNetworkedObjectReference(GameObject networkedObject) => _rootObject = networkedObject;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public static class EffectManager
    {
        // Stand-in only: raised after every spawned effect instance.
        public static event Action<GameObject, EffectData> onSpawn;

        // One process is server and client: a transmitted effect is spawned once, locally.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            var index = EffectCatalog.FindEffectIndexFromPrefab(effectPrefab);
            if (index == EffectIndex.Invalid)
            {
                Debug.LogError("Unable to SpawnEffect from prefab named '" + (effectPrefab ? effectPrefab.name : "null") + "': it is not in the EffectCatalog.");
                return;
            }
            SpawnEffect(index, effectData, transmit);
        }

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            var def = EffectCatalog.GetEffectDef(effectIndex);
            if (def == null || !def.prefab) return;
            var data = (effectData ?? new EffectData()).Clone();
            var instance = UnityEngine.Object.Instantiate(def.prefab, data.origin, data.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component) component.effectData = data.Clone();
            onSpawn?.Invoke(instance, data);
        }

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
        {
            if (!effectPrefab) return;
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(normal) }, transmit);
        }

        /// <summary>
        /// The transmit flag is ignored here, and the sound is posted only in this process, on a
        /// temporary emitter destroyed after one second; the game's EffectManager sends a
        /// transmitted sound over the network to other players.
        /// </summary>
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 soundPosition, bool transmit)
        {
            string eventName = NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(soundEventIndex);
            if (string.IsNullOrEmpty(eventName)) return;
            var emitter = new GameObject("SoundEmitter " + eventName);
            emitter.transform.position = soundPosition;
            AkSoundEngine.PostEvent(eventName, emitter);
            UnityEngine.Object.Destroy(emitter, 1f);
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        [HideInInspector] public EffectData effectData;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public string soundName;

        void Start()
        {
            if (effectData != null)
            {
                var reference = effectData.rootObject ? effectData.rootObject.transform : null;
                if (reference && positionAtReferencedTransform) { transform.position = reference.position; transform.rotation = reference.rotation; }
                if (reference && parentToReferencedTransform) transform.SetParent(reference, true);
                if (applyScale) transform.localScale = new Vector3(effectData.scale, effectData.scale, effectData.scale);
            }
            if (!string.IsNullOrEmpty(soundName)) AkSoundEngine.PostEvent(soundName, gameObject);
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public VFXPriority vfxPriority;
        public bool DoNotPool;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        float age;
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age > duration) Destroy(gameObject);
        }
    }

    /// <summary>
    /// An empty class here; the game's TemporaryOverlayInstance carries overlay settings such as
    /// the material and the duration.
    /// </summary>
    public class TemporaryOverlayInstance { }

    public enum NetworkSoundEventIndex { Invalid = -1 }

    public class NetworkSoundEventDef : ScriptableObject
    {
        NetworkSoundEventIndex _index = NetworkSoundEventIndex.Invalid;
        public NetworkSoundEventIndex index { get { NetworkSoundEventCatalog.Refresh(); return _index; } set => _index = value; }
        public string eventName;
    }

    // Filled from the networkSoundEventDefs of every loaded content pack.
    public static class NetworkSoundEventCatalog
    {
        static NetworkSoundEventDef[] entries = Array.Empty<NetworkSoundEventDef>();
        static ContentPack[] seen = Array.Empty<ContentPack>();
        internal static void Refresh()
        {
            var packs = ContentManager.allLoadedContentPacks;
            if (packs == null || packs.SequenceEqual(seen)) return;
            seen = packs.ToArray();
            entries = packs.SelectMany(pack => pack.networkSoundEventDefs).Where(d => d).ToArray();
            for (int i = 0; i < entries.Length; i++) entries[i].index = (NetworkSoundEventIndex)i;
        }
        public static string GetEventNameFromNetworkIndex(NetworkSoundEventIndex index)
        {
            Refresh();
            return index >= 0 && (int)index < entries.Length ? entries[(int)index].eventName : null;
        }
    }

    // Shared rules for who an attack may hurt.
    static class AttackRules
    {
        public static bool IsEnemy(TeamIndex attackerTeam, HealthComponent victim) =>
            victim && TeamMask.GetEnemyTeams(attackerTeam).HasTeam(TeamComponent.GetObjectTeam(victim.gameObject));

        public static void Hit(DamageInfo damageInfo, HealthComponent victim)
        {
            if (!NetworkServer.active || !victim) return;
            victim.TakeDamage(damageInfo);
            if (GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, victim.gameObject);
            }
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }
        public struct BulletHit
        {
            public Vector3 direction, point, surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
        }
        public delegate bool FilterCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public uint bulletCount = 1;
        public float damage = 1f, force, procCoefficient = 1f, minSpread, maxSpread, maxDistance = 200f, radius;
        public bool isCrit, smartCollision;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public DamageTypeCombo damageType;
        public LayerMask hitMask, stopperMask;
        public GameObject tracerEffectPrefab, hitEffectPrefab;
        public FilterCallback filterCallback = defaultFilterCallback;
        public HitCallback hitCallback = defaultHitCallback;

        // Skips the owner and passes through allies.
        public static readonly FilterCallback defaultFilterCallback = (BulletAttack attack, ref BulletHit hit) =>
            hit.entityObject != attack.owner && (!hit.hitHurtBox || !hit.hitHurtBox.healthComponent
                || AttackRules.IsEnemy(TeamComponent.GetObjectTeam(attack.owner), hit.hitHurtBox.healthComponent));

        // Deals the damage; returns true to let the bullet go on (the collider is not a stopper).
        public static readonly HitCallback defaultHitCallback = (BulletAttack attack, ref BulletHit hit) =>
        {
            if (!hit.collider) return false;
            if (attack.hitEffectPrefab) EffectManager.SimpleImpactEffect(attack.hitEffectPrefab, hit.point, hit.surfaceNormal, true);
            var victim = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            if (victim && AttackRules.IsEnemy(TeamComponent.GetObjectTeam(attack.owner), victim))
            {
                float falloff = attack.Falloff(hit.distance);
                AttackRules.Hit(new DamageInfo
                {
                    attacker = attack.owner,
                    inflictor = attack.weapon,
                    damage = attack.damage * falloff,
                    crit = attack.isCrit,
                    procCoefficient = attack.procCoefficient,
                    position = hit.point,
                    force = hit.direction * (attack.force * falloff),
                    damageType = attack.damageType
                }, victim);
            }
            return (attack.stopperMask & (1 << hit.collider.gameObject.layer)) == 0;
        };

        public float Falloff(float distance)
        {
            switch (falloffModel)
            {
                case FalloffModel.DefaultBullet: return 0.5f + Mathf.Clamp((60f - distance) / 35f, 0f, 1f) * 0.5f;
                case FalloffModel.Buckshot: return 0.25f + Mathf.Clamp((25f - distance) / 18f, 0f, 1f) * 0.75f;
                default: return 1f;
            }
        }

        public void Fire()
        {
            for (uint i = 0; i < bulletCount; i++) FireSingle(Spread(aimVector.normalized));
        }

        Vector3 Spread(Vector3 direction)
        {
            if (maxSpread <= 0f || direction == Vector3.zero) return direction;
            float angle = minSpread + (maxSpread - minSpread) * UnityEngine.Random.value, turn = 360f * UnityEngine.Random.value;
            var aim = Quaternion.LookRotation(direction);
            return aim * (Quaternion.Euler(0f, 0f, turn) * (Quaternion.Euler(angle, 0f, 0f) * Vector3.forward));
        }

        void FireSingle(Vector3 direction)
        {
            var hits = Physics.SphereCastAll(origin, radius, direction, maxDistance, hitMask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            Vector3 end = origin + direction * maxDistance;
            var struck = new HashSet<GameObject>();
            foreach (var raw in hits)
            {
                var hurtBox = raw.collider.GetComponent<HurtBox>();
                var hit = new BulletHit
                {
                    direction = direction,
                    collider = raw.collider,
                    distance = raw.distance,
                    point = raw.distance > 0f ? raw.point : origin,
                    surfaceNormal = raw.distance > 0f ? raw.normal : -direction,
                    hitHurtBox = hurtBox,
                    entityObject = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : raw.collider.gameObject
                };
                if (!struck.Add(hit.entityObject) || !filterCallback(this, ref hit)) continue;
                if (!hitCallback(this, ref hit)) { end = hit.point; break; }
            }
            if (tracerEffectPrefab) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = origin }, true);
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct Result { public int hitCount; public Vector3[] hitPoints; }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        // Every enemy HealthComponent with a hurtbox inside the radius is hit once, at its closest hurtbox point.
        public Result Fire()
        {
            var closest = new Dictionary<HealthComponent, Vector3>();
            foreach (var collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = collider.GetComponent<HurtBox>();
                var victim = hurtBox ? hurtBox.healthComponent : null;
                if (!victim || !AttackRules.IsEnemy(teamIndex, victim)) continue;
                var point = collider.ClosestPoint(position);
                if (!closest.TryGetValue(victim, out var old) || (point - position).sqrMagnitude < (old - position).sqrMagnitude) closest[victim] = point;
            }
            foreach (var pair in closest)
            {
                float distance = Vector3.Distance(pair.Value, position);
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp(distance / radius, 0f, 1f)
                    : falloffModel == FalloffModel.SweetSpot ? (distance > radius * 0.5f ? 0.25f : 1f) : 1f;
                var away = (pair.Value - position).normalized;
                AttackRules.Hit(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * falloff,
                    crit = crit,
                    procCoefficient = procCoefficient,
                    position = pair.Value,
                    force = away * (baseForce * falloff) + bonusForce * falloff,
                    damageType = damageType
                }, pair.Key);
                if (impactEffect != EffectIndex.Invalid) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = pair.Value }, true);
            }
            return new Result { hitCount = closest.Count, hitPoints = closest.Values.ToArray() };
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }
        public CharacterBody viewer;
        public Vector3 searchOrigin, searchDirection;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, minAngleFilter, maxAngleFilter = 180f;
        public TeamMask teamMaskFilter;
        public bool filterByLoS = true, filterByDistinctEntity;
        public SortMode sortMode = SortMode.Distance;
        List<(HurtBox hurtBox, float distance, float angle)> candidates = new List<(HurtBox, float, float)>();

        public void RefreshCandidates()
        {
            candidates.Clear();
            float reach = float.IsInfinity(maxDistanceFilter) ? 1e6f : maxDistanceFilter;
            foreach (var collider in Physics.OverlapSphere(searchOrigin, reach, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = collider.GetComponent<HurtBox>();
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                if (!teamMaskFilter.HasTeam(TeamComponent.GetObjectTeam(hurtBox.healthComponent.gameObject))) continue;
                var offset = hurtBox.transform.position - searchOrigin;
                float distance = offset.magnitude, angle = searchDirection == Vector3.zero ? 0f : Vector3.Angle(searchDirection, offset);
                if (distance < minDistanceFilter || distance > maxDistanceFilter || angle < minAngleFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, hurtBox.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                candidates.Add((hurtBox, distance, angle));
            }
            switch (sortMode)
            {
                case SortMode.Distance: candidates.Sort((a, b) => a.distance.CompareTo(b.distance)); break;
                case SortMode.Angle: candidates.Sort((a, b) => a.angle.CompareTo(b.angle)); break;
                case SortMode.DistanceAndAngle: candidates.Sort((a, b) => (a.distance * a.angle).CompareTo(b.distance * b.angle)); break;
            }
            if (filterByDistinctEntity)
            {
                var seen = new HashSet<HealthComponent>();
                candidates.RemoveAll(c => !seen.Add(c.hurtBox.healthComponent));
            }
        }

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurtBox).ToList();
    }
}
namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public bool useSpeedOverride, useFuseOverride;
        float _speedOverride, _fuseOverride;
        public float speedOverride { get => _speedOverride; set { useSpeedOverride = true; _speedOverride = value; } }
        public float fuseOverride { get => _fuseOverride; set { useFuseOverride = true; _fuseOverride = value; } }
    }

    public class ProjectileManager
    {
        public static ProjectileManager instance { get; } = new ProjectileManager();

        // One process is server and client, so the projectile is spawned at once by the server path.
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            var projectile = UnityEngine.Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = projectile.GetComponent<ProjectileController>();
            if (controller) controller.owner = info.owner;
            var teamFilter = projectile.GetComponent<TeamFilter>();
            if (teamFilter) teamFilter.teamIndex = TeamComponent.GetObjectTeam(info.owner);
            var damage = projectile.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage; damage.force = info.force; damage.crit = info.crit;
                damage.damageColorIndex = info.damageColorIndex;
            }
            var simple = projectile.GetComponent<ProjectileSimple>();
            if (simple && info.useSpeedOverride) simple.desiredForwardSpeed = info.speedOverride;
            var explosion = projectile.GetComponent<ProjectileImpactExplosion>();
            if (explosion && info.useFuseOverride) explosion.lifetime = info.fuseOverride;
            if (NetworkServer.active) NetworkServer.Spawn(projectile);
        }
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact, estimatedImpactNormal;
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public float procCoefficient = 1f;
        public GameObject ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        public bool allowPrediction = true;
        public bool doNotPerformImpactOnCollision;
        [NonSerialized] public ProjectileGhostController ghost;
        HashSet<Collider> impacted;

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        void Awake() => impacted = new HashSet<Collider>();

        void Start()
        {
            if (!ghostPrefab) return;
            var instance = Instantiate(ghostPrefab, transform.position, transform.rotation);
            ghost = instance.GetComponent<ProjectileGhostController>();
            if (ghost) ghost.authorityTransform = transform;
        }

        // Sweeps this projectile's sphere along a step and returns the nearest thing it may impact:
        // world geometry, or a living enemy's hurtbox (never the owner or its own colliders).
        public bool Sweep(Vector3 direction, float distance, out ProjectileImpactInfo impact, out float travelled)
        {
            impact = default; travelled = 0f;
            var sphere = GetComponent<SphereCollider>();
            var scale = transform.lossyScale;
            float radius = sphere ? sphere.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)) : 0.1f;
            var start = sphere ? transform.TransformPoint(sphere.center) : transform.position;
            var team = teamFilter ? teamFilter.teamIndex : TeamComponent.GetObjectTeam(owner);
            int world = LayerIndex.world.mask;
            var hits = Physics.SphereCastAll(start, radius, direction, distance, world | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                var collider = hit.collider;
                if (!collider || impacted.Contains(collider) || collider.transform.IsChildOf(transform)) continue;
                if (owner && collider.transform.IsChildOf(owner.transform)) continue;
                var hurtBox = collider.GetComponent<HurtBox>();
                if (hurtBox)
                {
                    var victim = hurtBox.healthComponent;
                    if (!victim || !victim.alive || victim.gameObject == owner || !AttackRules.IsEnemy(team, victim)) continue;
                }
                else if (collider.isTrigger || (world & (1 << collider.gameObject.layer)) == 0) continue;
                impacted.Add(collider);
                travelled = hit.distance;
                impact = new ProjectileImpactInfo
                {
                    collider = collider,
                    estimatedPointOfImpact = hit.distance > 0f ? hit.point : collider.ClosestPoint(start),
                    estimatedImpactNormal = hit.distance > 0f ? hit.normal : -direction
                };
                return true;
            }
            return false;
        }

        public void Impact(ProjectileImpactInfo impact)
        {
            if (doNotPerformImpactOnCollision) return;
            var explosion = GetComponent<ProjectileImpactExplosion>();
            if (explosion) explosion.OnProjectileImpact(impact);
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        float stopwatch;

        // Moves forward each fixed step; a sweep along the step reports the first impact to the controller.
        void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch > lifetime) { Destroy(gameObject); return; }
            // The transform is moved directly and no Rigidbody velocity is set here, whereas the
            // game's ProjectileSimple drives the projectile through its Rigidbody velocity.
            float step = desiredForwardSpeed * Time.fixedDeltaTime;
            var direction = transform.forward;
            var controller = GetComponent<ProjectileController>();
            if (controller && !controller.doNotPerformImpactOnCollision && step > 0f && controller.Sweep(direction, step, out var impact, out float travelled))
            {
                transform.position += direction * travelled;
                controller.Impact(impact);
                return;
            }
            transform.position += direction * step;
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public float blastRadius, blastDamageCoefficient = 1f, blastProcCoefficient = 1f, bonusBlastForce;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public GameObject impactEffect, explosionEffect, expiredEffect, blastImpactEffect;
        public bool destroyOnEnemy = true, destroyOnWorld, impactOnWorld = true, timerAfterImpact, preserveExplosionScale;
        public float lifetime = 5f, lifetimeAfterImpact;
        float stopwatch, stopwatchAfterImpact;
        bool hasImpact, detonated;

        public void OnProjectileImpact(ProjectileImpactInfo impact)
        {
            if (detonated) return;
            var hurtBox = impact.collider ? impact.collider.GetComponent<HurtBox>() : null;
            if (!hurtBox && !impactOnWorld) return;
            hasImpact = true;
            // A detonating impact shows the explosion effect; one that lets the projectile live on shows the impact effect.
            if (hurtBox ? destroyOnEnemy : destroyOnWorld) Detonate();
            else if (impactEffect) EffectManager.SimpleImpactEffect(impactEffect, impact.estimatedPointOfImpact, impact.estimatedImpactNormal, true);
        }

        void FixedUpdate()
        {
            if (detonated) return;
            stopwatch += Time.fixedDeltaTime;
            if (timerAfterImpact && hasImpact) stopwatchAfterImpact += Time.fixedDeltaTime;
            bool expired = stopwatch >= lifetime;
            if (expired && expiredEffect) EffectManager.SpawnEffect(expiredEffect, new EffectData { origin = transform.position, rotation = transform.rotation }, true);
            if (expired || (timerAfterImpact && hasImpact && stopwatchAfterImpact >= lifetimeAfterImpact)) Detonate();
        }

        // Spawns the explosion effect, runs the blast on the server and removes the projectile.
        public void Detonate()
        {
            if (detonated) return;
            detonated = true;
            if (explosionEffect) EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = transform.position, scale = preserveExplosionScale ? 1f : blastRadius }, true);
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            if (NetworkServer.active && blastRadius > 0f && damage)
            {
                var teamFilter = GetComponent<TeamFilter>();
                var owner = controller ? controller.owner : null;
                new BlastAttack
                {
                    attacker = owner,
                    inflictor = gameObject,
                    teamIndex = teamFilter ? teamFilter.teamIndex : TeamComponent.GetObjectTeam(owner),
                    position = transform.position,
                    radius = blastRadius,
                    baseDamage = damage.damage * blastDamageCoefficient,
                    baseForce = damage.force,
                    bonusForce = transform.forward * bonusBlastForce,
                    crit = damage.crit,
                    procCoefficient = (controller ? controller.procCoefficient : 1f) * blastProcCoefficient,
                    damageType = damage.damageType,
                    falloffModel = falloffModel,
                    impactEffect = EffectCatalog.FindEffectIndexFromPrefab(blastImpactEffect)
                }.Fire();
            }
            Destroy(gameObject);
        }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;

        // Follows the projectile and goes away with it.
        void Update()
        {
            if (!authorityTransform) { Destroy(gameObject); return; }
            transform.position = authorityTransform.position;
            transform.rotation = authorityTransform.rotation;
        }
    }

    /// <summary>
    /// Only the interval field exists here and nothing is sent, whereas the game's component
    /// transmits the projectile's position to clients.
    /// </summary>
    public class ProjectileNetworkTransform : NetworkBehaviour
    {
        public float positionTransmitInterval = 0.03333334f;
    }

    /// <summary>
    /// A plain field here, with no network synchronization; in the game, teamIndex is a property
    /// whose value is kept in sync across the network.
    /// </summary>
    public class TeamFilter : NetworkBehaviour
    {
        public TeamIndex teamIndex;
    }
}
