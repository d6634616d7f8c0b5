/*
 * Each late update, redraws the beam's lines in world space from this transform to end. The core
 * gets two points, and each arc keeps its own point count while being bent around the axis. The
 * spin and the kink re-rolls are driven by time and crackleTimer, which OnEnable resets. kinks
 * keeps one set of random offsets per arc, and points is one buffer reused for every arc.
 */
using System;
using UnityEngine;

namespace BlastoiseSurvivor.Components.General
{
    /// <summary>Detail for the ice beam. Each frame it writes the line positions
    /// itself. The core line runs from the origin straight to the target. Several
    /// arcs braid around the core and fade to it at both ends. Their kinks re-roll
    /// at the crackle rate, so the arcs flicker like stray sparks.</summary>
    [ExecuteAlways]
    public sealed class IceBeamLines : MonoBehaviour
    {
        /// <summary>
        /// The number of points on each arc is its current positionCount, with a minimum of 2.
        /// </summary>
        public LineRenderer[] arcs = new LineRenderer[0];

        [Tooltip("Arc offset from the core at mid-beam (m); scales with the beam length up to maxLengthForAmplitude.")]
        public float amplitude = 0.55f;
        /// <summary>
        /// The offset stops growing once the beam reaches this length; with the defaults, a 6 m
        /// beam gives 0.55 * 0.5 + 0.12 = 0.395 m.
        /// </summary>
        public float maxLengthForAmplitude = 12f;

        [Tooltip("Waves along the beam per arc.")]
        public float waves = 2.2f;

        [Tooltip("How fast the braid turns around the beam (revolutions per second).")]
        public float spin = 1.6f;

        [Tooltip("Random kink per point, as a fraction of the amplitude.")]
        public float jitter = 0.35f;

        public float crackleRate = 24f;

        private Vector3[] points = new Vector3[0];
        private Vector3[][] kinks = new Vector3[0][];
        private float crackleTimer;
        private float time;
        private readonly System.Random random = new System.Random();

        public Transform end;

        public LineRenderer core;

        private void OnEnable()
        {
            time = 0f;
            crackleTimer = 0f;
        }

        private void LateUpdate()
        {
            if (end == null) return;
            // In edit mode, a fixed step of about 60 frames per second keeps the braid turning.
            float dt = Application.isPlaying ? Time.deltaTime : 0.016f;
            time += dt;
            Vector3 start = transform.position;
            Vector3 stop = end.position;
            Vector3 delta = stop - start;
            float length = delta.magnitude;
            // Below 1 cm the axis cannot be normalized, so the lines keep their last positions.
            if (length < 0.01f)
            {
                return;
            }
            Vector3 axis = delta / length;
            // When the beam is nearly vertical, the helper switches to right so the cross product
            // cannot shrink toward zero.
            Vector3 helper = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up;
            Vector3 a1 = Vector3.Cross(helper, axis).normalized;
            // a1 and a2 are unit vectors perpendicular to the axis and to each other, and the
            // braid circles in their plane.
            Vector3 a2 = Vector3.Cross(axis, a1);

            if (core != null)
            {
                core.useWorldSpace = true;
                core.positionCount = 2;
                core.SetPosition(0, start);
                core.SetPosition(1, stop);
            }

            crackleTimer -= dt;
            bool recrackle = crackleTimer <= 0f;
            if (recrackle)
            {
                // Max caps the interval at 1 s, so a rate of 0 re-rolls once per second and 24
                // re-rolls about every 0.042 s.
                crackleTimer = 1f / Mathf.Max(1f, crackleRate);
            }

            if (kinks.Length != arcs.Length)
            {
                kinks = new Vector3[arcs.Length][];
            }
            // The 0.12 m keeps very short beams from collapsing the arcs onto the core.
            float offset = amplitude * Mathf.Clamp01(length / maxLengthForAmplitude) + 0.12f;

            for (int a = 0; a < arcs.Length; a++)
            {
                LineRenderer line = arcs[a];
                if (line == null) continue;
                int count = Mathf.Max(2, line.positionCount);
                if (points.Length != count)
                {
                    points = new Vector3[count];
                }
                if (kinks[a] == null || kinks[a].Length != count || recrackle)
                {
                    kinks[a] = new Vector3[count];
                    for (int i = 0; i < count; i++)
                    {
                        kinks[a][i] = new Vector3((float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f, 0f);
                    }
                }
                // Arcs are spread evenly around the beam; three arcs sit at 0, 120 and 240
                // degrees.
                float arcPhase = a * Mathf.PI * 2f / Mathf.Max(1, arcs.Length);
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)(count - 1);
                    // damp is 0 at both ends and 1 at the middle, so every arc meets the core at
                    // start and stop.
                    float damp = Mathf.Sin(t * Mathf.PI);
                    // The braid strand at this point: a circle around the beam (arc phase), spinning, with the wave count along the length
                    float angle = arcPhase + time * spin * Mathf.PI * 2f + t * waves * Mathf.PI * 2f;
                    Vector3 braid = (a1 * Mathf.Cos(angle) + a2 * Mathf.Sin(angle)) * offset;
                    Vector3 kink = (a1 * kinks[a][i].x + a2 * kinks[a][i].y) * offset * jitter;
                    points[i] = start + delta * t + (braid + kink) * damp;
                }
                line.useWorldSpace = true;
                line.SetPositions(points);
            }
        }
    }
}
