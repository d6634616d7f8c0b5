/*
 * Geometry checks for a ground-bound area of effect, measured out from a center point. Surface
 * picks one clear, walkable floor near a height. Trace walks the ground in steps of one unit
 * toward a point, with limits on step height and headroom. Contact finds the closest point of a
 * body's colliders that this walk can reach and that can be seen from the floor below it. One
 * cache of traces, keyed on horizontal position, is shared by every probe within one Contact call.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace BlastoiseSurvivor {
    internal static class GigantamaxAreaGeometry {
        /// <summary>
        /// A normal with y at least 0.5 means a slope of at most 60 degrees.
        /// </summary>
        internal const float MinNormal = 0.5f;
        internal const float Step = 1f;
        internal const float MaxStepHeight = 2f;
        internal const float Below = 0.5f;
        private static bool Finite(Vector3 p) => GigantamaxAssets.Finite(p.x) && GigantamaxAssets.Finite(p.y) && GigantamaxAssets.Finite(p.z);
        internal static bool Surface(Vector3 reference, float above, float below, out RaycastHit support) {
            support = new RaycastHit(); if (!Finite(reference)) return false;
            float best = float.PositiveInfinity, second = float.PositiveInfinity;
            // The ray runs from just above the band down through it, so every floor between
            // reference.y - below and reference.y + above is hit.
            foreach (RaycastHit hit in Physics.RaycastAll(reference + Vector3.up * (above + 0.01f), Vector3.down, above + below + 0.02f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                // A hit is dropped when it is too steep, lies outside the band, or has world
                // geometry 0.06 above it, meaning the floor is covered.
                if (hit.normal.y < MinNormal || hit.point.y > reference.y + above + 1e-3f || hit.point.y < reference.y - below - 1e-3f ||
                    Physics.CheckSphere(hit.point + Vector3.up * 0.06f, 0.02f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                float distance = Mathf.Abs(hit.point.y - reference.y);
                if (distance < best) {
                    // Floors less than 0.15 apart count as one surface, so only a distinct floor
                    // can become the runner-up.
                    if (best < float.PositiveInfinity && Mathf.Abs(hit.point.y - support.point.y) > 0.15f) second = best;
                    best = distance; support = hit;
                } else if (Mathf.Abs(hit.point.y - support.point.y) > 0.15f) second = Mathf.Min(second, distance);
            }
            // The nearest floor wins only if no other distinct floor is about as close.
            return best < float.PositiveInfinity && second - best > 0.15f;
        }
        internal static bool Trace(Vector3 center, Vector3 destination, float radius, float height, out Vector3 ground) {
            ground = Vector3.zero; Vector3 horizontal = destination - center; horizontal.y = 0f;
            // The destination must lie within radius horizontally, and the center must stand on a
            // floor from 0.25 above it to Below under it.
            if (!Finite(destination) || horizontal.magnitude > radius + 1e-3f || !Surface(center, 0.25f, Below, out RaycastHit first)) return false;
            // Example: a horizontal distance of 3.4 gives four samples about 0.85 apart. A
            // distance of zero still takes one sample.
            Vector3 previous = first.point; int steps = Mathf.Max(1, Mathf.CeilToInt(horizontal.magnitude / Step));
            // Headroom is checked at 2.1, or at height - 0.1 when that is lower.
            float clearanceHeight = Mathf.Min(MaxStepHeight + 0.1f, height - 0.1f);
            for (int i = 1; i <= steps; i++) {
                // Each sample starts from the previous floor height, so the path can climb or drop
                // up to MaxStepHeight per step.
                Vector3 sample = center + horizontal * ((float)i / steps); sample.y = previous.y;
                if (!Surface(sample, MaxStepHeight, MaxStepHeight, out RaycastHit hit) || Mathf.Abs(hit.point.y - previous.y) > MaxStepHeight + 1e-3f) return false;
                Vector3 clearanceFrom = previous + Vector3.up * clearanceHeight, clearanceTo = hit.point + Vector3.up * clearanceHeight;
                // Anything solid between two consecutive floor points at headroom height, such as
                // a wall or a low ceiling, stops the walk.
                if (Physics.Linecast(clearanceFrom, clearanceTo, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
                previous = hit.point;
            }
            ground = previous; return true;
        }
        internal static bool Contact(CharacterBody body, Vector3 center, float radius, float height, out Vector3 contact, out float distance) {
            contact = Vector3.zero; distance = float.PositiveInfinity;
            // Only hurtboxes tied to this body's health component count, and then only enabled
            // colliders on active objects. When none qualify, the body's own collider is tested
            // instead.
            if (!body || !body.healthComponent) return false;
            Dictionary<Vector2, Vector3?> supports = new Dictionary<Vector2, Vector3?>(); bool foundHurtBox = false;
            foreach (HurtBox hurtBox in body.GetComponentsInChildren<HurtBox>(true)) {
                if (!hurtBox || hurtBox.healthComponent != body.healthComponent) continue;
                Collider collider = hurtBox.GetComponent<Collider>();
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                foundHurtBox = true; Test(collider, center, radius, height, supports, ref contact, ref distance);
            }
            if (!foundHurtBox) { Collider collider = body.GetComponent<Collider>(); if (collider && collider.enabled && collider.gameObject.activeInHierarchy) Test(collider, center, radius, height, supports, ref contact, ref distance); }
            return distance < float.PositiveInfinity;
        }
        private static bool CachedTrace(Vector3 center, Vector3 point, float radius, float height, Dictionary<Vector2, Vector3?> cache, out Vector3 ground) {
            Vector2 key = new Vector2(point.x, point.z);
            // The key ignores height, and failed traces are stored as null so they are not walked
            // again.
            if (cache.TryGetValue(key, out Vector3? cached)) { ground = cached ?? Vector3.zero; return cached != null; }
            bool valid = Trace(center, point, radius, height, out ground); cache[key] = valid ? ground : (Vector3?)null;
            return valid;
        }
        private static void Test(Collider collider, Vector3 center, float radius, float height, Dictionary<Vector2, Vector3?> supports, ref Vector3 contact, ref float distance) {
            // focus is the point of the collider's bounds horizontally nearest the center. Bounds
            // farther than radius are skipped.
            Bounds bounds = collider.bounds; Vector3 focus = new Vector3(Mathf.Clamp(center.x, bounds.min.x, bounds.max.x), center.y, Mathf.Clamp(center.z, bounds.min.z, bounds.max.z));
            Vector3 horizontal = focus - center; horizontal.y = 0f; if (horizontal.sqrMagnitude > radius * radius) return;
            float ground = center.y; if (CachedTrace(center, focus, radius, height, supports, out Vector3 supported)) ground = supported.y;
            // The collider is probed at five heights, each clamped into its bounds: just above the
            // ground, mid height, full height, below the ground and the bounds center. When the
            // trace fails, the ground falls back to center.y.
            foreach (float level in new[] { Mathf.Clamp(ground + 0.1f, bounds.min.y, bounds.max.y), Mathf.Clamp(ground + height * 0.5f, bounds.min.y, bounds.max.y), Mathf.Clamp(ground + height, bounds.min.y, bounds.max.y), Mathf.Clamp(ground - Below, bounds.min.y, bounds.max.y), bounds.center.y }) {
                Vector3 origin = new Vector3(center.x, level, center.z);
                Accept(collider.ClosestPoint(origin), center, radius, height, supports, ref contact, ref distance);
                Vector3 outward = bounds.center - origin; outward.y = 0f;
                // A ray from the probe toward the bounds center also catches surface points that
                // ClosestPoint misses when the probe is inside the collider.
                if (outward.sqrMagnitude > 1e-5f && collider.Raycast(new Ray(origin, outward.normalized), out RaycastHit hit, outward.magnitude + bounds.extents.magnitude + 1f)) Accept(hit.point, center, radius, height, supports, ref contact, ref distance);
            }
        }
        private static void Accept(Vector3 point, Vector3 center, float radius, float height, Dictionary<Vector2, Vector3?> supports, ref Vector3 contact, ref float distance) {
            Vector3 horizontal = point - center; horizontal.y = 0f; float horizontalDistance = horizontal.magnitude;
            // A point is kept only if it beats the current best horizontal distance, can be
            // reached by Trace, and lies from Below under its floor up to height above it.
            if (horizontalDistance > radius + 1e-3f || horizontalDistance >= distance || !CachedTrace(center, point, radius, height, supports, out Vector3 ground) ||
                point.y < ground.y - Below - 1e-3f || point.y > ground.y + height + 1e-3f) return;
            // The sight line ends at least 0.08 above the floor, so a point at floor level is not
            // blocked by the floor itself.
            Vector3 visibleContact = new Vector3(point.x, Mathf.Max(point.y, ground.y + 0.08f), point.z);
            Vector3 from = ground + Vector3.up * 0.08f;
            if (Physics.Linecast(from, visibleContact, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return;
            contact = point; distance = horizontalDistance;
        }
    }
}
