/*
 * Keeps the barrels with indices 9 to 14 apart from each other. Each barrel is modelled as a
 * segment from 0.85 to 2.4 units along its forward axis from the pivot, and two barrels clash when
 * their segments come closer than 0.8.
 */
using RoR2;
using UnityEngine;

namespace BlastoiseSurvivor {
    internal static class GigantamaxBarrels {
        // Closest distance between two barrel segments.
        internal static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2) {
            // This is the usual closest-points test between two segments: s and t are the clamped
            // parameters on each segment.
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), c = Vector3.Dot(d1, r), b = Vector3.Dot(d1, d2);
            float denominator = a * e - b * b;
            // When the segments are nearly parallel, the denominator is close to zero and s starts
            // at 0.
            float s = denominator > 1e-6f ? Mathf.Clamp01((b * f - c * e) / denominator) : 0f;
            float t = (b * s + f) / e;
            if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
            else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
            return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
        }
        private static float Distance(Transform a, Quaternion candidate, Vector3 origin, Transform b) {
            // The candidate is a local rotation, so it is placed under the parent's world
            // rotation. The other barrel uses its current world pose.
            Vector3 da = a.parent.rotation * candidate * Vector3.forward;
            Vector3 dob = b.position, db = b.rotation * Vector3.forward;
            return SegmentDistance(origin + da * 0.85f, origin + da * 2.4f, dob + db * 0.85f, dob + db * 2.4f);
        }
        internal static bool Allowed(Transform[] pivots, int index, Quaternion current, Quaternion candidate) {
            // Pivots outside indices 9 to 14 are never limited.
            if (index < 9 || index > 14) return true;
            for (int other = 9; other < 15; other++) {
                if (other == index) continue;
                float next = Distance(pivots[index], candidate, pivots[index].position, pivots[other]);
                if (next >= 0.8f) continue;
                float now = Distance(pivots[index], current, pivots[index].position, pivots[other]);
                // A move into the 0.8 zone is refused, unless the barrels were already that close
                // and the move does not bring them nearer. This lets barrels that clash ease
                // apart.
                if (now >= 0.8f || next < now - 1e-5f) return false;
            }
            return true;
        }
        // Reports whether a barrel already sits inside the clearance threshold of another one.
        internal static bool Clash(Transform[] pivots, int index) {
            if (index < 9 || index > 14) return false;
            for (int other = 9; other < 15; other++) if (other != index && Distance(pivots[index], pivots[index].localRotation, pivots[index].position, pivots[other]) < 0.8f) return true;
            return false;
        }
        internal static bool AllowedPosition(Transform[] pivots, int index, Vector3 localPosition) {
            if (index < 9 || index > 14) return true;
            // Same rule as Allowed, but the barrel keeps its rotation and its pivot is moved to
            // the candidate local position.
            Transform pivot = pivots[index]; Vector3 candidate = pivot.parent.TransformPoint(localPosition);
            for (int other = 9; other < 15; other++) {
                if (other == index) continue;
                float next = Distance(pivot, pivot.localRotation, candidate, pivots[other]);
                if (next >= 0.8f) continue;
                float now = Distance(pivot, pivot.localRotation, pivot.position, pivots[other]);
                if (now >= 0.8f || next < now - 1e-5f) return false;
            }
            return true;
        }
    }
}
