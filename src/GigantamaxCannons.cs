/*
 * Timing and aiming for the Gigantamax cannon turrets. Each cannon clock fires every two seconds,
 * with start times spread by cannon id. Advance turns a turret toward its target in small steps
 * and falls back to the rest heading when a direction fails the aim check.
 */
using System;
using RoR2;
using UnityEngine;

namespace BlastoiseSurvivor {
    internal sealed class GigantamaxCannonClock {
        internal double Next;
        /// <summary>
        /// Example: id 3 first fires 0.4 s after activeStarted.
        /// </summary>
        internal GigantamaxCannonClock(int id, double activeStarted) { Next = activeStarted + 2.0 * id / 15.0; }
        internal bool Ready(double now) => now >= Next;
        /// <summary>
        /// The next shot is counted from the actual firing time, so a late shot moves every later
        /// one back by the same delay.
        /// </summary>
        internal void Fired(double now) => Next = now + 2.0;
    }

    internal static class GigantamaxTurretRoute {
        // The turret moves in 0.5° steps. A body-local rest heading turns each new direction into
        // one finite path: current -> rest -> desired. Redirection never jumps to its target.
        internal static Quaternion Advance(char id, Quaternion current, Quaternion desired, ref bool viaRest, float degrees, Func<Quaternion, Quaternion, bool> stepAllowed = null) {
            // Non-finite or non-positive budgets leave the rotation unchanged. The budget is
            // capped at 360 degrees, so at most 720 steps of 0.5 are taken.
            if (!GigantamaxAssets.Finite(degrees) || degrees <= 0f) return current;
            float remaining = Mathf.Min(degrees, 360f);
            for (int i = 0; i < 720 && remaining > 0f; i++) {
                float step = Mathf.Min(0.5f, remaining);
                Quaternion candidate = Quaternion.RotateTowards(current, viaRest ? Quaternion.identity : desired, step);
                // When the step toward the target fails the aim check, the turret heads for the
                // rest heading. If that step also fails, it stays where it is.
                if (!GigantamaxAssets.Aim(id, candidate * Vector3.forward, out _)) {
                    viaRest = true; candidate = Quaternion.RotateTowards(current, Quaternion.identity, step);
                    if (!GigantamaxAssets.Aim(id, candidate * Vector3.forward, out _)) return current;
                }
                // A veto from stepAllowed, such as a barrel clearance check, stops the turret at
                // its last allowed rotation.
                if (stepAllowed != null && !stepAllowed(current, candidate)) return current;
                float traveled = Quaternion.Angle(current, candidate);
                current = candidate; remaining -= step;
                // Reaching the rest heading clears viaRest, so later steps aim at the target
                // again.
                if (viaRest && Quaternion.Angle(current, Quaternion.identity) < 0.001f) viaRest = false;
                // A step that does not move means the turret has reached its goal, so the loop
                // ends early.
                if (traveled < 0.0001f) break;
            }
            return current;
        }
    }
}
