/*
 * Shared firing for water skills. Fire aims from the muzzle toward whatever the aim ray hits
 * within 100 m, or else the ray's 100 m point. It spawns a muzzle effect on every peer and counts
 * the shot, but only the authority launches the projectile. WaterPulseVisual is attached to
 * non-primary bursts. After 0.18 s it detaches the burst and stops emission, so the spray no
 * longer follows the muzzle, and it destroys the burst 1.5 s after Start.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor;

public sealed class WaterPulseVisual : MonoBehaviour
{
    private ParticleSystem[] particles;
    private float age;
    private bool stopped;

    private void Start()
    {
        particles = GetComponentsInChildren<ParticleSystem>(true);
        foreach (var particle in particles)
        {
            var main = particle.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Lifetimes are capped at 0.7 s so particles fade well before the 1.5 s destroy.
            main.startLifetimeMultiplier = Mathf.Min(main.startLifetimeMultiplier, 0.7f);
            particle.Play(false);
        }
        Destroy(gameObject, 1.5f);
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (stopped || age < 0.18f) return;
        stopped = true;
        transform.SetParent(null, true);
        foreach (var particle in particles) particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }
}

public abstract class WaterState : BaseSkillState
{
    internal int ShotsFired { get; private set; }
    protected void Fire(float coefficient, string muzzle, bool showPulse = true, float speed = 65f,
        bool primary = false)
    {
        var ray = GetAimRay();
        var child = GetModelChildLocator()?.FindChild(muzzle);
        var origin = child ? child.position : ray.origin;
        var target = ray.GetPoint(100f);
        if (Util.CharacterRaycast(gameObject, ray, out var hit, 100f, LayerIndex.CommonMasks.bullet,
                QueryTriggerInteraction.Ignore))
            target = hit.point;
        var direction = (target - origin).normalized;
        // When the target is so close that the muzzle-to-target direction points away from the
        // aim, the shot uses the aim direction instead.
        if (Vector3.Dot(direction, ray.direction) <= 0f) direction = ray.direction;
        // Primary shots use PulseMuzzle, destroyed after 0.5 s. Other shots use WaterMuzzle at
        // half scale, cleaned up by WaterPulseVisual.
        if (primary && child)
        {
            var burst = Object.Instantiate(BlastoiseContent.PulseMuzzle, origin,
                Util.QuaternionSafeLookRotation(direction));
            burst.transform.SetParent(child, true);
            Object.Destroy(burst, 0.5f);
        }
        else if (showPulse && BlastoiseContent.WaterMuzzle && child)
        {
            var burst = Object.Instantiate(BlastoiseContent.WaterMuzzle, origin,
                Util.QuaternionSafeLookRotation(direction));
            burst.transform.localScale = Vector3.one * 0.5f;
            burst.transform.SetParent(child, true); burst.SetActive(true);
            burst.AddComponent<WaterPulseVisual>();
        }
        // ShotsFired counts on every peer, before the authority check.
        ShotsFired++;
        // Non-primary shots fire the wave. Primary shots use the Mega pulse when in Mega form and
        // that prefab exists, otherwise the normal pulse.
        var projectile = !primary ? BlastoiseContent.WaveProjectile
            : BlastoiseForm.IsMegaForm(gameObject) && BlastoiseContent.MegaPulseProjectile
                ? BlastoiseContent.MegaPulseProjectile : BlastoiseContent.PulseProjectile;
        if (!isAuthority) return;
        // Damage is damageStat × coefficient; for example, 12 × 2.04 gives 24.48.
        ProjectileManager.instance.FireProjectile(new FireProjectileInfo
        {
            projectilePrefab = projectile,
            position = origin,
            rotation = Util.QuaternionSafeLookRotation(direction),
            owner = gameObject, damage = damageStat * coefficient, force = 120f, crit = RollCrit(),
            damageColorIndex = DamageColorIndex.Default, speedOverride = speed
        });
    }

    public override void OnEnter()
    {
        base.OnEnter();
        StartAimMode(2f, false);
    }

    /// <summary>
    /// Subclasses may lower this; WaterPulse overrides it to Skill.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
