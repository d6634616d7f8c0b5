/*
 * Skill state for Rain Dance. On entry it plays the cast gesture, but only when the body machine
 * is in its main state and the weapon machine is idle with nothing queued. It plays the cast sound
 * whenever the body allows the cast. On the server it queues itself with the body's
 * RainDanceController, which starts the rain once ReleaseTime has passed. If the body stops
 * allowing the cast, or the state exits to anything but Idle, the server withdraws the queued
 * cast.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor;

public sealed class RainDanceCast : BaseSkillState
{
    /// <summary>
    /// CastTime sets the gesture's playback length. ReleaseTime (0.21 s) is both when this state
    /// ends and how long the controller waits before starting the rain.
    /// </summary>
    internal const float CastTime = .6f, ReleaseTime = .21f;
    private RainDanceController controller;
    private bool normalExit;
    public override void OnEnter()
    {
        base.OnEnter();
        controller = GetComponent<RainDanceController>();
        var bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        var weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        if (bodyMachine && bodyMachine.IsInMainState() && !bodyMachine.HasPendingState()
            && weaponMachine && weaponMachine.state is Idle && !weaponMachine.HasPendingState())
            PlayAnimation("Gesture, Override", "RainDance", "RainDance.playbackRate", CastTime);
        if (RainDanceSkillDef.BodyAllows(characterBody)) Util.PlaySound("Play_Blastoise_RainDance_Cast", gameObject);
        if (NetworkServer.active && controller && RainDanceSkillDef.BodyAllows(characterBody)) controller.QueueCast(this);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!RainDanceSkillDef.BodyAllows(characterBody))
        {
            if (NetworkServer.active && controller) controller.CancelCast(this);
            if (isAuthority) outer.SetNextStateToMain();
            return;
        }
        if (isAuthority && fixedAge >= ReleaseTime) outer.SetNextStateToMain();
    }

    /// <summary>
    /// Only a transition to Idle counts as a normal exit. Any other next state leaves normalExit
    /// false, so OnExit withdraws the queued cast.
    /// </summary>
    public override void ModifyNextState(EntityState nextState)
    {
        normalExit = nextState is Idle;
        base.ModifyNextState(nextState);
    }

    public override void OnExit()
    {
        if (NetworkServer.active && controller && !normalExit) controller.CancelCast(this);
        base.OnExit();
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}
