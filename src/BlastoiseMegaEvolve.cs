/*
 * Runs a timed mega evolution as an entity state. On entry it cancels the primary skill, marks the
 * mega as used, stops horizontal motion, grants hidden invincibility and spawns a sphere effect,
 * which takes over the camera for the local player. FixedUpdate then hides the model at HideAt,
 * swaps in the mega model at SwapAt and shows it again, and on the authority returns to the main
 * state at EndAt. OnExit undoes whatever an early exit left pending.
 */
using BepInEx.Logging;
using EntityStates;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor
{
    public sealed class BlastoiseMegaEvolve : BaseState
    {
        /// <summary>
        /// Times are seconds of fixedAge in the order HideAt &lt; SwapAt &lt; EndAt; the
        /// invincibility buff lasts EndAt seconds, so it spans the whole state.
        /// </summary>
        internal const float HideAt = .9f, SwapAt = 2.75f, EndAt = 4.4f, SphereScale = 1.3f;
        private GameObject sphere;
        private CharacterModel characterModel;
        private CameraRigController cameraRig;
        private MegaEvolutionCamera sphereCamera;
        /// <summary>
        /// These flags make each timed step run once and tell OnExit which steps still need
        /// undoing.
        /// </summary>
        private bool hidden, swapped;

        public override void OnEnter()
        {
            base.OnEnter(); BlastoiseTransformationGate.CancelPrimary(characterBody);
            BlastoiseForm form = GetComponent<BlastoiseForm>(); if (form) form.MegaUsed = true;
            // On the server only, the charge is flagged as mega and its damage set to the required
            // amount.
            if (NetworkServer.active) { BlastoiseMegaCharge c = BlastoiseMegaCharge.For(characterBody, true); if (c) { c.Mega = true; c.Damage = BlastoiseMegaCharge.Required; } }
            if (isAuthority && characterMotor) characterMotor.velocity = new Vector3(0, characterMotor.velocity.y, 0);
            if (NetworkServer.active && characterBody) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, EndAt);
            Transform t = GetModelTransform(); characterModel = t ? t.GetComponent<CharacterModel>() : null;
            PlayAnimation("FullBody, Override", "MegaEvolveStart");
            SpawnSphere();
            BeginCamera();
        }
        private void SpawnSphere()
        {
            if (!BlastoiseContent.MegaSphere) return;
            Transform anchor = modelLocator && modelLocator.modelBaseTransform ? modelLocator.modelBaseTransform : transform;
            Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
            // Facing is flattened so the sphere stays upright; a near-vertical facing falls back
            // to transform.forward.
            forward.y = 0; if (forward.sqrMagnitude < .0001f) forward = transform.forward;
            sphere = UnityEngine.Object.Instantiate(BlastoiseContent.MegaSphere, anchor.position, Quaternion.LookRotation(forward.normalized));
            sphere.transform.localScale = Vector3.one * SphereScale; sphere.SetActive(true); Util.PlaySound("Play_MegaEvolution_Sphere", sphere);
        }
        private void BeginCamera()
        {
            // Only a player-controlled body with local authority gets the camera override; other
            // clients see the sphere without a camera change.
            if (!sphere || !characterBody || !characterBody.hasEffectiveAuthority || !characterBody.isPlayerControlled) return;
            CameraRigController cam = Util.LookUpBodyNetworkUser(characterBody)?.localUser?.cameraRigController; Transform anchor = sphere.transform.Find("MegaCamAnchor");
            if (!cam || !anchor) return;
            sphereCamera = sphere.AddComponent<MegaEvolutionCamera>(); sphereCamera.Init(anchor, sphere.transform.Find("Center")); cameraRig = cam; cam.SetOverrideCam(sphereCamera, .35f);
        }
        private void EndCamera()
        {
            if (cameraRig && sphereCamera && cameraRig.IsOverrideCam(sphereCamera)) cameraRig.SetOverrideCam(null, .5f);
            cameraRig = null;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // invisibilityCount is a counter, so this increment needs exactly one matching
            // decrement, either at the swap or in OnExit.
            if (!hidden && fixedAge >= HideAt) { hidden = true; if (characterModel) characterModel.invisibilityCount++; }
            // A failed swap is logged rather than rethrown, so the model is still shown again and
            // the state still ends on time.
            if (!swapped && fixedAge >= SwapAt) { swapped = true; try { BlastoiseMegaModel.Apply(characterBody, characterModel); } catch (Exception e) { Plugin.Log.LogError("MEGA_SWAP_FAILED " + e); } if (hidden && characterModel) characterModel.invisibilityCount--; PlayAnimation("FullBody, Override", "MegaEvolveEnd"); Util.PlaySound("Play_Blastoise_Mega_Roar", gameObject); }
            if (isAuthority && fixedAge >= EndAt) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            // 4.3 is just below EndAt, so a natural finish counts as complete: the mega camera is
            // applied, and the sphere and animation are left running. An earlier exit destroys the
            // sphere and crossfades to BufferEmpty.
            EndCamera(); if (fixedAge >= 4.3f) { BlastoiseForm form = GetComponent<BlastoiseForm>(); if (form) form.ApplyMegaCamera(); }
            // An exit between HideAt and SwapAt releases the invisibility increment here.
            if (hidden && !swapped && characterModel) characterModel.invisibilityCount--;
            if (fixedAge < 4.3f && sphere) { Util.PlaySound("Stop_MegaEvolution_Sphere", sphere); Destroy(sphere); }
            if (fixedAge < 4.3f) PlayCrossfade("FullBody, Override", "BufferEmpty", .1f);
            base.OnExit();
        }
        /// <summary>
        /// Only a Death-priority interrupt can cut the sequence short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
