/*
 * Runs a shell-slide dash as a character skill state, with a longer mode when the body is in mega
 * form and the mega jet asset is loaded. The authority picks a flat direction on entry, drives the
 * motor each tick and ends the state, while the server sweeps a capsule over the distance moved
 * since the previous tick and damages each enemy once. In mega mode the straight slide lasts
 * 0.85s; after that the player steers freely with forced sprint, a hose effect runs from the back
 * muzzle and the server fires timed water pulses at visible nearby enemies until 3.85s. The boost
 * flag, sprint override, ground-hit subscription, effects and loop sound set up along the way are
 * undone in OnExit.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor
{
    /// <summary>
    /// Shell Slam: a straight 0.8s committed shell slide that hits each enemy along its path
    /// once, skipping targets behind walls. Mega: a 0.85s charged slide followed by free movement
    /// with a centered hose and up to 20 water pulses around the body. Secondary ends the mega
    /// state early once the charge is over.
    /// </summary>
    public sealed class ShellDash : BaseSkillState
    {
        private float duration = 0.8f;  // committed shell-slide length
        private float speedFactor = 7f;
        private const float ContactRadius = 2.5f;
        /// <summary>
        /// Mega timeline: the straight slide runs from 0 to MegaDashEnd, then free movement with
        /// pulses runs until MegaTotal, which also replaces duration as the state length.
        /// </summary>
        private const float MegaDashEnd = 0.85f;
        private const float MegaTotal = 3.85f;
        private const float MegaPulseRadius = 20f;
        private const float MegaPulseInterval = 0.15f;
        private const float MegaPulseDamage = 0.448f;
        private const float MegaPulseProc = 0.5f;
        /// <summary>
        /// With pulses due at 0.85 + n × 0.15, the twentieth is due at 0.85 + 19 × 0.15 = 3.7s,
        /// before MegaTotal, so a full mega run can fire all twenty; at 0.448 × damage each, an
        /// enemy in range throughout takes 8.96 × damage in total.
        /// </summary>
        private const int MegaPulseCount = 20;
        private bool mega;
        private GameObject megaJet;
        private GameObject shellSlide;
        private bool loopSoundPlaying;
        private bool cancelled;
        private bool exited;
        private bool shootingMovementBoost;
        private int megaPulsesFired;
        /// <summary>
        /// Absolute fixedAge of the next due pulse; it starts at the end of the charge and is
        /// recomputed from the pulse count, so pulse timing does not drift with tick length.
        /// </summary>
        private float nextMegaPulse = MegaDashEnd;
        /// <summary>
        /// True only during the mega free-move phase of a state that is still running and whose
        /// body is alive; it reads the field that SetShootingMovementBoost maintains.
        /// </summary>
        internal bool MegaMovementBoostActive => mega && shootingMovementBoost && !exited && !cancelled && healthComponent && healthComponent.alive;
        private readonly HashSet<HealthComponent> hitEnemies = new HashSet<HealthComponent>();
        /// <summary>
        /// Scratch collections reused by every pulse so no new ones are allocated per tick;
        /// ApplyMegaWaterPulse and OnExit clear both.
        /// </summary>
        private readonly Dictionary<HealthComponent, Vector3> megaPulsePoints = new Dictionary<HealthComponent, Vector3>();
        private readonly List<KeyValuePair<HealthComponent, Vector3>> megaPulseTargets = new List<KeyValuePair<HealthComponent, Vector3>>();
        private Vector3 direction;
        private Vector3 previousPosition;
        private bool crit;
        private CharacterMotor baseDashGroundMotor; // Server base dash must not carry residual upward velocity airborne.
        private bool forcedSprint;
        private bool previousSprinting;
        /// <summary>
        /// FixedUpdate calls this on every tick, so the early return keeps RecalculateStats to the
        /// ticks where the flag flips.
        /// </summary>
        private void SetShootingMovementBoost(bool active)
        {
            // Recalculate stats only when the boost actually changes.
            if (shootingMovementBoost == active) return;
            shootingMovementBoost = active;
            if (characterBody) characterBody.RecalculateStats();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Mega mode needs both the mega form and the loaded jet prefab; without the prefab the
            // base slide runs even in mega form.
            mega = BlastoiseForm.IsMegaForm(gameObject) && BlastoiseContent.MegaHydroJet;
            if (mega) { duration = MegaTotal; speedFactor = 4.55f; }
            // Base slide: drop upward velocity when it lands.
            if (!mega && isAuthority && characterMotor)
            {
                // The motor is kept so OnExit can unsubscribe from the same instance it subscribed
                // to.
                baseDashGroundMotor = characterMotor;
                baseDashGroundMotor.onHitGroundAuthority += OnBaseDashHitGround;
            }
            previousPosition = characterBody.corePosition;
            if (NetworkServer.active) crit = RollCrit();

            // Stop charging/firing first.
            if (isAuthority)
                foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                    if (machine.state is WaterSpout || machine.state is AimWaterSpout) machine.SetNextStateToMain();

            if (isAuthority)
            {
                // Move input wins over aim when its squared length exceeds 0.01; for example a
                // stick tilted to 0.05 falls back to the aim direction.
                direction = inputBank.moveVector.sqrMagnitude > 0.01f ?
                    inputBank.moveVector : GetAimRay().direction;
                direction.y = 0f;
                direction.Normalize();
                // A purely vertical aim flattens to zero and Normalize leaves it zero, so the
                // body's facing is used instead.
                if (direction == Vector3.zero) direction = characterDirection.forward;
            }

            PlayAnimation("FullBody, Override", "SpecialAttack");
            StartShellSlide();
            Util.PlaySound("Play_Blastoise_ShellDash_Spin", gameObject);

            if (isAuthority)
            {
                // The small upward kick plus a 0.1s forced unground starts the slide off the
                // floor; for the base slide, OnBaseDashHitGround then drops any upward velocity on
                // landing.
                characterMotor.velocity = new Vector3(0f, 4f, 0f);
                characterMotor.Motor.ForceUnground(0.1f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Recomputed every tick, so the boost switches on at 0.85s and off again at MegaTotal,
            // on cancel or death, or as soon as another state is queued.
            SetShootingMovementBoost(mega && fixedAge >= MegaDashEnd && fixedAge < MegaTotal && !cancelled && !exited && !outer.HasPendingState() && healthComponent && healthComponent.alive);
            // Called every tick after the charge, but StopShellSlide returns early once its field
            // is null, so the effect is torn down only once.
            if (mega && fixedAge >= MegaDashEnd) StopShellSlide();
            // Movement is driven by the authority only.
            if (isAuthority)
            {
                // After the charge, Secondary ends the mega state early.
                if (mega && fixedAge >= MegaDashEnd && inputBank && inputBank.skill2.justPressed && !inputBank.skill2.hasPressBeenClaimed)
                {
                    inputBank.skill2.hasPressBeenClaimed = true;
                    // Setting cancelled turns the boost off at once and makes the rest of this
                    // tick return before pulses or path hits run.
                    cancelled = true; SetShootingMovementBoost(false); outer.SetNextStateToMain();
                }
                // After the charge the mega moves freely; before it the slide drives straight ahead.
                else if (mega && fixedAge >= MegaDashEnd) { ClaimHeldHydroClick(); FreeMove(); }
                else { if (mega) ClaimHeldHydroClick(); characterDirection.forward = direction; characterMotor.velocity = direction * moveSpeedStat * speedFactor + Vector3.up * characterMotor.velocity.y; }
                // Base slide ends at 0.8s, mega at 3.85s; this check runs even on the tick a
                // cancel already queued the main state.
                if (fixedAge >= duration) outer.SetNextStateToMain();
            }
            // Once cancelled or exited, no new effects, pulses or hits start on this tick.
            if (cancelled || exited) return;
            if (mega && !megaJet && fixedAge >= MegaDashEnd) StartMegaJet();
            if (mega && !loopSoundPlaying && fixedAge >= MegaDashEnd) { loopSoundPlaying = true; Util.PlaySound("Play_Blastoise_Mega_Spin_Loop", gameObject); }
            // If a long tick skips past several due times, the while loop fires each missed pulse
            // on the same tick, still capped at MegaPulseCount and stopping at MegaTotal.
            if (mega && NetworkServer.active)
            {
                // Fire every pulse that is due, at most MegaPulseCount in total.
                while (!exited && !cancelled && healthComponent && healthComponent.alive && fixedAge < MegaTotal && megaPulsesFired < MegaPulseCount && fixedAge >= nextMegaPulse)
                {
                    megaPulsesFired++;
                    nextMegaPulse = MegaDashEnd + megaPulsesFired * MegaPulseInterval;
                    ApplyMegaWaterPulse();
                }
            }
            // The pulses can end the state, so the flags are checked again before the path sweep.
            if (cancelled || exited) return;
            if (NetworkServer.active)
                HitAlongPath();
        }

        private void StartShellSlide()
        {
            Transform root = characterBody && characterBody.modelLocator ? characterBody.modelLocator.modelBaseTransform : null;
            if (!root || !BlastoiseContent.ShellSlide) return;
            // Parented to the model base so the effect moves with the body; the mega slide uses a
            // 1.3 scale.
            shellSlide = Object.Instantiate(BlastoiseContent.ShellSlide, root, false);
            shellSlide.transform.localPosition = Vector3.zero;
            shellSlide.transform.localRotation = Quaternion.identity;
            shellSlide.transform.localScale = Vector3.one * (mega ? 1.3f : 1f);
            shellSlide.SetActive(true);
        }

        // Stop emitting and destroy the slide effect once its tail has played.
        private void StopShellSlide()
        {
            if (!shellSlide) return;
            // The field is cleared before the particles stop, so a second call finds nothing to
            // stop.
            GameObject detached = shellSlide; shellSlide = null;
            foreach (ParticleSystem system in detached.GetComponentsInChildren<ParticleSystem>(true))
                system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Object.Destroy(detached, 1.5f);
        }
        private void ClaimHeldHydroClick() { if (inputBank && inputBank.skill2.down) inputBank.skill2.hasPressBeenClaimed = true; }
        private void FreeMove()
        {
            // Player-controlled movement with forced sprint; the previous sprint state is restored on exit.
            if (!forcedSprint) { previousSprinting = characterBody.isSprinting; forcedSprint = true; }
            characterBody.isSprinting = true;
            Vector3 move = inputBank ? inputBank.moveVector : Vector3.zero; move.y = 0f;
            if (move.sqrMagnitude > 0.0001f) move.Normalize();
            characterMotor.moveDirection = move;
            if (move.sqrMagnitude > 0.01f) characterDirection.moveVector = move;
            // A jump in free movement is allowed only while jumpCount is below maxJumpCount, and
            // it claims the press and counts the jump.
            if (inputBank && inputBank.jump.justPressed && !inputBank.jump.hasPressBeenClaimed &&
                characterMotor.jumpCount < characterBody.maxJumpCount)
            {
                inputBank.jump.hasPressBeenClaimed = true;
                characterMotor.jumpCount++;
                GenericCharacterMain.ApplyJumpVelocity(characterMotor, characterBody, 1f, 1f, false);
            }
        }

        private void ApplyMegaWaterPulse()
        {
            if (!NetworkServer.active || !mega || exited || cancelled || fixedAge >= MegaTotal || !characterBody || !characterBody.teamComponent || !healthComponent || !healthComponent.alive) return;
            Vector3 center = characterBody.corePosition; TeamIndex team = characterBody.teamComponent.teamIndex;
            // This local crit is rolled per pulse and hides the crit field rolled once on entry,
            // so pulses and slide hits crit independently.
            TeamMask enemies = TeamMask.GetEnemyTeams(team); bool crit = RollCrit();
            megaPulsePoints.Clear(); megaPulseTargets.Clear();
            try
            {
                // Keep the nearest visible point of each enemy inside the pulse radius.
                foreach (Collider collider in Physics.OverlapSphere(center, MegaPulseRadius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    // A collider without a HurtBox, the body itself, a dead target, or one without
                    // a body or team is skipped.
                    HurtBox hurtBox = collider.GetComponent<HurtBox>(); HealthComponent candidate = hurtBox ? hurtBox.healthComponent : null;
                    if (!candidate || candidate == healthComponent || !candidate.alive || !candidate.body || !candidate.body.teamComponent) continue;
                    // A candidate on the same team or on a team outside the enemy mask is not hit.
                    TeamIndex candidateTeam = candidate.body.teamComponent.teamIndex; if (candidateTeam == team || !enemies.HasTeam(candidateTeam)) continue;
                    Vector3 point = collider.ClosestPoint(center);
                    float sqrDistance = (point - center).sqrMagnitude; if (sqrDistance > MegaPulseRadius * MegaPulseRadius || Physics.Linecast(center, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    // An enemy with several hurtboxes keeps only its nearest unblocked point, so
                    // it takes one hit per pulse, placed at that point.
                    if (megaPulsePoints.TryGetValue(candidate, out Vector3 previous) && sqrDistance >= (previous - center).sqrMagnitude) continue;
                    megaPulsePoints[candidate] = point;
                }
                // The list is walked by index, so if OnExit clears it during a damage call the
                // Count check simply ends the loop.
                foreach (KeyValuePair<HealthComponent, Vector3> item in megaPulsePoints) megaPulseTargets.Add(item);
                for (int i = 0; i < megaPulseTargets.Count && !exited && !cancelled && healthComponent && healthComponent.alive; i++)
                {
                    var item = megaPulseTargets[i]; HealthComponent victim = item.Key; if (!victim || !victim.alive) continue;
                    // No knockback force is applied by pulses, and proc coefficient is halved
                    // compared with the slide hit.
                    DamageInfo info = new DamageInfo { attacker = gameObject, inflictor = gameObject, damage = damageStat * MegaPulseDamage, procCoefficient = MegaPulseProc, crit = crit, position = item.Value, force = Vector3.zero, damageType = DamageType.Generic };
                    victim.TakeDamage(info);
                    GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
                }
            }
            finally { megaPulseTargets.Clear(); megaPulsePoints.Clear(); }
        }
        private void StartMegaJet()
        {
            // Same centered hose as Hydro Barrage's mega stream.
            Transform muzzle = GetModelChildLocator()?.FindChild("MegaMuzzleBack"); if (!muzzle) return;
            megaJet = Object.Instantiate(BlastoiseContent.MegaHydroJet, muzzle.position, muzzle.rotation);
            megaJet.transform.SetParent(muzzle, true);
            megaJet.SetActive(true);
            foreach (ParticleSystem system in megaJet.GetComponentsInChildren<ParticleSystem>(true))
                system.Play(false);
        }

        private void HitAlongPath()
        {
            // Sweeps from where the previous sweep ended, so the path is covered without gaps;
            // OnExit runs one last sweep for the final tick's movement.
            Vector3 start = previousPosition;
            Vector3 end = characterBody.corePosition;

            // Sweep a capsule from the last position to the current one so a fast slide
            // does not skip targets between ticks.
            foreach (Collider collider in Physics.OverlapCapsule(start, end, ContactRadius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                HealthComponent healthComponent = hurtBox ? hurtBox.healthComponent : null;
                // The HashSet keeps each enemy to a single slide hit for the whole state, even
                // when its several hurtboxes or later ticks overlap the capsule again.
                if (healthComponent && healthComponent != this.healthComponent && healthComponent.alive && healthComponent.body &&
                    healthComponent.body.teamComponent.teamIndex != characterBody.teamComponent.teamIndex &&
                    !hitEnemies.Contains(healthComponent))
                {
                    // Skip the target if a wall sits between it and the body.
                    Vector3 point = collider.ClosestPoint(end);
                    // A blocked enemy is not added to hitEnemies, so it can still be hit on a
                    // later tick once the wall no longer sits between.
                    if (Physics.Linecast(end, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    hitEnemies.Add(healthComponent);
                    // Each slide hit deals 3 × damage with full proc and pushes the target along
                    // the slide direction with a force of 300.
                    DamageInfo damageInfo = new DamageInfo
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        damage = damageStat * 3f,
                        crit = crit,
                        procCoefficient = 1f,
                        position = point,
                        force = direction * 300f,
                        damageType = DamageType.Generic
                    };
                    healthComponent.TakeDamage(damageInfo);
                    if (BlastoiseContent.ShellHitSound) EffectManager.SimpleSoundEffect(BlastoiseContent.ShellHitSound.index, point, true);
                    GlobalEventManager.instance.OnHitEnemy(damageInfo, healthComponent.gameObject);
                    GlobalEventManager.instance.OnHitAll(damageInfo, healthComponent.gameObject);
                }
            }

            // Advancing the start point here means the next sweep covers only new movement.
            previousPosition = end;
        }
        // Keep the base slide from bouncing upward when it lands.
        private void OnBaseDashHitGround(ref CharacterMotor.HitGroundInfo info)
        { if (!mega && isAuthority && info.velocity.y > 0f) info.velocity.y = 0f; }

        public override void OnExit()
        {
            // Set first so the loops in ApplyMegaWaterPulse and the guards in FixedUpdate stop if
            // anything here triggers further calls.
            exited = true;
            StopShellSlide();
            megaPulseTargets.Clear(); megaPulsePoints.Clear();
            if (baseDashGroundMotor)
            { baseDashGroundMotor.onHitGroundAuthority -= OnBaseDashHitGround; baseDashGroundMotor = null; }
            if (forcedSprint)
            {
                if (characterBody) characterBody.isSprinting = previousSprinting;
                forcedSprint = false;
            }

            SetShootingMovementBoost(false);
            // The final sweep catches enemies in the distance moved since the last FixedUpdate.
            if (NetworkServer.active)
                HitAlongPath();

            if (isAuthority)
            {
                // Keeps 35% of the slide velocity so the body does not stop dead; mega also clears
                // the steering it set in FreeMove.
                characterMotor.velocity *= 0.35f;
                if (mega) characterMotor.moveDirection = Vector3.zero;
            }

            if (megaJet)
            {
                megaJet.transform.SetParent(null, true);
                foreach (ParticleSystem system in megaJet.GetComponentsInChildren<ParticleSystem>(true))
                    system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                Object.Destroy(megaJet, 1.2f);
            }

            Util.PlaySound("Stop_Blastoise_ShellDash_Spin", gameObject);
            if (mega && loopSoundPlaying) Util.PlaySound("Stop_Blastoise_Mega_Spin_Loop", gameObject);

            Animator modelAnimator = GetModelAnimator();
            if (modelAnimator)
                modelAnimator.SetTrigger("trigger");

            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The authority chooses direction on entry; sending it lets other peers, including a
            // server that is not the authority, use the same value for the hit force.
            writer.Write(direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            direction = reader.ReadVector3();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // PrioritySkill is the lowest priority that can interrupt this state.
            return InterruptPriority.PrioritySkill;
        }
    }
}
