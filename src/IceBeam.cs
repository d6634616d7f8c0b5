/*
 * Channelled ice-beam skill state, plus its visuals and asset setup. In mega form, entering hands
 * off at once to IcePulse; otherwise it channels for 2 s divided by attack speed. Update drives
 * the beams and audio on every machine, while FixedUpdate applies damage only on the server: 16
 * ticks spaced 0.1 s after a 0.4 s charge, all scaled by attack speed. Each tick damages enemies
 * near the aim point, and a server damage listener confirms that each command dealt damage;
 * confirmed hits on non-boss enemies count toward a freeze. StopChannel runs teardown once, and
 * FinishTransition then returns the authority to its main state.
 */
namespace BlastoiseSurvivor;

using System.Collections.Generic;
using System.Linq;
using BlastoiseSurvivor.Components.General;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

public sealed class IceBeam : BaseSkillState
{
    private const float ChannelTime = 2f, ChargeTime = 0.4f, TickInterval = 0.1f,
        Range = 100f, Radius = 2.5f;
    /// <summary>
    /// With rate 1, ticks land at 0.4, 0.5 … 1.9 s, all before the 2 s end; 16 ticks at 50% damage
    /// add up to 800% of the damage stat if every tick hits.
    /// </summary>
    private const int TickCount = 16, HitsToFreeze = 6;
    /// <summary>
    /// Nearest valid point per victim for the current tick; targets is a snapshot of it, so the
    /// damage loop stays valid even when StopChannel clears points during a damage callback.
    /// </summary>
    private readonly Dictionary<HealthComponent, Vector3> points = [];
    private readonly List<KeyValuePair<HealthComponent, Vector3>> targets = [];
    /// <summary>
    /// Per-victim hit counts for the whole channel; cleared by StopChannel.
    /// </summary>
    private readonly Dictionary<HealthComponent, HitCount> hits = [];
    private sealed class HitCount
    {
        internal int count;
        internal bool freezeAttempted;
        /// <summary>
        /// -1 means never counted, so tick 0 can count.
        /// </summary>
        internal int lastTick = -1;
    }
    /// <summary>
    /// rate is the attack speed captured on entry and used for every timing in the channel; it
    /// stays 0 on the redirected path.
    /// </summary>
    private float rate, duration;
    /// <summary>
    /// activeTick is -1 whenever no TakeDamage call from ApplyTick is in progress.
    /// </summary>
    private int ticks, activeTick = -1;
    private bool ended, redirected, subscribed;
    private IceBeamPresentation presentation;
    private IceBeamAudio audio;
    /// <summary>
    /// These three are set only for the duration of one TakeDamage call, so OnDamageReported can
    /// match its report to that exact command.
    /// </summary>
    private DamageInfo activeDamage;
    private HealthComponent activeVictim;
    private bool positiveReport;

    public override void OnEnter()
    {
        base.OnEnter();
        // Marks a held utility press as claimed, so the press that started this cast is not
        // consumed again as a new one.
        DiscardUtilityPress();
        if (BlastoiseForm.IsMegaForm(gameObject))
        {
            redirected = true;
            // Only the authority queues the next state; the redirected instance creates no
            // visuals, audio or subscription.
            if (isAuthority)
                outer.SetNextState(new IcePulse());
            return;
        }
        rate = attackSpeedStat;
        // Example: attack speed 1.25 gives a 1.6 s channel, with aim mode held 0.4 s past it.
        duration = ChannelTime / rate;
        StartAimMode(duration + 0.5f / rate);
        PlayCrossfade("Gesture, Override", "IceBeamStart", "IceBeam.playbackRate",
            0.45f / rate, 0.05f);
        presentation = new(GetModelChildLocator(), rate);
        audio = IceBeamAudio.StartCharge(transform);
        // Damage is applied only on the server, so only there is the listener needed; subscribed
        // ensures it is removed once.
        if (NetworkServer.active)
        {
            GlobalEventManager.onServerDamageDealt += OnDamageReported;
            subscribed = true;
        }
    }

    public override void Update()
    {
        base.Update();
        if (redirected || ended || presentation == null)
            return;
        // Visuals stop as soon as the body dies or turns mega, even before FixedUpdate notices.
        if (!healthComponent || !healthComponent.alive || BlastoiseForm.IsMegaForm(gameObject))
        {
            StopChannel();
            return;
        }
        var ray = GetAimRay();
        bool hit = Aim(ray, out var raycastHit);
        // Before 0.4 / rate seconds the beam is charging and its lines stay hidden; with no hit,
        // the beam ends 100 m along the aim ray.
        bool firing = age >= ChargeTime / rate && age < duration;
        presentation.Update(hit ? raycastHit.point : ray.GetPoint(Range),
            hit, hit ? raycastHit.normal : -ray.direction, firing);
        if (firing && audio && !outer.HasPendingState())
            audio.StartBeam();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Teardown already ran; all that remains is returning to the main state once that is
        // allowed.
        if (redirected || ended)
        {
            FinishTransition();
            return;
        }
        DiscardUtilityPress();
        // A pending state belongs to something else, so the channel stops without overriding it.
        if (!healthComponent || !healthComponent.alive ||
            BlastoiseForm.IsMegaForm(gameObject) || outer.HasPendingState())
        {
            StopChannel();
            FinishTransition();
            return;
        }
        // A fresh secondary press cancels the channel early, and claiming it keeps that press from
        // recasting the skill.
        if (isAuthority && inputBank && inputBank.skill2.justPressed &&
            !inputBank.skill2.hasPressBeenClaimed)
        {
            inputBank.skill2.hasPressBeenClaimed = true;
            StopChannel();
            FinishTransition();
            return;
        }
        if (NetworkServer.active)
        {
            // Recover exact damage after pause/network/frame-time debt.
            while (CanDealDamage() && ticks < TickCount &&
                fixedAge >= (ChargeTime + ticks * TickInterval) / rate)
            {
                // Example: rate 1, ticks 0 and fixedAge 0.65 makes ticks 0, 1 and 2 due (0.4, 0.5,
                // 0.6), so all three run this frame; a tick that misses still advances the
                // counter.
                ApplyTick(ticks++);
            }
        }
        // The full duration ends as a completed channel, which is passed to the audio end.
        if (fixedAge >= duration)
        {
            StopChannel(true);
            FinishTransition();
        }
    }

    /// <summary>
    /// Rechecked between steps in ApplyTick because TakeDamage and on-hit callbacks can kill the
    /// body, queue a state or end the channel midway.
    /// </summary>
    private bool CanDealDamage() => NetworkServer.active && !ended && !redirected &&
        healthComponent && healthComponent.alive && !outer.HasPendingState() &&
        !BlastoiseForm.IsMegaForm(gameObject);

    private bool Aim(Ray ray, out RaycastHit hit) =>
        Util.CharacterRaycast(gameObject, ray, out hit, Range,
            LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore);

    // Utility was physically pressed on the cast by which this skill is routed.
    private void DiscardUtilityPress()
    {
        if (isAuthority && inputBank && inputBank.skill3.down)
            inputBank.skill3.hasPressBeenClaimed = true;
    }

    /// <summary>
    /// Acts only after teardown, and never over a death or a state someone else already queued.
    /// </summary>
    private void FinishTransition()
    {
        if (ended && isAuthority && healthComponent && healthComponent.alive &&
            !outer.HasPendingState())
            outer.SetNextStateToMain();
    }

    private void ApplyTick(int tick)
    {
        if (!CanDealDamage() || !characterBody || !characterBody.teamComponent)
            return;
        var ray = GetAimRay();
        // A ray that hits nothing spends the tick without damage.
        if (!Aim(ray, out var hit))
            return;
        var center = hit.point;
        // The impact origin sits 0.02 m off the surface, along its normal or back toward the
        // shooter when the normal is zero, so the line-of-sight linecast does not start inside the
        // surface it hit.
        var impactOrigin = center + (hit.normal.sqrMagnitude > 0f
            ? hit.normal : -ray.direction) * 0.02f;
        var team = characterBody.teamComponent.teamIndex;
        var enemies = TeamMask.GetEnemyTeams(team);
        points.Clear();
        targets.Clear();
        try
        {
            // Triggers are included on the precise entity layer so hurt boxes are found.
            foreach (var collider in Physics.OverlapSphere(center, Radius,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = collider.GetComponent<HurtBox>();
                var health = hurtBox ? hurtBox.healthComponent : null;
                // Keeps only living bodies on a different team that counts as an enemy of the
                // caster's team, and never the caster itself.
                if (!health || health == healthComponent || !health.alive ||
                    !health.body || !health.body.teamComponent ||
                    health.body.teamComponent.teamIndex == team ||
                    !enemies.HasTeam(health.body.teamComponent.teamIndex))
                    continue;
                var point = collider.ClosestPoint(center);
                float sqrDistance = (point - center).sqrMagnitude;
                // Points outside the 2.5 m radius, or with world geometry between them and the
                // impact origin, are dropped.
                if (sqrDistance > Radius * Radius ||
                    Physics.Linecast(impactOrigin, point, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore))
                    continue;
                // A body with several hurt boxes in range keeps only its nearest point, so each
                // victim takes at most one hit per tick.
                if (!points.TryGetValue(health, out var existing) ||
                    sqrDistance < (existing - center).sqrMagnitude)
                    points[health] = point;
            }
            foreach (var pair in points)
                targets.Add(pair);
            foreach (var pair in targets)
            {
                if (!CanDealDamage())
                    return;
                var health = pair.Key;
                if (!health || !health.alive)
                    continue;
                var damage = new DamageInfo
                {
                    attacker = gameObject, inflictor = gameObject,
                    damage = damageStat * 0.5f, procCoefficient = 0.5f,
                    crit = RollCrit(), position = pair.Value, force = Vector3.zero,
                    damageType = DamageType.Generic
                };
                // Attach the exact validated command to its direct report.
                activeDamage = damage;
                activeVictim = health;
                activeTick = tick;
                positiveReport = false;
                bool damaged;
                try
                {
                    // The finally block clears the matching fields even if TakeDamage throws, so a
                    // stale command can never match a later report.
                    health.TakeDamage(damage);
                    // Only a matching positive report from the listener, with the info not
                    // rejected, counts as damage dealt.
                    damaged = positiveReport && !damage.rejected;
                }
                finally
                {
                    activeDamage = null;
                    activeVictim = null;
                    activeTick = -1;
                    positiveReport = false;
                }
                if (!CanDealDamage())
                    return;
                if (damaged)
                    CountHit(health, tick);
                if (!CanDealDamage())
                    return;
                // On-hit processing runs for every target that reaches this point, using the same
                // DamageInfo.
                if (GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(damage, health.gameObject);
                    GlobalEventManager.instance.OnHitAll(damage, health.gameObject);
                }
            }
        }
        finally
        {
            points.Clear();
            targets.Clear();
        }
    }

    private void OnDamageReported(DamageReport report)
    {
        // Matching uses the victim, the attacker and the DamageInfo reference, so reports from any
        // other damage source leave the flag unset.
        if (!CanDealDamage() || activeTick < 0 ||
            report == null || report.victim != activeVictim ||
            report.attacker != gameObject || report.damageInfo != activeDamage ||
            report.damageInfo.rejected || report.damageDealt <= 0f)
            return;
        positiveReport = true;
    }

    /// <summary>
    /// True for a missing body, a body flagged as boss, or a master in the teleporter boss group's
    /// combat squad; such targets never build toward a freeze.
    /// </summary>
    private static bool IsBoss(HealthComponent health)
    {
        var body = health ? health.body : null;
        // Unknown combatant provenance is never treated as an ordinary enemy.
        if (!body)
            return true;
        if (body.isBoss)
            return true;
        var teleporter = TeleporterInteraction.instance;
        var boss = teleporter ? teleporter.bossGroup : null;
        return boss && boss.combatSquad && body.master &&
            boss.combatSquad.ContainsMember(body.master);
    }

    /// <summary>
    /// Example: a victim hit on ticks 0 through 5 reaches 6 at tick 5, and a 2 s freeze is
    /// attempted once; an already-frozen victim still uses up that single attempt.
    /// </summary>
    private void CountHit(HealthComponent health, int tick)
    {
        if (!CanDealDamage() || !health || !health.alive || IsBoss(health))
            return;
        if (!hits.TryGetValue(health, out var state))
            hits[health] = state = new HitCount();
        if (state.lastTick == tick || state.freezeAttempted)
            return;
        state.lastTick = tick;
        state.count++;
        if (state.count < HitsToFreeze)
            return;
        state.freezeAttempted = true;
        if (health.isInFrozenState)
            return;
        var setState = health.GetComponent<SetStateOnHurt>();
        if (setState && setState.canBeFrozen)
            setState.SetFrozen(2f);
    }

    /// <summary>
    /// Safe to call more than once: the ended flag makes every later call return at once.
    /// </summary>
    private void StopChannel(bool completed = false)
    {
        if (ended)
            return;
        ended = true;
        if (audio)
            audio.End(completed);
        audio = null;
        if (subscribed)
        {
            GlobalEventManager.onServerDamageDealt -= OnDamageReported;
            subscribed = false;
        }
        activeDamage = null;
        activeVictim = null;
        activeTick = -1;
        positiveReport = false;
        hits.Clear();
        points.Clear();
        if (presentation != null)
        {
            presentation.Stop();
            presentation = null;
        }
        // rate is only set when not redirected; the end animation plays only for a living,
        // non-mega body.
        if (!redirected && healthComponent && healthComponent.alive &&
            !BlastoiseForm.IsMegaForm(gameObject))
            PlayCrossfade("Gesture, Override", "IceBeamEnd", "IceBeam.playbackRate",
                0.5f / rate, TickInterval);
    }

    public override void OnExit()
    {
        // The redirected instance never built visuals or subscribed, so it has nothing to stop.
        if (!redirected)
            StopChannel();
        if (subscribed)
        {
            GlobalEventManager.onServerDamageDealt -= OnDamageReported;
            subscribed = false;
        }
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}

/// <summary>
/// Owns the beam visuals for one channel: one beam per muzzle, "muzzleL" and "muzzleR", with a
/// missing muzzle logged and skipped, plus one shared impact effect. Each beam carries two
/// IceBeamLines drivers, one for the core and arc lines and one for the glow line. All particle
/// simulation speeds follow the attack-speed rate.
/// </summary>
internal sealed class IceBeamPresentation
{
    private GameObject impact;
    private readonly List<Beam> beams = [];
    private sealed class Beam
    {
        internal GameObject root;
        internal Transform end;
        internal LineRenderer[] lines;
        internal IceBeamLines[] drivers;
    }

    internal IceBeamPresentation(ChildLocator locator, float rate)
    {
        foreach (var name in new[] { "muzzleL", "muzzleR" })
        {
            var muzzle = locator ? locator.FindChild(name) : null;
            if (!muzzle)
            {
                Plugin.Log.LogError("ICE_BEAM_MUZZLE_MISSING " + name);
                continue;
            }
            var beam = Object.Instantiate(IceBeamAssets.Beam, muzzle.position, muzzle.rotation);
            beam.transform.SetParent(muzzle, true);
            var lines = beam.GetComponentsInChildren<LineRenderer>(true);
            var end = beam.transform.Find("LaserEnd");
            var core = beam.AddComponent<IceBeamLines>();
            core.end = end;
            // Single throws unless exactly one line has this name; IceBeamAssets.Create checks
            // that when the prefab is built.
            core.core = lines.Single(line => line.name == "Core");
            core.arcs = lines.Where(line => line.name.StartsWith("Arc", System.StringComparison.Ordinal)).ToArray();
            var glow = beam.AddComponent<IceBeamLines>();
            glow.end = end;
            glow.core = lines.Single(line => line.name == "CoreGlow");
            // Lines stay off until Update reports the firing window.
            foreach (var line in lines)
                line.enabled = false;
            foreach (var particle in beam.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                main.simulationSpeed = rate;
                particle.Play(false);
            }
            beam.SetActive(true);
            beams.Add(new Beam { root = beam, end = end, lines = lines,
                drivers = [core, glow] });
        }
        impact = Object.Instantiate(IceBeamAssets.Impact);
        foreach (var particle in impact.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            main.simulationSpeed = rate;
        }
        // Off until the beam fires onto a surface.
        impact.SetActive(false);
    }

    internal void Update(Vector3 target, bool hit, Vector3 normal, bool firing)
    {
        foreach (var beam in beams)
        {
            // Authored as two beams: both originate at their muzzle and meet the
            // same aim/surface terminal.
            if (!beam.root || !beam.end)
                continue;
            var toward = target - beam.root.transform.position;
            // Rotation is skipped when the target is within 0.01 m (squared 0.0001), where no look
            // direction can be formed.
            if (toward.sqrMagnitude > 0.0001f)
                beam.root.transform.rotation = Util.QuaternionSafeLookRotation(toward);
            beam.end.position = target;
            foreach (var line in beam.lines)
                line.enabled = firing;
        }
        if (!impact)
            return;
        // The impact shows only while firing onto a surface, facing along the surface normal.
        impact.SetActive(firing && hit);
        if (firing && hit)
            impact.transform.SetPositionAndRotation(target,
                Util.QuaternionSafeLookRotation(normal));
    }

    /// <summary>
    /// Disables lines and drivers and stops emission, so live particles fade before the roots are
    /// destroyed 0.6 s and 1 s later; clearing beams and impact makes a second call do nothing.
    /// </summary>
    internal void Stop()
    {
        foreach (var beam in beams)
        {
            if (!beam.root)
                continue;
            foreach (var line in beam.lines)
                line.enabled = false;
            foreach (var driver in beam.drivers)
            {
                if (driver)
                    driver.enabled = false;
            }
            StopParticles(beam.root);
            Object.Destroy(beam.root, 0.6f);
        }
        beams.Clear();
        if (impact)
        {
            StopParticles(impact);
            Object.Destroy(impact, 1f);
            impact = null;
        }
    }

    private static void StopParticles(GameObject root)
    {
        foreach (var particle in root.GetComponentsInChildren<ParticleSystem>(true))
            particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }
}

/// <summary>
/// Builds both effect prefabs from the animation bundle with rebuilt materials, then checks that
/// the beam has a LaserEnd and exactly one each of its five named lines. Any mismatch throws
/// InvalidDataException, so IceBeamPresentation's lookups can rely on that layout; Create must run
/// before any beam is shown.
/// </summary>
internal static class IceBeamAssets
{
    internal static GameObject Beam, Impact;

    internal static void Create(Shader cloudRemap, Material particleTemplate)
    {
        Beam = CreateEffect("BlastoiseIceBeam", cloudRemap, particleTemplate);
        Impact = CreateEffect("BlastoiseIceBeamImpact", cloudRemap, particleTemplate);
        if (!Beam.transform.Find("LaserEnd"))
            throw new System.IO.InvalidDataException("Ice Beam prefab requires LaserEnd.");
        var lines = Beam.GetComponentsInChildren<LineRenderer>(true);
        foreach (var name in new[] { "Core", "CoreGlow", "Arc1", "Arc2", "Arc3" })
        {
            if (lines.Count(line => line.name == name) != 1)
                throw new System.IO.InvalidDataException("Ice Beam line missing/duplicated: " + name);
        }
        Plugin.Log.LogInfo(
            "ICE_BEAM_ASSETS_READY beam=BlastoiseIceBeam impact=BlastoiseIceBeamImpact lines=5 audio=none");
    }

    private static GameObject CreateEffect(string name, Shader cloudRemap,
        Material particleTemplate)
    {
        var original = Plugin.AnimationBundle.LoadAsset<GameObject>(name);
        if (!original)
            throw new System.IO.InvalidDataException("Required Ice Beam asset missing: " + name);
        // A collider anywhere in the hierarchy, inactive children included, rejects the asset.
        if (original.GetComponentsInChildren<Collider>(true).Length != 0)
            throw new System.IO.InvalidDataException("Ice Beam VFX must not contain colliders: " + name);
        var clone = R2API.PrefabAPI.InstantiateClone(original, name + "Visual", false);
        foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            var isLine = renderer is LineRenderer;
            // Line materials copy the original with the shader swapped to cloudRemap, then copy
            // the listed textures with their scale and offset, and floats, only where both
            // materials have them; other renderers get a fresh particle-template material whose
            // main texture falls back to white.
            renderer.sharedMaterials = renderer.sharedMaterials.Select(original =>
            {
                Material material;
                if (isLine)
                {
                    material = new Material(original)
                    {
                        name = "IceBeam_" + original.name,
                        shader = cloudRemap
                    };
                    foreach (var property in new[] { "_MainTex", "_Cloud1Tex", "_Cloud2Tex", "_RemapTex" })
                    {
                        if (original.HasProperty(property) && material.HasProperty(property))
                        {
                            material.SetTexture(property, original.GetTexture(property));
                            material.SetTextureScale(property, original.GetTextureScale(property));
                            material.SetTextureOffset(property, original.GetTextureOffset(property));
                        }
                    }
                    foreach (var property in new[] { "_Boost", "_AlphaBoost", "_AlphaBias" })
                    {
                        if (original.HasProperty(property) && material.HasProperty(property))
                            material.SetFloat(property, original.GetFloat(property));
                    }
                    if (original.HasProperty("_CutoffScroll"))
                        material.SetVector("_CutoffScroll", original.GetVector("_CutoffScroll"));
                    if (original.HasProperty("_TintColor"))
                        material.SetColor("_TintColor", original.GetColor("_TintColor"));
                }
                else
                {
                    material = new Material(particleTemplate)
                    {
                        name = "IceBeam_" + original.name
                    };
                    material.SetTexture("_MainTex", original.mainTexture ?
                        original.mainTexture : Texture2D.whiteTexture);
                    material.mainTextureScale = original.mainTextureScale;
                    material.mainTextureOffset = original.mainTextureOffset;
                    if (original.HasProperty("_TintColor"))
                        material.SetColor("_TintColor", original.GetColor("_TintColor"));
                }
                // Non-line materials named matIceCrystal or using an "Alpha Blended" shader blend
                // SrcAlpha/OneMinusSrcAlpha; every other material blends additively
                // (SrcAlpha/One). All are transparent at queue 3000 with ZWrite off.
                bool alphaBlended = !isLine && (original.name == "matIceCrystal" ||
                    original.shader && original.shader.name.Contains("Alpha Blended"));
                material.SetOverrideTag("RenderType", "Transparent");
                material.renderQueue = 3000;
                if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", alphaBlended ? (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha : (float)UnityEngine.Rendering.BlendMode.One);
                if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
                return material;
            }).ToArray();
        }
        if (!clone.GetComponent<VFXAttributes>())
            clone.AddComponent<VFXAttributes>();
        // A trusted local prefab instance, not a registered network asset.
        clone.SetActive(true);
        return clone;
    }
}
