/*
 * Per-body component that carries Rain Dance from cast to finish. The server holds the cast queued
 * by RainDanceCast. Once ReleaseTime passes and the body still allows it, the server adds the buff
 * and restarts the clock. Each fixed tick heals 2.8% of full health per due tick, and the buff is
 * removed when the clock completes or the body dies. Every peer draws the rain cloud in LateUpdate
 * based only on whether the body has the buff. Death, disable and destroy stop both the server
 * side and the visual.
 */
using BepInEx.Logging;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor;

public sealed class RainDanceController : MonoBehaviour
{
    private readonly RainDanceClock clock = new();
    private CharacterBody body;
    private EntityStateMachine bodyMachine;
    private RainDanceCast pendingCast;
    private double castStarted;
    private GameObject rain;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
    }

    internal void QueueCast(RainDanceCast cast)
    {
        if (!NetworkServer.active || !RainDanceSkillDef.BodyAllows(body)) return;
        pendingCast = cast;
        castStarted = Time.fixedTimeAsDouble;
    }

    internal void CancelCast(RainDanceCast cast)
    {
        if (NetworkServer.active && pendingCast == cast) pendingCast = null;
    }

    private void StartRain()
    {
        clock.Refresh(Time.fixedTimeAsDouble);
        // The buff is added only if missing, so a recast during rain just restarts the ten-tick
        // clock. RecalculateStats applies the buff's stat effects at once.
        if (!body.HasBuff(RainDanceAssets.Buff)) body.AddBuff(RainDanceAssets.Buff);
        body.RecalculateStats();
    }

    private void FixedUpdate()
    {
        if (!body || !body.healthComponent || !body.healthComponent.alive)
        {
            StopServer();
            StopVisual();
            return;
        }

        // During Shell Dash, the authority of a player body executes a held, unclaimed special
        // itself when it is Rain Dance and ready. It then claims the press so the same hold does
        // not fire again.
        if (body.hasEffectiveAuthority && body.isPlayerControlled && bodyMachine && bodyMachine.state is ShellDash)
        {
            var input = body.inputBank;
            var special = body.skillLocator ? body.skillLocator.special : null;
            if (input && input.skill4.down && !input.skill4.hasPressBeenClaimed
                && special && special.skillDef is RainDanceSkillDef && special.ExecuteIfReady())
                input.skill4.hasPressBeenClaimed = true;
        }

        if (!NetworkServer.active) return;
        if (pendingCast != null)
        {
            // A queued cast is dropped without starting rain if the body stops allowing it before
            // release.
            if (!RainDanceSkillDef.BodyAllows(body)) pendingCast = null;
            else if (Time.fixedTimeAsDouble - castStarted >= RainDanceCast.ReleaseTime)
            {
                pendingCast = null;
                StartRain();
            }
        }
        if (!clock.Active) return;

        int ticks = clock.Drain(Time.fixedTimeAsDouble);
        // At 2.8% per tick, the ten ticks restore 28% of full health over five seconds. The alive
        // check stops the heals partway if the body dies.
        for (int i = 0; i < ticks && body.healthComponent.alive; i++)
            body.healthComponent.Heal(body.healthComponent.fullHealth * .028f, default, false);

        if (clock.Complete || !body.healthComponent.alive) StopServer();
    }

    private void LateUpdate()
    {
        // The visual depends only on the buff, so peers that never run the clock still show and
        // hide the rain.
        if (body && body.healthComponent && body.healthComponent.alive && RainDanceAssets.Buff
            && body.HasBuff(RainDanceAssets.Buff))
        {
            // No cloud is created in batch mode.
            if (!rain && RainDanceAssets.Visual && !Application.isBatchMode)
            {
                rain = Instantiate(RainDanceAssets.Visual, body.footPosition, Quaternion.identity);
                rain.transform.localScale = Vector3.one;
                rain.SetActive(true);
                Util.PlaySound("Play_Blastoise_RainDance_Rain", rain);
                foreach (var particle in rain.GetComponentsInChildren<ParticleSystem>(true)) particle.Play(false);
            }
            if (rain)
            {
                // Keep the cloud at the committed foot point without inheriting body scale.
                rain.transform.SetPositionAndRotation(body.footPosition, Quaternion.identity);
                rain.transform.localScale = Vector3.one;
            }
            return;
        }
        StopVisual();
    }

    private void StopServer()
    {
        if (!NetworkServer.active) return;
        pendingCast = null;
        clock.Stop();
        // Removal is skipped when the buff has no registered index or the body does not have it.
        // Stats are recalculated only for a living body.
        if (body && RainDanceAssets.Buff && RainDanceAssets.Buff.buffIndex != BuffIndex.None
            && body.HasBuff(RainDanceAssets.Buff))
        {
            body.RemoveBuff(RainDanceAssets.Buff);
            if (body.healthComponent && body.healthComponent.alive) body.RecalculateStats();
        }
    }

    private void StopVisual()
    {
        if (!rain) return;
        // The field is cleared first so later calls see no rain. The cloud is then detached and
        // stops emitting, so falling drops can finish before it is destroyed 2.5 s later.
        var owned = rain; rain = null;
        Util.PlaySound("Stop_Blastoise_RainDance_Rain", owned);
        owned.transform.SetParent(null, true);
        foreach (var particle in owned.GetComponentsInChildren<ParticleSystem>(true))
            particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        Destroy(owned, 2.5f);
    }

    /// <summary>
    /// Repeated stops are harmless because StopServer and StopVisual each check their state first.
    /// </summary>
    private void OnDisable() { StopServer(); StopVisual(); }
    private void OnDestroy() { StopServer(); StopVisual(); }
}
