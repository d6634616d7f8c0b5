/*
 * Prepares a giant-form model for drawing, finds a collision-free spot to return a body to, and
 * gates manual control of the giant form. GigantamaxRenderers splits each multi-submesh renderer
 * into one child renderer per submesh, each with a converted material, and throws on any
 * inconsistent mesh, bone or material data. GigantamaxReturnPlacement uses a body's upright
 * capsule collider. Observe records the last good ground point while the body is grounded.
 * TryResolve tries the current ground, then rings of nearby points, then that recorded point, then
 * the game's safe-teleport search, and Apply teleports the body and checks the spot again.
 * GigantamaxManualControl lets one entity state at a time freeze movement and set facing, and
 * BodyAllows re-checks it every physics tick; the slam skill also needs that control to be free
 * and an idle weapon machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace BlastoiseSurvivor {
	internal static class GigantamaxRenderers {
		/// <summary>
		/// Returns the renderers that should draw. Single-submesh renderers are kept and get their
		/// material converted in place. Multi-submesh originals are replaced by their children and
		/// disabled. Any renderer that is not a SkinnedMeshRenderer or a MeshRenderer throws
		/// InvalidDataException, as does any missing or mismatched data.
		/// </summary>
		internal static Renderer[] Prepare(GameObject model) {
			Renderer[] source = model.GetComponentsInChildren<Renderer>(true);
			List<Renderer> final = new List<Renderer>();
			int split = 0, skinned = 0;
			long declaredIndices = 0, finalIndices = 0, triangles = 0;
			foreach (Renderer renderer in source) {
				Mesh mesh;
				SkinnedMeshRenderer skin = renderer as SkinnedMeshRenderer;
				if (skin != null) {
					mesh = skin.sharedMesh;
					// A skinned mesh needs one non-null bone per bindpose; otherwise the skinning
					// would read the wrong matrices.
					if (!mesh || !skin.rootBone || skin.bones.Length != mesh.bindposes.Length || skin.bones.Any(b => !b))
						throw Invalid(renderer, "missing mesh/root bone or inconsistent bone bindings");
					skinned++;
				} else if (renderer is MeshRenderer) {
					MeshFilter filter = renderer.GetComponent<MeshFilter>();
					mesh = filter ? filter.sharedMesh : null;
				} else throw Invalid(renderer, "unsupported model renderer " + renderer.GetType().Name);
				if (!mesh || mesh.subMeshCount == 0) throw Invalid(renderer, "missing mesh/submeshes");
				Material[] materials = renderer.sharedMaterials;
				// There must be exactly one non-null material per submesh; for example, three
				// submeshes need three materials.
				if (materials.Length != mesh.subMeshCount || materials.Any(m => !m)) throw Invalid(renderer, "material count does not match submesh count or contains a null material");
				for (int i = 0; i < mesh.subMeshCount; i++) {
					// Sums the index counts of all submeshes so that the total can be compared
					// with the output at the final check.
					declaredIndices += mesh.GetIndexCount(i);
					// Only triangle topology counts toward the logged triangle total; for example,
					// 300 indices give 100 triangles.
					if (mesh.GetTopology(i) == MeshTopology.Triangles) triangles += mesh.GetIndexCount(i) / 3;
				}
				if (mesh.subMeshCount == 1) {
					renderer.sharedMaterial = GigantamaxAssets.Convert(materials[0]);
					final.Add(renderer);
					finalIndices += mesh.GetIndexCount(0);
					continue;
				}
				split++;
				for (int index = 0; index < mesh.subMeshCount; index++) {
					SubMeshDescriptor old = mesh.GetSubMesh(index);
					// The clone copies the whole vertex and index data, then keeps only this one
					// submesh descriptor, so it draws one index range from the same vertices. The
					// flags stop Unity from rewriting the indices or recomputing the bounds.
					Mesh clone = UnityEngine.Object.Instantiate(mesh); clone.name = mesh.name + "RuntimeSubmesh" + index;
					clone.SetSubMeshes(new[] { old }, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
					SubMeshDescriptor descriptor = clone.GetSubMesh(0);
					// Rejects the clone if anything besides the submesh list changed, including
					// the vertex layout, the bounds, the blend shape count and the bindposes,
					// because the child must deform and cull the same way as the source.
					if (clone.subMeshCount != 1 || clone.vertexCount != mesh.vertexCount || clone.blendShapeCount != mesh.blendShapeCount || descriptor.indexStart != old.indexStart || descriptor.indexCount != old.indexCount || descriptor.baseVertex != old.baseVertex || descriptor.topology != old.topology || descriptor.firstVertex != old.firstVertex || descriptor.vertexCount != old.vertexCount || descriptor.bounds != old.bounds || clone.bounds != mesh.bounds || !clone.GetVertexAttributes().SequenceEqual(mesh.GetVertexAttributes()) || !clone.bindposes.SequenceEqual(mesh.bindposes))
						throw Invalid(renderer, "submesh " + index + " changed geometry/bindings while cloning");
					// The child keeps the source's layer and sits at the source's local origin
					// (worldPositionStays is false), so the unchanged vertices line up.
					GameObject child = new GameObject(renderer.name + "RuntimeSubmesh" + index); child.layer = renderer.gameObject.layer;
					child.transform.SetParent(renderer.transform, false);
					Renderer childRenderer;
					if (skin != null) {
						SkinnedMeshRenderer skinnedChild = child.AddComponent<SkinnedMeshRenderer>(); skinnedChild.sharedMesh = clone; skinnedChild.bones = skin.bones; skinnedChild.rootBone = skin.rootBone; skinnedChild.localBounds = skin.localBounds; skinnedChild.quality = skin.quality; skinnedChild.updateWhenOffscreen = skin.updateWhenOffscreen; skinnedChild.skinnedMotionVectors = skin.skinnedMotionVectors;
						// Copies the current blend shape weights; the clone has the same blend
						// shape count, which the earlier check confirms.
						for (int shape = 0; shape < mesh.blendShapeCount; shape++) skinnedChild.SetBlendShapeWeight(shape, skin.GetBlendShapeWeight(shape));
						if (skinnedChild.rootBone != skin.rootBone || !skinnedChild.bones.SequenceEqual(skin.bones)) throw Invalid(renderer, "submesh " + index + " changed bone references");
						childRenderer = skinnedChild;
					} else { child.AddComponent<MeshFilter>().sharedMesh = clone; MeshRenderer meshChild = child.AddComponent<MeshRenderer>(); meshChild.additionalVertexStreams = ((MeshRenderer)renderer).additionalVertexStreams; childRenderer = meshChild; }
					// CopySettings runs before the source is disabled, so each child takes the
					// source's original enabled state.
					CopySettings(renderer, childRenderer); childRenderer.sharedMaterial = GigantamaxAssets.Convert(materials[index]); final.Add(childRenderer);
					finalIndices += clone.GetIndexCount(0);
				}
				// Hides the multi-submesh source so that only its per-submesh children draw.
				renderer.enabled = false;
			}
			// Each clone keeps its submesh's index count unchanged, so the totals must match; a
			// mismatch means geometry was dropped.
			if (declaredIndices != finalIndices) throw new InvalidDataException("Gmax model lost indices while preparing renderers.");
			Plugin.Log.LogInfo("GMAX_RENDERERS_READY source=" + source.Length + " split=" + split + " final=" + final.Count + " skinnedSources=" + skinned + " indices=" + declaredIndices + "/" + finalIndices + " triangles=" + triangles);
			return final.ToArray();
		}

		private static InvalidDataException Invalid(Renderer renderer, string message) { return new InvalidDataException("Gmax renderer " + renderer.name + ": " + message); }
		/// <summary>
		/// Copies render, probe, lightmap and sorting settings. A property block is copied only if
		/// the source has one.
		/// </summary>
		private static void CopySettings(Renderer source, Renderer target) {
			target.enabled = source.enabled; target.forceRenderingOff = source.forceRenderingOff; target.shadowCastingMode = source.shadowCastingMode; target.receiveShadows = source.receiveShadows;
			target.lightProbeUsage = source.lightProbeUsage; target.reflectionProbeUsage = source.reflectionProbeUsage; target.probeAnchor = source.probeAnchor; target.lightProbeProxyVolumeOverride = source.lightProbeProxyVolumeOverride;
			target.motionVectorGenerationMode = source.motionVectorGenerationMode; target.allowOcclusionWhenDynamic = source.allowOcclusionWhenDynamic; target.renderingLayerMask = source.renderingLayerMask; target.rendererPriority = source.rendererPriority;
			target.sortingLayerID = source.sortingLayerID; target.sortingOrder = source.sortingOrder; target.lightmapIndex = source.lightmapIndex; target.lightmapScaleOffset = source.lightmapScaleOffset; target.realtimeLightmapIndex = source.realtimeLightmapIndex; target.realtimeLightmapScaleOffset = source.realtimeLightmapScaleOffset;
			if (source.HasPropertyBlock()) { var block = new MaterialPropertyBlock(); source.GetPropertyBlock(block); target.SetPropertyBlock(block); }
		}
	}

	internal static class GigantamaxReturnPlacement {
		/// <summary>
		/// Extra clearance added to the capsule radius in overlap and sweep tests, and used when
		/// lifting feet above the ground.
		/// </summary>
		internal const float Margin = 0.1f;
		/// <summary>
		/// feet holds the raw ground hit point. scene stores the scene handle so that a point
		/// recorded in another scene is ignored.
		/// </summary>
		internal struct Anchor { internal bool valid; internal Vector3 feet; internal int scene; }
		/// <summary>
		/// outgoing is the body being replaced; its colliders are ignored in the clearance tests.
		/// </summary>
		internal struct Placement { internal Vector3 feet, root; internal bool air; internal GameObject outgoing; }
		/// <summary>
		/// A world-space capsule. offset runs from the body root to the capsule center, and mask
		/// holds the layers that collide with the body's layer.
		/// </summary>
		private struct Capsule { internal float radius, height; internal Vector3 offset; internal int mask; internal CapsuleCollider source; }
		private struct ResolveContext { public Capsule shape; public CharacterBody current; public Vector3 fromFeet; }

		private static bool Finite(Vector3 v) { return GigantamaxAssets.Finite(v.x) && GigantamaxAssets.Finite(v.y) && GigantamaxAssets.Finite(v.z); }
		/// <summary>
		/// Accepts only a Y-axis capsule whose up direction is within roughly 2.6 degrees of world
		/// up. The radius is scaled by the larger of the X and Z scales, and the height is never
		/// less than the diameter. For example, radius 1 and height 4 at scale (2,3,2) give radius
		/// 2 and height 12.
		/// </summary>
		private static bool Shape(GameObject body, out Capsule shape) {
			shape = default(Capsule); CapsuleCollider c = body ? body.GetComponent<CapsuleCollider>() : null;
			if (!c || c.direction != 1 || Mathf.Abs(Vector3.Dot(c.transform.up, Vector3.up)) < .999f) return false;
			Vector3 s = c.transform.lossyScale;
			shape.radius = c.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
			shape.height = Mathf.Max(c.height * Mathf.Abs(s.y), shape.radius * 2f);
			shape.offset = c.transform.TransformPoint(c.center) - body.transform.position;
			shape.source = c; shape.mask = 0;
			// Builds the mask from every layer whose collision with the body's layer is enabled in
			// the physics settings.
			for (int i = 0; i < 32; i++) if (!Physics.GetIgnoreLayerCollision(body.layer, i)) shape.mask |= 1 << i;
			return shape.radius > 0f && Finite(shape.offset) && GigantamaxAssets.Finite(shape.radius) && GigantamaxAssets.Finite(shape.height);
		}
		/// <summary>
		/// Finds the bottom of the capsule. Without a usable capsule, it uses the bottom center of
		/// the bounds of any non-trigger collider.
		/// </summary>
		internal static bool PhysicalFeet(CharacterBody body, out Vector3 feet) {
			feet = Vector3.zero; if (!body) return false;
			Capsule shape;
			if (Shape(body.gameObject, out shape)) feet = body.transform.position + shape.offset - Vector3.up * (shape.height * .5f);
			else { Collider c = body.GetComponent<Collider>(); if (!c || c.isTrigger) return false; feet = c.bounds.center; feet.y = c.bounds.min.y; }
			return Finite(feet);
		}
		/// <summary>
		/// The ray starts above the point and measures its distance from there; for example, above
		/// .3 and distance .8 finds ground from .3 above to .5 below. Normals with y below about
		/// .707 (slopes steeper than 45 degrees) do not count as ground.
		/// </summary>
		internal static bool Ground(Vector3 point, float above, float distance, out RaycastHit hit) {
			return Physics.Raycast(point + Vector3.up * above, Vector3.down, out hit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.normal.y >= .7071067f;
		}
		/// <summary>
		/// The inverse of the feet calculation: it moves up half the height, then subtracts the
		/// root-to-center offset.
		/// </summary>
		private static Vector3 Root(Capsule shape, Vector3 feet) { return feet + Vector3.up * (shape.height * .5f) - shape.offset; }
		private static Vector3 SupportedFeet(Capsule shape, RaycastHit ground) {
			// Lifts the feet so that the inflated bottom sphere clears a slope. On flat ground
			// this is Margin plus .01, or .11. On a 45 degree slope with radius 1, it is 1.1/.7071
			// - 1 + .01, about .57.
			return ground.point + Vector3.up * ((shape.radius + Margin) / ground.normal.y - shape.radius + .01f);
		}
		/// <summary>
		/// Skips missing, disabled and trigger colliders, and any collider inside either given
		/// hierarchy.
		/// </summary>
		private static bool Ignore(Collider c, GameObject a, GameObject b = null) {
			return !c || !c.enabled || c.isTrigger || (a && c.transform.IsChildOf(a.transform)) || (b && c.transform.IsChildOf(b.transform));
		}
		/// <summary>
		/// Gives the centers of the two end spheres, each half the height minus the radius from the
		/// capsule center.
		/// </summary>
		private static void Ends(Capsule shape, Vector3 root, out Vector3 a, out Vector3 b) {
			Vector3 center = root + shape.offset, end = Vector3.up * (shape.height * .5f - shape.radius);
			a = center + end; b = center - end;
		}
		/// <summary>
		/// A spot counts as free when no overlapping collider is left after the ignore rules and
		/// after pairs marked to ignore the source collider.
		/// </summary>
		private static bool Free(Capsule shape, Vector3 root, GameObject outgoing, GameObject self = null) {
			Vector3 a, b; Ends(shape, root, out a, out b);
			Collider[] overlaps = Physics.OverlapCapsule(a, b, shape.radius + Margin, shape.mask, QueryTriggerInteraction.Ignore);
			foreach (Collider c in overlaps) if (!Ignore(c, outgoing, self) && !Physics.GetIgnoreCollision(shape.source, c)) return false;
			return true;
		}
		/// <summary>
		/// Sweeps the inflated capsule from the start root to the target root. Moves under 1 mm
		/// pass without any test, and a blocked start fails the path.
		/// </summary>
		private static bool Path(Capsule shape, Vector3 fromFeet, Vector3 toFeet, GameObject outgoing) {
			Vector3 start = Root(shape, fromFeet), delta = Root(shape, toFeet) - start;
			if (delta.magnitude < .001f) return true;
			if (!Free(shape, start, outgoing)) return false;
			Vector3 a, b; Ends(shape, start, out a, out b);
			RaycastHit[] hits = Physics.CapsuleCastAll(a, b, shape.radius + Margin, delta.normalized, delta.magnitude, shape.mask, QueryTriggerInteraction.Ignore);
			foreach (RaycastHit hit in hits) if (!Ignore(hit.collider, outgoing) && !Physics.GetIgnoreCollision(shape.source, hit.collider)) return false;
			return true;
		}
		/// <summary>
		/// Records an anchor only while the body is grounded on walkable ground within .5 below its
		/// feet and the destination capsule would fit there. Otherwise the previous anchor stays as
		/// it was.
		/// </summary>
		internal static void Observe(CharacterBody current, GameObject destination, ref Anchor last) {
			Vector3 currentFeet;
			RaycastHit support;
			Capsule shape;
			if (!current || !current.characterMotor || !current.characterMotor.isGrounded || !PhysicalFeet(current, out currentFeet) || !Ground(currentFeet, .3f, .8f, out support) || !Shape(destination, out shape)) return;
			Vector3 supported = SupportedFeet(shape, support);
			if (!Free(shape, Root(shape, supported), current.gameObject)) return;
			last = new Anchor { valid = true, feet = support.point, scene = current.gameObject.scene.handle };
		}
		/// <summary>
		/// Tries candidates in a fixed order and stops at the first success. reason names the
		/// branch that succeeded or the last failure.
		/// </summary>
		internal static bool TryResolve(CharacterBody current, GameObject destination, Anchor last, out Placement placement, out string reason, bool groundedSpawn = false) {
			placement = default(Placement); reason = "missing-physical-capsule"; ResolveContext ctx = default(ResolveContext); ctx.current = current;
			Vector3 currentFeet;
			if (!ctx.current || !Shape(destination, out ctx.shape) || !PhysicalFeet(ctx.current, out currentFeet)) return false;
			if (!Util.IsPositionWithinMapBounds(currentFeet)) { reason = "outside-map-no-rescue"; return false; }
			// groundedSpawn also counts as grounded when walkable ground lies just below the feet,
			// even if the motor reports airborne.
			bool grounded = ctx.current.characterMotor && (ctx.current.characterMotor.isGrounded || (groundedSpawn && Ground(currentFeet, .3f, .8f, out _)));
			RaycastHit support;
			// fromFeet is the start point for the path sweeps. If the body is grounded but no
			// ground is found, a .11 lift is used, which matches the flat-ground lift of
			// SupportedFeet.
			ctx.fromFeet = grounded && Ground(currentFeet, .4f, 1.4f, out support) ? SupportedFeet(ctx.shape, support) : currentFeet + Vector3.up * (grounded ? .11f : 0f);
			if (!grounded) {
				reason = "air-equivalent";
				// An airborne body tries its own feet first, then 8 points 45 degrees apart on
				// rings of 1, 2, 4 and 6, for 33 candidates in all, with no ground snapping.
				if (TryCandidate(currentFeet, true, out placement, false, ref ctx)) return true;
				foreach (float distance in new[] { 1f, 2f, 4f, 6f }) for (int i = 0; i < 8; i++) { float angle = i * Mathf.PI / 4f; if (TryCandidate(currentFeet + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance, true, out placement, false, ref ctx)) return true; }
				reason = "air-no-free-volume-no-ground-rescue"; return false;
			}
			RaycastHit here;
			if (Ground(currentFeet, .4f, 1.4f, out here) && TryCandidate(SupportedFeet(ctx.shape, here), false, out placement, false, ref ctx)) { reason = "current-support"; return true; }
			foreach (float distance in new[] { 1f, 2f, 4f, 6f }) for (int i = 0; i < 8; i++) {
				float angle = i * Mathf.PI / 4f; RaycastHit hit;
				// Each ring point is probed from 12 above down to 12 below, and hits more than 12
				// vertically from the current feet are rejected.
				if (Ground(currentFeet + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance, 12f, 24f, out hit) && Mathf.Abs(hit.point.y - currentFeet.y) <= 12f && TryCandidate(SupportedFeet(ctx.shape, hit), false, out placement, false, ref ctx)) { reason = "local-support"; return true; }
			}
			// Uses the recorded anchor only in the same scene. nativeTeleport skips the path sweep
			// unless the anchor lies within .5 horizontally.
			if (last.valid && last.scene == ctx.current.gameObject.scene.handle && Ground(last.feet, .3f, .8f, out RaycastHit previous) && TryCandidate(SupportedFeet(ctx.shape, previous), false, out placement, true, ref ctx)) { reason = "last-verified-support"; return true; }
			CharacterBody prefabBody = destination.GetComponent<CharacterBody>();
			if (Run.instance && prefabBody) {
				try {
					RaycastHit native;
					// Asks the game for a safe position for the prefab's hull near the feet, then
					// needs walkable ground within 1 below it. An exception is logged, and the
					// search then ends in failure.
					if (Ground(Run.instance.FindSafeTeleportPositionSimplified(prefabBody.hullClassification, currentFeet, float.NegativeInfinity, float.NegativeInfinity), 1f, 2f, out native) && TryCandidate(SupportedFeet(ctx.shape, native), false, out placement, true, ref ctx)) { reason = "native-safe-support"; return true; }
				} catch (Exception exception) { Plugin.Log.LogWarning("GMAX_RETURN_NATIVE_SEARCH " + exception.Message); }
			}
			reason = "no-safe-return-volume"; return false;
		}
		/// <summary>
		/// Checks the spot before the teleport, ignoring both the outgoing body and this body. It
		/// clears velocity, then checks again at the actual position after the teleport.
		/// </summary>
		internal static bool Apply(CharacterBody body, Placement placement, out string reason) {
			reason = "post-spawn-capsule-unavailable";
			Capsule shape;
			if (!body || !Shape(body.gameObject, out shape)) return false;
			Vector3 root = Root(shape, placement.feet);
			if (!Free(shape, root, placement.outgoing, body.gameObject)) { reason = "post-spawn-volume-blocked"; return false; }
			TeleportHelper.TeleportGameObject(body.gameObject, root);
			if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
			if (!Free(shape, body.transform.position, placement.outgoing, body.gameObject)) { reason = "post-teleport-volume-blocked"; return false; }
			reason = placement.air ? "air-equivalent-verified" : "ground-capsule-verified";
			return true;
		}
		/// <summary>
		/// A candidate must be finite, inside the map bounds and free. Unless it comes from a
		/// teleport search, the body must also be able to sweep to it from fromFeet.
		/// </summary>
		private static bool TryCandidate(Vector3 desired, bool air, out Placement found, bool nativeTeleport, ref ResolveContext context) {
			found = default(Placement);
			if (!Finite(desired) || !Util.IsPositionWithinMapBounds(desired)) return false;
			Vector3 root = Root(context.shape, desired);
			if (!Free(context.shape, root, context.current.gameObject)) return false;
			if (!nativeTeleport && !Path(context.shape, context.fromFeet, desired, context.current.gameObject)) return false;
			Vector3 endpointDelta = desired - context.fromFeet; endpointDelta.y = 0f;
			if (nativeTeleport && endpointDelta.magnitude < .5f && !Path(context.shape, context.fromFeet, desired, context.current.gameObject)) return false;
			found = new Placement { feet = desired, root = root, air = air, outgoing = context.current.gameObject };
			return true;
		}
	}

	/// <summary>
	/// The higher execution order makes these updates run after scripts with the default order, so
	/// Hold's overrides are applied last.
	/// </summary>
	[DefaultExecutionOrder(10500)]
	public sealed class GigantamaxManualControl : MonoBehaviour {
		/// <summary>
		/// The entity state that holds control; null means no state holds it.
		/// </summary>
		private EntityStates.EntityState owner;
		private CharacterBody body;
		private Vector3 heading;
		private bool holdMovement;

		internal bool Active { get { return owner != null; } }
		internal bool BlocksMovement { get { return Active && holdMovement; } }
		internal bool Cannonade { get { return owner is GigantamaxCannonade; } }
		/// <summary>
		/// Only the owning state can change the heading.
		/// </summary>
		internal void Heading(EntityStates.EntityState state, Vector3 direction) { if (owner == state) heading = direction; }

		/// <summary>
		/// Needs a GigantamaxMotor and a living, unfrozen body. With a session, it also needs
		/// ownership, the Active phase, no depletion, and less than 25 on GigantamaxSession.Now
		/// since ActiveStarted, unless the call is a timed cannonade or a cannonade holds control.
		/// Without a session, replicas without authority are refused only while Returning or
		/// ReturnBlocked; any other caller needs the Active phase and no expiry, with the same
		/// cannonade exceptions. In every case, the Body machine must be in GigantamaxMain with no
		/// pending state.
		/// </summary>
		internal static bool BodyAllows(CharacterBody body, bool receivedReplicaState = false, bool timedCannonade = false) {
			if (!body || !body.GetComponent<GigantamaxMotor>() || !body.healthComponent || !body.healthComponent.alive || body.healthComponent.isInFrozenState) return false;
			GigantamaxSession session = GigantamaxSession.For(body, false);
			if (session) { if (!session.Owns(body) || session.Phase != GigantamaxPhase.Active || session.Depleted || (GigantamaxSession.Now - session.ActiveStarted >= 25d && !timedCannonade && body.GetComponent<GigantamaxManualControl>()?.Cannonade != true)) return false; }
			else { GigantamaxPhase phase = GigantamaxNetwork.Phase(body); if (receivedReplicaState && !body.hasEffectiveAuthority) { if (phase == GigantamaxPhase.Returning || phase == GigantamaxPhase.ReturnBlocked) return false; } else if (phase != GigantamaxPhase.Active || (GigantamaxNetwork.Expired(body) && !timedCannonade && body.GetComponent<GigantamaxManualControl>()?.Cannonade != true)) return false; }
			EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
			return machine && machine.state is GigantamaxMain && !machine.HasPendingState();
		}

		private void Awake() { body = GetComponent<CharacterBody>(); }
		internal bool Begin(EntityStates.EntityState state, Vector3 direction, bool blockMovement = true, bool timedCannonade = false) {
			// Only one state can own control at a time. A client without authority is checked
			// against the replicated phase.
			if (owner != null || !BodyAllows(body, !NetworkServer.active && !body.hasEffectiveAuthority, timedCannonade)) return false;
			owner = state; heading = direction; holdMovement = blockMovement;
			// Clears horizontal velocity but keeps vertical velocity, so a body in the air still
			// falls.
			if (holdMovement && body.characterMotor) { Vector3 velocity = body.characterMotor.velocity; velocity.x = velocity.z = 0f; body.characterMotor.velocity = velocity; }
			Hold(); return true;
		}
		internal void End(EntityStates.EntityState state) { if (owner == state) owner = null; }
		/// <summary>
		/// Releases control and sends the GmaxWeapon machine back to its main state unless it is
		/// already Idle.
		/// </summary>
		internal void Cancel() { owner = null; EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, "GmaxWeapon"); if (machine && !(machine.state is Idle)) machine.SetNextStateToMain(); }

		/// <summary>
		/// Applied every physics tick and every late frame, so movement input and sprint are
		/// overwritten and the body faces the heading.
		/// </summary>
		private void Hold() {
			if (!holdMovement) return;
			if (body.characterMotor) body.characterMotor.moveDirection = Vector3.zero;
			if (body.characterDirection) { body.characterDirection.moveVector = heading; body.characterDirection.yaw = Quaternion.LookRotation(heading).eulerAngles.y; }
			body.isSprinting = false;
		}
		/// <summary>
		/// Re-checks permission each physics tick and cancels the owner when the body no longer
		/// qualifies.
		/// </summary>
		private void FixedUpdate() { if (Active) { if (!BodyAllows(body, !NetworkServer.active && !body.hasEffectiveAuthority)) Cancel(); else Hold(); } }
		private void LateUpdate() { if (Active) Hold(); }
		/// <summary>
		/// Releases ownership so that a re-enabled component starts free.
		/// </summary>
		private void OnDisable() { owner = null; }
	}

	public sealed class GigantamaxSlamSkillDef : SkillDef {
		/// <summary>
		/// The slam needs a grounded body that qualifies, a free manual control, and an idle
		/// GmaxWeapon machine with no pending state, in addition to the base cooldown and stock
		/// rules.
		/// </summary>
		public override bool CanExecute(GenericSkill skillSlot) {
			CharacterBody body = skillSlot ? skillSlot.characterBody : null;
			EntityStateMachine weapon = body ? EntityStateMachine.FindByCustomName(body.gameObject, "GmaxWeapon") : null;
			GigantamaxManualControl control = body ? body.GetComponent<GigantamaxManualControl>() : null;
			return body && body.characterMotor && body.characterMotor.isGrounded && GigantamaxManualControl.BodyAllows(body) && control && !control.Active && weapon && weapon.state is Idle && !weapon.HasPendingState() && base.CanExecute(skillSlot);
		}
	}
}
