/*
 * Works out where a destination body's upright capsule can stand when it replaces the current
 * body, then confirms the spawned body ended up there. TryResolve reads the destination capsule,
 * casts down from the current feet onto world ground that both motors treat as stable, lifts the
 * capsule so its inflated bottom sphere clears the slope, and tests that volume for overlaps while
 * ignoring the outgoing body. Apply and Verify rebuild the same root from the stored feet using
 * the spawned body's capsule, refuse a mismatch, then teleport and recheck. Every failure reports
 * a short reason string.
 */
using RoR2;
using UnityEngine;

namespace BlastoiseSurvivor
{
	internal static class GigantamaxEntryPlacement
	{
		/// <summary>
		/// Extra clearance added to the radius both in the overlap test and in the lift above the
		/// ground hit.
		/// </summary>
		const float Margin = 0.1f;
		internal struct Placement { internal Vector3 feet; internal Vector3 root; internal GameObject outgoing; }
		/// <summary>
		/// World-space capsule measurements: radius scaled by the larger horizontal scale, height
		/// at least two radii, offset from the object's root to the capsule center, and a mask of
		/// every layer the object's layer collides with.
		/// </summary>
		struct Shape { internal float radius, height; internal Vector3 offset; internal int mask; internal CapsuleCollider capsule; }
		static bool Finite(Vector3 value) => GigantamaxAssets.Finite(value.x) && GigantamaxAssets.Finite(value.y) && GigantamaxAssets.Finite(value.z);
		static bool ReadShape(GameObject destination, out Shape shape)
		{
			shape = default;
			CapsuleCollider collider = destination ? destination.GetComponent<CapsuleCollider>() : null;
			// Only a Y-axis capsule whose up axis is within about 2.6 degrees of world up is
			// accepted, because all later math lifts and tests it purely along Vector3.up.
			if (!collider || collider.direction != 1 || Mathf.Abs(Vector3.Dot(collider.transform.up, Vector3.up)) < 0.999f) return false;
			Vector3 scale = collider.transform.lossyScale;
			shape.radius = collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
			shape.height = Mathf.Max(collider.height * Mathf.Abs(scale.y), shape.radius * 2f);
			shape.offset = collider.transform.TransformPoint(collider.center) - destination.transform.position;
			shape.capsule = collider;
			for (int layer = 0; layer < 32; layer++) if (!Physics.GetIgnoreLayerCollision(destination.layer, layer)) shape.mask |= 1 << layer;
			return shape.radius > 0f && GigantamaxAssets.Finite(shape.radius) && GigantamaxAssets.Finite(shape.height) && Finite(shape.offset);
		}
		static bool Ignore(Collider collider, GameObject self, GameObject outgoing)
		{
			return !collider || !collider.enabled || collider.isTrigger || (self && collider.transform.IsChildOf(self.transform)) || (outgoing && collider.transform.IsChildOf(outgoing.transform));
		}
		static bool Free(Shape shape, Vector3 root, GameObject self, GameObject outgoing, out string reason)
		{
			// half reaches from the center to each end-sphere center; height 4 and radius 1 put
			// the two points 1 unit above and below center.
			Vector3 center = root + shape.offset, half = Vector3.up * (shape.height * 0.5f - shape.radius);
			foreach (Collider collider in Physics.OverlapCapsule(center + half, center - half, shape.radius + Margin, shape.mask, QueryTriggerInteraction.Ignore))
			{
				// A collider already excluded from this capsule through Physics.IgnoreCollision
				// doesn't block, matching how the capsule would really collide.
				if (Ignore(collider, self, outgoing) || Physics.GetIgnoreCollision(shape.capsule, collider)) continue;
				reason = "solid:" + collider.name + ":layer=" + collider.gameObject.layer; return false;
			}
			reason = "supported-volume"; return true;
		}
		internal static bool TryResolve(CharacterBody current, GameObject destination, out Placement placement, out string reason)
		{
			placement = default; reason = "missing-physical-capsule";
			if (!current || !ReadShape(destination, out Shape shape) || !GigantamaxReturnPlacement.PhysicalFeet(current, out Vector3 feet)) return false;
			if (!Util.IsPositionWithinMapBounds(feet)) { reason = "outside-map-no-rescue"; return false; }
			if (!current.characterMotor || !current.characterMotor.isGrounded) { reason = "not-grounded"; return false; }
			var source = current.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
			var target = destination.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
			if (!source || !target) { reason = "missing-native-motor"; return false; }
			// The stricter of the two motors' stable slope angles, capped at 60 degrees.
			float limit = Mathf.Min(60f, Mathf.Min(source.MaxStableSlopeAngle, target.MaxStableSlopeAngle));
			if (!GigantamaxAssets.Finite(limit) || limit < 0f) { reason = "invalid-native-slope"; return false; }
			int supportLayers = shape.mask & (int)target.StableGroundLayers;
			RaycastHit hit;
			Vector3 support, root;
			supportLayers = supportLayers & (int)LayerIndex.world.mask;

			// Starting 0.4 above the feet and reaching 1.8 down, the ray accepts ground up to 1.4
			// below the feet as current support.
			if (!Physics.Raycast(
                feet + Vector3.up * 0.4f,
                Vector3.down,
                out hit,
                1.8f,
                supportLayers,
                QueryTriggerInteraction.Ignore
            )) { reason = "no-current-support"; return false; }
			if (hit.normal.y <= 0f || Vector3.Angle(Vector3.up, hit.normal) > limit + 0.001f) { reason = "slope:" + Vector3.Angle(Vector3.up, hit.normal) + ":limit=" + limit; return false; }
			// Raising the bottom sphere center (radius + Margin) / normal.y above the hit keeps
			// the inflated sphere clear of that plane; e.g. radius 1 on flat ground lifts the
			// capsule bottom 0.11, on a 60 degree slope (normal.y 0.5) 1.21.
			support = hit.point + Vector3.up * ((shape.radius + Margin) / hit.normal.y - shape.radius + 0.01f); root = support + Vector3.up * (shape.height * 0.5f) - shape.offset;
			if (!Finite(root) || !Util.IsPositionWithinMapBounds(root)) { reason = "invalid-destination"; return false; }
			// No self is passed because the destination is not placed yet; only the outgoing body
			// is ignored.
			if (!Free(shape, root, null, current.gameObject, out reason)) return false;
			placement = new Placement { root = root, feet = support, outgoing = current.gameObject };
			return true;
		}
		internal static bool Apply(CharacterBody body, Placement placement, out string reason)
		{
			reason = "post-spawn-capsule-unavailable";
			if (!body || !ReadShape(body.gameObject, out Shape shape)) return false;
			Vector3 desired = placement.feet + Vector3.up * (shape.height * 0.5f) - shape.offset;
			// Over 0.01 units of difference means the spawned capsule differs from the one
			// measured earlier, so the placement is refused rather than adjusted.
			if ((desired - placement.root).sqrMagnitude > 0.0001f) { reason = "post-spawn-shape-changed"; return false; }
			if (!Free(shape, desired, body.gameObject, placement.outgoing, out reason)) return false;
			TeleportHelper.TeleportGameObject(body.gameObject, desired);
			return Verify(body, placement, out reason);
		}
		internal static bool Verify(CharacterBody body, Placement placement, out string reason)
		{
			reason = "post-spawn-capsule-unavailable";
			if (!body || !ReadShape(body.gameObject, out Shape shape)) return false;
			Vector3 desired = placement.feet + Vector3.up * (shape.height * 0.5f) - shape.offset;
			if ((desired - placement.root).sqrMagnitude > 0.0001f) { reason = "post-spawn-shape-changed"; return false; }
			// The body must still sit at the computed root before the overlap test is repeated
			// there.
			if ((body.transform.position - desired).sqrMagnitude > 0.0001f) { reason = "post-spawn-root-changed"; return false; }
			return Free(shape, body.transform.position, body.gameObject, placement.outgoing, out reason);
		}
	}
}
