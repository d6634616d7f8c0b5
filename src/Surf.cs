using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor
{
    /// <summary>
    /// Rides a wave along the horizontal aim direction. The wave grows over the surf, the server
    /// samples contact until the contact time, and the surf ends on a Secondary click, a wall
    /// ahead, or when the contact time is reached.
    /// </summary>
    public sealed class Surf : BaseSkillState
    {
        /// <summary>
        /// ContactDuration is 80% of Duration (2.4 / 3), so the 0.8 cap equals the fraction already
        /// reached when contact ends.
        /// </summary>
        internal const float Duration = 3f, ContactDuration = 2.4f;
        Vector3 heading; SurfSession session; bool releasedSecondary, exiting;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) heading = SurfSession.Horizontal(GetAimRay().direction, characterDirection ? characterDirection.forward : transform.forward);
            heading = SurfSession.Horizontal(heading, transform.forward);
            // Every participant adds the same runtime movement component from this state.
            session = gameObject.AddComponent<SurfSession>(); session.Begin(characterBody, heading);
            // A Secondary held on entry must be released before a press can end the surf.
            releasedSecondary = !inputBank || !inputBank.skill2.down;
            // Clear the gesture layer, then play the full-body surf animation.
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.05f);
            PlayCrossfade("FullBody, Override", "Surf", "Surf.playbackRate", 3f, 0.1f);
            session.StartAudio();
            // Hold the weapon slot with a neutral state for the duration of the wave.
            if (isAuthority)
            {
                EntityStateMachine weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                // Replaced only while the weapon is idle or pulsing and has nothing pending.
                if (weapon && (weapon.state is Idle || weapon.state is WaterPulse) && !weapon.HasPendingState()) weapon.SetNextState(new SurfWeaponLock());
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!session || !healthComponent || !healthComponent.alive) return;
            bool wavePresentationEnded = fixedAge >= ContactDuration; // capped at 80% once the contact time is reached
            session.Fraction = wavePresentationEnded ? 0.8f : Mathf.Clamp01(fixedAge / Duration);

            // The server samples contact until ContactDuration, weighting the last partial tick.
            float beforeTick = Mathf.Max(0f, fixedAge - Time.fixedDeltaTime);
            if (NetworkServer.active && beforeTick < ContactDuration)
            {
                float dt = Time.fixedDeltaTime;
                float remaining = ContactDuration - beforeTick;
                session.SampleContact(Mathf.Clamp01(remaining / dt));
            }
            // Only the authority decides the exit and moves the body.
            if (!isAuthority || exiting) return;

            releasedSecondary |= !inputBank || !inputBank.skill2.down;
            bool clickedSecondary = inputBank && releasedSecondary && inputBank.skill2.justPressed;
            // Look-ahead is one tick of travel plus the motor radius, never under 4.5.
            bool hitWall = session.WallAhead(Mathf.Max(4.5f,
                    session.HorizontalSpeed * Time.fixedDeltaTime + session.MotorRadius), out RaycastHit wall);

            // Claim skill presses while surfing.
            SurfSession.Claim(inputBank);
            if (clickedSecondary || hitWall || wavePresentationEnded)
            {
                exiting = true;
                session.StopMoving();
                // A wave that reached the contact time exits at the 80% cap.
                // Only an interrupted wave keeps its fraction.
                float exitFraction = wavePresentationEnded ? 0.8f : session.Fraction;
                outer.SetNextState(new SurfExit
                {
                    Point = session.WaveOrigin,
                    Heading = heading,
                    Fraction = exitFraction,
                    Reason = clickedSecondary ? (byte)1 : hitWall ? (byte)2 : (byte)0,
                    ExitDuration = 0.6f
                });
                return;
            }
            session.Move();
        }

        public override void OnExit()
        {
            if (session) { session.StopStartAudio(); session.Release(); } base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        { base.OnSerialize(writer); writer.Write(heading); }
        public override void OnDeserialize(NetworkReader reader)
        { base.OnDeserialize(reader); heading = reader.ReadVector3(); }
        /// <summary>
        /// Only death interrupts the surf.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
