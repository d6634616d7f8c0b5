/*
 * Helpers for a muzzle flash: Fresh tests whether a time stamp is recent enough, and Muzzle spawns
 * a half-second flash at a muzzle, parented so it moves with it.
 */
using RoR2;
using UnityEngine;

namespace BlastoiseSurvivor
{
    internal static class BlastoiseFlash
    {
        internal const float Tolerance = .25f;

        internal static bool Fresh(float age, float time)
        {
            // Example: age 1.1 and time 1.0 give 0.1, which is fresh; age 1.4 gives 0.4, which is
            // stale. An age earlier than time always counts as fresh.
            return age - time <= Tolerance;
        }

        internal static void Muzzle(Transform muzzle, Transform model)
        {
            if (!muzzle || !BlastoiseContent.PulseMuzzle)
                return;
            Vector3 reference = model ? model.forward : muzzle.forward;
            // The muzzle's own forward is used only within about 72 degrees of the model's forward
            // (dot above 0.3); otherwise the flash faces the model's way.
            Vector3 direction = Vector3.Dot(muzzle.forward, reference) > .3f ? muzzle.forward : reference;
            GameObject flash = Object.Instantiate(BlastoiseContent.PulseMuzzle,
                                                  muzzle.position,
                                                  Util.QuaternionSafeLookRotation(direction));
            flash.transform.SetParent(muzzle, true);
            Object.Destroy(flash, .5f);
        }
    }
}
