/*
 * Runs the body's spawn intro. On entry it either hands off to a Gigantamax transition when one is
 * pending, or restores Mega form on the server and plays the full-body spawn animation. Each fixed
 * tick fires one-shot cues at set ages: the cry at 1.3 s, the cannon sound and left muzzle flash
 * at 2 s, and the right flash at 2.13 s. A flag for each cue makes it play once. The authority
 * returns to the main state after Duration, or earlier on any move, jump, sprint, skill, interact
 * or equipment input.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor;

public class BlastoiseSpawn : GenericCharacterMain
{
    public const float Duration = 3f;

    private const string Layer = "FullBody, Override";
    /// <summary>
    /// cancelled stops all later cues. layerCleared makes ClearLayer act at most once. The
    /// Gigantamax path sets both, so that path neither plays cues nor touches the animator layer.
    /// </summary>
    private bool cried, cannons, flashLeft, flashRight, cancelled, layerCleared;

    public override void OnEnter()
    {
        base.OnEnter();
        // On this path no animation plays and only the authority requests the transition. Other
        // peers just mark the intro as cancelled.
        if (GigantamaxReturnSpawn.Pending(characterBody))
        {
            cancelled = true;
            layerCleared = true;
            if (isAuthority) outer.SetNextState(new GigantamaxTransitionState());
            return;
        }
        RestoreMega();
        PlayAnimation(Layer, "Spawn");
    }

    private void RestoreMega()
    {
        if (!NetworkServer.active || !BlastoiseContent.MegaModelPrefab) return;
        var charge = BlastoiseMegaCharge.For(characterBody, true);
        var form = GetComponent<BlastoiseForm>();
        // Proceeds only when the charge reports Mega and the form is not already Mega, so a body
        // that is already Mega is not re-applied.
        if (!charge || !charge.Mega || !form || form.IsMega) return;
        // Exceptions from model or camera setup are logged instead of propagating, so spawn entry
        // still finishes.
        try
        {
            var model = GetModelTransform();
            form.MegaUsed = true;
            BlastoiseMegaModel.Apply(characterBody, model ? model.GetComponent<CharacterModel>() : null);
            form.ApplyMegaCamera();
            Plugin.Log.LogInfo("MEGA_RESTORED_ON_SPAWN");
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogError("MEGA_RESTORE_FAILED " + exception);
        }
    }

    /// <summary>
    /// The test uses squared magnitude, so stick input shorter than 0.1 is ignored.
    /// </summary>
    private bool ActionRequested() => inputBank && (
        inputBank.moveVector.sqrMagnitude > 0.01f || inputBank.jump.down || inputBank.sprint.down
        || inputBank.skill1.down || inputBank.skill2.down || inputBank.skill3.down || inputBank.skill4.down
        || inputBank.interact.down || inputBank.activateEquipment.down);

    /// <summary>
    /// On cancel the layer is always faded out. On exit it is faded only if that layer is still
    /// showing Spawn, so an animation that has since replaced it is not cut off.
    /// </summary>
    private void ClearLayer(bool onlyWhileSpawnPlays)
    {
        if (layerCleared) return;
        layerCleared = true;
        var animator = GetModelAnimator();
        if (!animator) return;
        int layer = animator.GetLayerIndex(Layer);
        if (layer < 0) return;
        if (onlyWhileSpawnPlays && !animator.GetCurrentAnimatorStateInfo(layer).IsName("Spawn")) return;
        animator.CrossFadeInFixedTime("BufferEmpty", 0.2f, layer);
    }

    public override void FixedUpdate()
    {
        // The pending-state check keeps player input from overriding a transition that is already
        // queued.
        if (isAuthority && !cancelled && !outer.HasPendingState() && ActionRequested())
        {
            cancelled = true;
            ClearLayer(false);
            outer.SetNextStateToMain();
        }
        base.FixedUpdate();
        // base.FixedUpdate runs before this return, so the body keeps its normal per-tick handling
        // after a cancel; only the cues stop.
        if (cancelled) return;
        if (!cried && fixedAge >= 1.3f) { cried = true; Util.PlaySound("Play_Blastoise_Cry", gameObject); }
        if (!cannons && fixedAge >= 2f) { cannons = true; Util.PlaySound("Play_Blastoise_Spawn_Cannons", gameObject); }
        if (!flashLeft && fixedAge >= 2f) { flashLeft = true; Flash("muzzleL", 2f); }
        if (!flashRight && fixedAge >= 2.13f) { flashRight = true; Flash("muzzleR", 2.13f); }
        if (isAuthority && fixedAge > Duration && !outer.HasPendingState()) outer.SetNextStateToMain();
    }

    private void Flash(string muzzle, float time)
    {
        if (!BlastoiseFlash.Fresh(fixedAge, time)) return;
        BlastoiseFlash.Muzzle(GetModelChildLocator()?.FindChild(muzzle), GetModelTransform());
    }

    public override void OnExit()
    {
        // Passes true so a layer that has already moved past Spawn is left alone.
        ClearLayer(true);
        base.OnExit();
    }
}
