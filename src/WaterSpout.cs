using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor;

/// <summary>
/// Water Spout aim phase (special variant 0, "Weapon" machine). The authority shows the area
/// indicator on the aimed ground point. Releasing the special, or pressing it again when it was
/// not held on entry, casts the spout there. With no ground under the aim the press is ignored;
/// after MaxAimTime the aim gives up.
/// </summary>
public sealed class AimWaterSpout : WaterState
{
    internal const float MaxAimTime = 10f;
    private GameObject indicator;
    private bool wasDown;

    public override void OnEnter()
    {
        base.OnEnter();
        wasDown = inputBank && inputBank.skill4.down;
        if (isAuthority && EntityStates.Huntress.ArrowRain.areaIndicatorPrefab)
        {
            indicator = Object.Instantiate(EntityStates.Huntress.ArrowRain.areaIndicatorPrefab);
            indicator.name = "BlastoiseWaterSpoutIndicator";
            indicator.transform.localScale = Vector3.one * WaterSpout.Radius;
            indicator.SetActive(false);
        }
    }

    public override void Update()
    {
        base.Update();
        if (!indicator) return;
        bool found = WaterSpout.TryGroundTarget(GetAimRay(), out Vector3 point);
        indicator.SetActive(found);
        if (found) { indicator.transform.position = point; indicator.transform.up = Vector3.up; }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!isAuthority) return;
        StartAimMode(2f, false);
        bool down = inputBank && inputBank.skill4.down;
        // A release ends a held aim; a fresh press ends an aim entered without the key held.
        bool confirm = wasDown != down;
        wasDown = down;
        if (down) inputBank.skill4.hasPressBeenClaimed = true;
        if (confirm && WaterSpout.TryGroundTarget(GetAimRay(), out Vector3 point))
        {
            outer.SetNextState(new WaterSpout { Target = point });
            return;
        }
        if (fixedAge >= MaxAimTime) outer.SetNextStateToMain();
    }

    public override void OnExit()
    {
        if (indicator) Object.Destroy(indicator);
        indicator = null;
        base.OnExit();
    }
}

/// <summary>
/// Water Spout cast: both cannons fire upward and, after FallTime, a column of water lands on
/// Target. On the server the column hits every enemy inside it TickCount times, each tick for 500 %
/// damage with a stun. Returns to main after Duration.
/// </summary>
public sealed class WaterSpout : WaterState
{
    internal const float Radius = 6f, Height = 20f, DamageCoefficient = 5f, MaxDistance = 100f;
    internal const float FallTime = 0.35f, TickInterval = 0.3f, Duration = 1.2f;
    internal const int TickCount = 3;
    internal Vector3 Target;
    private int ticks;
    private bool crit;

    /// <summary>
    /// The world point the aim ray hits within MaxDistance. A steep hit (a wall) drops to the floor
    /// in front of it. False when no ground is found.
    /// </summary>
    internal static bool TryGroundTarget(Ray aimRay, out Vector3 groundPoint)
    {
        groundPoint = Vector3.zero;
        if (!Physics.Raycast(aimRay.origin, aimRay.direction, out RaycastHit hit, MaxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
        if (hit.normal.y < 0.5f && !Physics.Raycast(hit.point + hit.normal * 0.5f, Vector3.down, out hit, MaxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
        groundPoint = hit.point;
        return true;
    }

    public override void OnEnter()
    {
        base.OnEnter();
        if (NetworkServer.active) crit = RollCrit();
        PlayCrossfade("Gesture, Override", "FireWaterL", "WaterPulse.playbackRate", 0.5f, 0.05f);
        // A local flash on each peer; only the landing column is networked.
        var locator = GetModelChildLocator();
        foreach (var name in new[] { "muzzleL", "muzzleR" })
        {
            var muzzle = locator ? locator.FindChild(name) : null;
            if (muzzle && BlastoiseContent.SpoutMuzzle)
                EffectManager.SpawnEffect(BlastoiseContent.SpoutMuzzle, new EffectData { origin = muzzle.position, rotation = Util.QuaternionSafeLookRotation(Vector3.up) }, false);
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (NetworkServer.active && healthComponent && healthComponent.alive)
            while (ticks < TickCount && fixedAge >= FallTime + ticks * TickInterval)
            {
                if (ticks == 0) Land();
                ticks++;
                Tick();
            }
        if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
    }

    private void Land()
    {
        if (BlastoiseContent.SpoutImpact)
            EffectManager.SpawnEffect(BlastoiseContent.SpoutImpact, new EffectData { origin = Target, rotation = Quaternion.identity, scale = Radius }, true);
        if (BlastoiseContent.SpoutSplashSound) EffectManager.SimpleSoundEffect(BlastoiseContent.SpoutSplashSound.index, Target, true);
    }

    private void Tick()
    {
        if (!characterBody || !characterBody.teamComponent) return;
        var enemies = TeamMask.GetEnemyTeams(characterBody.teamComponent.teamIndex);
        Vector3 top = Target + Vector3.up * Height;
        // One hit per enemy per tick, at the point of its first hurtbox in the column.
        var victims = new Dictionary<HealthComponent, Vector3>();
        foreach (Collider collider in Physics.OverlapCapsule(Target, top, Radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            HurtBox hurtBox = collider.GetComponent<HurtBox>();
            HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
            if (!victim || victim == healthComponent || !victim.alive || !victim.body || !victim.body.teamComponent
                || !enemies.HasTeam(victim.body.teamComponent.teamIndex) || victims.ContainsKey(victim)) continue;
            Vector3 axis = new Vector3(Target.x, Mathf.Clamp(collider.transform.position.y, Target.y + 0.5f, top.y), Target.z);
            Vector3 point = collider.ClosestPoint(axis);
            // Walls inside the column shelter what stands behind them.
            if (Physics.Linecast(axis, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
            victims.Add(victim, point);
        }
        foreach (var item in victims)
        {
            HealthComponent victim = item.Key;
            if (!victim || !victim.alive) continue;
            DamageInfo info = new DamageInfo { attacker = gameObject, inflictor = gameObject, damage = damageStat * DamageCoefficient, crit = crit, procCoefficient = 1f, position = item.Value, force = Vector3.zero, damageType = DamageType.Stun1s };
            victim.TakeDamage(info);
            if (GlobalEventManager.instance && victim) { GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject); GlobalEventManager.instance.OnHitAll(info, victim.gameObject); }
        }
    }

    public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Target); }
    public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Target = reader.ReadVector3(); }
}
