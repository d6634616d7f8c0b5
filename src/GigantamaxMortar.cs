/*
 * Adds an aimed mortar skill used in the Gigantamax active phase. GigantamaxMortarGeometry turns
 * the aim ray into a ground point within 100 units of the aim origin and rechecks the ground
 * beneath it; the skill def allows casting only while the GmaxWeapon machine is idle, manual
 * control is free and such a point exists. The authority's preview draws the area indicator there.
 * The GigantamaxMortar state takes the manual-control lock, plays the charge animation, sound and
 * effect at the cloud anchor for 0.5 seconds, then on the authority passes a freshly aimed target
 * to GigantamaxMortarFire; any other exit fades the charge sound and releases the lock.
 */
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ConVar;
using RoR2.Skills;
using System;
using UnityEngine;
using UnityEngine.Networking;
using HG;
using static EntityStates.Huntress.ArrowRain;

namespace BlastoiseSurvivor
{
	internal static class GigantamaxMortarGeometry
	{
		internal const float Range = 100f;
		internal const float Radius = 11f;
		internal const float Height = 5f;
		internal static bool Finite(Vector3 v) => GigantamaxAssets.Finite(v.x) && GigantamaxAssets.Finite(v.y) && GigantamaxAssets.Finite(v.z);
		internal static Vector3 AimOrigin(CharacterBody body) => body.aimOriginTransform ? body.aimOriginTransform.position : body.transform.position;
		internal static bool ValidateTarget(CharacterBody body, Vector3 selected, out Vector3 target)
		{
			target = Vector3.zero;
			if (!body || !Finite(selected) || !Util.IsPositionWithinMapBounds(selected) || Vector3.Distance(AimOrigin(body), selected) > Range) return false;
			RaycastHit hit;
			// The point must match a surface from GigantamaxAreaGeometry.Surface to within 0.25
			// units of height, and the target becomes that surface point rather than the raw
			// selection.
			if (!GigantamaxAreaGeometry.Surface(selected, 0.25f, 0.5f, out hit) || Mathf.Abs(hit.point.y - selected.y) > 0.25f) return false;
			target = hit.point; return true;
		}
		internal static bool TryAim(CharacterBody body, out Vector3 target)
		{
			target = Vector3.zero;
			return body && body.inputBank && WaterSpout.TryGroundTarget(new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection), out Vector3 selected) && ValidateTarget(body, selected, out target);
		}
		internal static Transform Anchor(CharacterBody body) => body && body.modelLocator && body.modelLocator.modelTransform ? GigantamaxAssets.Find(body.modelLocator.modelTransform, "GmaxCloudAnchor") : null;
		internal static bool Contact(CharacterBody body, Vector3 center, out Vector3 point)
		{
			return GigantamaxAreaGeometry.Contact(body, center, Radius, Height, out point, out _);
		}
		internal static bool ImpactSurface(Vector3 point, Vector3 normal, out Vector3 ground)
		{
			ground = Vector3.zero; RaycastHit hit;
			// A normal.y of at least 0.5 limits impacts to surfaces no steeper than 60 degrees,
			// and the found ground must lie within 0.2 units vertically.
			if (!Finite(point) || normal.y < 0.5f || !Util.IsPositionWithinMapBounds(point) || !GigantamaxAreaGeometry.Surface(point, 0.1f, 0.3f, out hit) || Mathf.Abs(hit.point.y - point.y) > 0.2f) return false;
			ground = hit.point; return true;
		}
	}

	public sealed class GigantamaxMortarSkillDef : SkillDef
	{
		public override bool CanExecute(GenericSkill slot)
		{
			CharacterBody body = slot ? slot.characterBody : null;
			EntityStateMachine weapon = body ? EntityStateMachine.FindByCustomName(body.gameObject, "GmaxWeapon") : null;
			GigantamaxManualControl control = body ? body.GetComponent<GigantamaxManualControl>() : null;
			// TryAim runs here too, so the skill can't start without a valid target.
			return GigantamaxManualControl.BodyAllows(body, false, false) && control && !control.Active && weapon && weapon.state is EntityStates.Idle && !weapon.HasPendingState() && GigantamaxMortarGeometry.TryAim(body, out _) && base.CanExecute(slot);
		}
	}

	public sealed class GigantamaxMortarPreview : MonoBehaviour
	{
		CharacterBody body; GameObject indicator;
		void Awake() => body = GetComponent<CharacterBody>();
		void Update()
		{
			GigantamaxSession session = GigantamaxSession.For(body, false);
			Vector3 target;
			// Shown only on the body with effective authority while alive; the local session's
			// phase is used when one exists, otherwise the networked phase.
			bool show = body && body.hasEffectiveAuthority && body.healthComponent && body.healthComponent.alive && (session ? session.Phase == GigantamaxPhase.Active : GigantamaxNetwork.Phase(body) == GigantamaxPhase.Active) && GigantamaxMortarGeometry.TryAim(body, out target);
			// The indicator is created once, on the first frame it is needed, and scaled to the 11
			// unit radius.
			if (show && !indicator && EntityStates.Huntress.ArrowRain.areaIndicatorPrefab) { indicator = Instantiate(EntityStates.Huntress.ArrowRain.areaIndicatorPrefab); indicator.name = "BlastoiseGmaxMortarPreview"; indicator.transform.localScale = Vector3.one * GigantamaxMortarGeometry.Radius; }
			if (!indicator) return; indicator.SetActive(show);
			if (show && GigantamaxMortarGeometry.TryAim(body, out target)) { indicator.transform.position = target; indicator.transform.up = Vector3.up; }
		}
		/// <summary>
		/// Destroying on disable keeps the indicator from outliving the body's preview.
		/// </summary>
		void OnDisable() { if (indicator) Destroy(indicator); indicator = null; }
	}

	public sealed class GigantamaxMortar : EntityStates.BaseSkillState
	{
		internal const float ChargeTime = 0.5f;
		GigantamaxManualControl control; GameObject charge; bool ownsLock, firing; GigantamaxAudio chargeAudio;
		public override void OnEnter()
		{
			base.OnEnter(); control = GetComponent<GigantamaxManualControl>();
			// Begin reports whether the lock was taken; without it the state does nothing and the
			// authority returns to the main state.
			ownsLock = control && control.Begin(this, Vector3.forward, false, false);
			if (!ownsLock) { if (isAuthority) outer.SetNextStateToMain(); return; }
			PlayCrossfade("Gesture, Additive", "GmaxCannonCharge", "GmaxCannon.playbackRate", GigantamaxMortar.ChargeTime, 0.1f);
			Transform anchor = GigantamaxMortarGeometry.Anchor(characterBody);
			if (anchor) chargeAudio = GigantamaxAudio.Play(GigantamaxAudio.MortarCharge, anchor.position, GigantamaxMortar.ChargeTime, anchor, 0f);
			if (anchor && GigantamaxAssets.MortarCharge) { charge = UnityEngine.Object.Instantiate(GigantamaxAssets.MortarCharge, anchor, false); charge.transform.localPosition = Vector3.zero; charge.transform.localRotation = Quaternion.identity; charge.SetActive(true); }
		}
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			// Ends early if the lock was never held or BodyAllows rejects the body; its first flag
			// is true only on a client without authority, and only the authority or server
			// switches state.
			if (!ownsLock || !GigantamaxManualControl.BodyAllows(characterBody, !NetworkServer.active && !characterBody.hasEffectiveAuthority, false)) { if (isAuthority || NetworkServer.active) outer.SetNextStateToMain(); return; }
			if (isAuthority && fixedAge >= GigantamaxMortar.ChargeTime)
			{
				Vector3 target;
				// The target is aimed again at fire time rather than reused from CanExecute.
				if (GigantamaxMortarGeometry.TryAim(characterBody, out target)) { firing = true; outer.SetNextState(new GigantamaxMortarFire { Target = target }); }
				else outer.SetNextStateToMain();
			}
		}
		public override void OnExit()
		{
			if (chargeAudio && !firing) chargeAudio.Fade(GigantamaxAudio.MortarStopCharge);
			if (charge) Destroy(charge);
			// The lock is released only by the state that took it, and the gesture layer is
			// cleared only when no fire follows.
			if (ownsLock) { control?.End(this); if (!firing) PlayCrossfade("Gesture, Additive", "BufferEmpty", 0.05f); }
			base.OnExit();
		}
		public override void ModifyNextState(EntityState nextState)
		{
			base.ModifyNextState(nextState); GigantamaxMortarFire fire = nextState as GigantamaxMortarFire;
			// FromCharge is true only while the lock is held and the body is still allowed; firing
			// follows it, so a refused hand-off still fades the charge sound and clears the
			// gesture in OnExit.
			if (fire != null) { fire.FromCharge = ownsLock && GigantamaxManualControl.BodyAllows(characterBody, !NetworkServer.active && !characterBody.hasEffectiveAuthority, false); firing = fire.FromCharge; }
		}
		/// <summary>
		/// Only death-priority interrupts can end the charge.
		/// </summary>
		public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
	}
}
