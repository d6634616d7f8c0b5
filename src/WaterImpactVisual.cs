using RoR2;
using UnityEngine;

namespace BlastoiseSurvivor;

/// <summary>
/// Brief impact splash on the BlastoiseWaterImpact effect: plays once, emits for 0.18 s, then lets
/// its particles fade. Lifetimes are capped so every droplet is gone before the effect's
/// DestroyOnTimer removes the object.
/// </summary>
public sealed class WaterImpactVisual : MonoBehaviour
{
    private const float EmitTime = 0.18f;
    private ParticleSystem[] particles;
    private float age;
    private bool stopped;

    private void Start()
    {
        var timer = GetComponent<DestroyOnTimer>();
        float lifetime = timer ? Mathf.Max(0.1f, timer.duration - EmitTime) : 0.7f;
        particles = GetComponentsInChildren<ParticleSystem>(true);
        foreach (var particle in particles)
        {
            var main = particle.main;
            // World space keeps the droplets where they splashed.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetimeMultiplier = Mathf.Min(main.startLifetimeMultiplier, lifetime);
            particle.Play(false);
        }
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (stopped || age < EmitTime) return;
        stopped = true;
        foreach (var particle in particles) particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }
}
