/*
 * Times a 35-shot cannonade, with its charge and core events, against the elapsed age of one
 * attack, and supplies the aiming math it needs. The schedule fires each due event once, in time
 * order, through callbacks. The geometry helpers turn the body's aim into a target point, a firing
 * direction and scattered impact points.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace BlastoiseSurvivor
{
    internal sealed class GigantamaxCannonadeSchedule
    {
        internal int Next;
        internal bool Charged, Core;
        internal void Advance(float age, System.Action<int> shot,
            System.Action charge, System.Action core)
        {
            while (true) {
                // Shot n is due at 0.45 + 0.04n seconds, so shot 0 comes at 0.45 and shot 34 at
                // 1.81; after 35 shots this slot never comes due again.
                float shotAge = Next < 35 ? .45f + Next * .04f : float.PositiveInfinity;
                float chargeAge = Charged ? float.PositiveInfinity : 1.45f;
                float coreAge = Core ? float.PositiveInfinity : 1.95f;
                float due = Mathf.Min(shotAge, Mathf.Min(chargeAge, coreAge));
                // A late call catches up: an age of 2 fires every remaining event, earliest first,
                // in one call.
                if (age + 1e-05f < due
                    || float.IsPositiveInfinity(due)) return;
                // When due times are equal, the charge goes before the core, and both go before a
                // shot.
                if (due == chargeAge) { Charged = true; charge(); }
                else if (due == coreAge) { Core = true; core(); }
                else { int index = Next++; shot(index); }
            }
        }
    }

    internal static class GigantamaxCannonadeGeometry
    {
        internal const float Range = 120f;
        /// <summary>
        /// Maps elevation linearly onto 0..1: 15.4 gives 0, 35.4 gives 0.5, and 55.4 or more gives
        /// 1.
        /// </summary>
        internal static float Aim(float elevation) => Mathf.Clamp01((
            elevation - 15.4f) / 40f);
        /// <summary>
        /// Uses the direction to the target first, then the actual direction, then world forward,
        /// skipping any that is non-finite or near zero.
        /// </summary>
        internal static Vector3 Central(Vector3 actual, Vector3 toTarget)
        {
            if (GigantamaxMortarGeometry.Finite(toTarget)
                && GigantamaxAssets.Finite(toTarget.sqrMagnitude)
                && toTarget.sqrMagnitude > 1e-06f)
                return toTarget.normalized;
            if (!GigantamaxMortarGeometry.Finite(actual)
                || !GigantamaxAssets.Finite(actual.sqrMagnitude)
                || !(actual.sqrMagnitude > 1e-06f))
                return Vector3.forward;
            return actual.normalized;
        }
        internal static Vector3 Disk(Vector3 origin, Vector3 point, float unit, float angle)
        {
            var toward = point - origin;
            var rotation = Quaternion.LookRotation(toward.sqrMagnitude
                > 1e-06f ? toward : Vector3.forward);
            // The square root spreads a uniform unit evenly over the disk's area; for example,
            // unit 0.25 gives radius 0.75.
            float radius = 1.5f * Mathf.Sqrt(Mathf.Clamp01(unit));
            var local = new Vector3(Mathf.Cos(angle) * radius,
                Mathf.Sin(angle) * radius, 0f);
            return point + rotation * local;
        }
        internal static Vector3 Target(CharacterBody body)
        {
            var input = body.inputBank;
            var aim = input ? input.aimDirection : body.transform.forward;
            if (!GigantamaxMortarGeometry.Finite(aim) || aim.sqrMagnitude < 1e-06f)
                aim = body.transform.forward;
            aim.Normalize();
            var origin = input && GigantamaxMortarGeometry.Finite(input.aimOrigin)
                ? input.aimOrigin : body.corePosition;
            var ray = new Ray(origin, aim);
            // A ray that hits nothing within Range ends at the point 120 units along the aim.
            if (!Util.CharacterRaycast(body.gameObject, ray, out var hit, Range,
                LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore)) return ray.GetPoint(Range);
            return hit.point;
        }
    }
}
