/*
 * Runs the surf skill's wave: SurfSession lives on the body while surfing, moves it at a fixed
 * horizontal speed, drags the wave object along, deals contact and break damage on the server, and
 * undoes every input, motor, camera and animation change it made. Begin must run first; Move,
 * SampleContact and WallAhead are then called each tick. SurfExit takes over at the end: it plays
 * exit audio, triggers the server-side Break, and then calls Release so the session tears itself
 * down in its next LateUpdate. SurfWeaponLock holds the Weapon state machine until the session is
 * gone and the Body machine has left Surf and SurfExit.
 */
using EntityStates;
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor {
    /// <summary>
    /// Short ending state for the surf. Its fields are filled in before entry and sent to clients
    /// by OnSerialize.
    /// </summary>
    public sealed class SurfExit : BaseSkillState {
        /// <summary>
        /// Point is the requested break position, passed to Break. Heading is serialized but not
        /// read in this state.
        /// </summary>
        internal Vector3 Point, Heading;
        /// <summary>
        /// Fraction is the wave's progress, clamped to 0..1 on entry; ExitDuration is clamped to
        /// 0..0.6 s.
        /// </summary>
        internal float Fraction, ExitDuration;
        /// <summary>
        /// Reason picks the exit sound (1 plays the cancel sound, 0 or 2 the end sound, above 2
        /// none) and the break effect (2 uses the wall variant).
        /// </summary>
        internal byte Reason;
        private SurfSession session;
        public override void OnEnter() {
            base.OnEnter();
            session = GetComponent<SurfSession>();
            // Without a session or a living body nothing is set up, and FixedUpdate hands control
            // back at once because session is null.
            if (!session || !healthComponent || !healthComponent.alive) return;
            session.PlayExitAudio(Reason);
            // Clears any earlier release request so the session is not torn down in LateUpdate
            // while this state still uses it.
            session.AttachExit();
            session.StopMoving();
            Fraction = Mathf.Clamp01(Fraction);
            ExitDuration = Mathf.Clamp(ExitDuration, 0f, .6f);
            // Only the server deals break damage and spawns the networked effect; Break also
            // refuses a second call through its broken flag.
            if (NetworkServer.active) session.Break(Point, Fraction, Reason);
            session.StopVisual();
            // The bail animation plays only for an early exit. From 0.8 on the session has already
            // dropped its camera override, and the surf animation is left to end by itself.
            if (Fraction < .8f) PlayCrossfade("FullBody, Override", "SurfBail", "Surf.playbackRate", .6f, .2f);
        }
        public override void FixedUpdate() {
            // Claims held skill and jump presses every tick so nothing fires the moment surfing
            // ends.
            base.FixedUpdate(); SurfSession.Claim(inputBank);
            if (session) session.StopMoving();
            // Only the authority leaves, either after ExitDuration or at once when there was no
            // session.
            if (isAuthority && (!session || fixedAge >= ExitDuration)) outer.SetNextStateToMain();
        }
        public override void OnExit() {
            // Release only sets a flag; the session's next LateUpdate runs Cleanup and destroys
            // the component.
            if(session) session.Release();
            if (healthComponent && healthComponent.alive) PlayCrossfade("FullBody, Override", "BufferEmpty", .1f);
            base.OnExit();
        }
        /// <summary>
        /// The write order must match OnDeserialize exactly: Point, Heading, Fraction, Reason,
        /// ExitDuration.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Point); writer.Write(Heading); writer.Write(Fraction); writer.Write(Reason); writer.Write(ExitDuration); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Point = reader.ReadVector3(); Heading = reader.ReadVector3(); Fraction = reader.ReadSingle(); Reason = reader.ReadByte(); ExitDuration = reader.ReadSingle(); }
        /// <summary>
        /// Only a death-level interrupt can cut the exit short, so Release in OnExit is normally
        /// reached.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Placeholder state for the Weapon machine during a surf. It blocks skill input and returns to
    /// main only once surfing is fully over.
    /// </summary>
    public sealed class SurfWeaponLock : BaseState {
        public override void FixedUpdate() {
            base.FixedUpdate(); SurfSession.Claim(inputBank);
            // Waits as long as the SurfSession component exists; the session's Cleanup may also
            // end this state itself.
            if (!isAuthority || !healthComponent || !healthComponent.alive || GetComponent<SurfSession>()) return;
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Leaves when there is no Body machine, or when it has no pending state and is neither
            // in Surf nor in SurfExit.
            if (!machine || !machine.HasPendingState() && !(machine.state is Surf) && !(machine.state is SurfExit)) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Per-surf component that holds the saved body settings and the wave. It is destroyed through
    /// Release or when the body dies.
    /// </summary>
    internal sealed class SurfSession : MonoBehaviour {
        internal const float FixedHorizontalSpeed = 45f;
        /// <summary>
        /// Uses the capsule radius, or 0.5 without a capsule, and never less than 0.1.
        /// </summary>
        internal float MotorRadius => Mathf.Max(.1f, GetComponent<CapsuleCollider>() ? GetComponent<CapsuleCollider>().radius : .5f);
        internal float HorizontalSpeed => FixedHorizontalSpeed;
        /// <summary>
        /// Sits 0.4 units behind the feet along the travel direction; after the body is gone it
        /// falls back to the last sampled origin.
        /// </summary>
        internal Vector3 WaveOrigin => body ? body.footPosition - direction * .4f : previousOrigin;
        internal float Fraction;
        private CharacterBody body; private InputBankTest input; private CharacterMotor motor; private CharacterDirection facing;
        private InteractionDriver interaction; private AimAnimator aim;
        /// <summary>
        /// The old* fields hold values saved in Begin and restored in Cleanup. cleaning stops a
        /// second Cleanup pass, and broken stops contact and a second Break.
        /// </summary>
        private bool oldSprint, oldMute, equipmentSuspended, oldInteraction, oldAim, release, cleaning, broken;
        private Vector3 direction, previousOrigin;
        private float previousFraction, damage;
        private bool crit; private TeamIndex team; private GameObject wave;
        private CameraTargetParams cameraTarget; private CameraTargetParams.CameraParamsOverrideHandle cameraHandle;
        /// <summary>
        /// Lasts for the whole session, so each enemy takes contact damage at most once per surf.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<HealthComponent> contacted=new System.Collections.Generic.HashSet<HealthComponent>();
        //  Scopes OnDamage to the contact's own TakeDamage call: the delegate
        //  subscribes only for that synchronous call and both fields are
        //  cleared in the finally below; the scope only matches this exact
        //  DamageInfo instance on this victim.
        private DamageInfo activeDamage;
        private HealthComponent activeVictim;
        private bool positive;
        private bool travelAudioPlaying, exitAudioPlayed;

        /// <summary>
        /// Flattens to the ground plane. For example, a straight-up value (0,5,0) projects to zero
        /// length and falls back; if both are vertical or NaN the result is world forward.
        /// </summary>
        internal static Vector3 Horizontal(Vector3 value, Vector3 fallback) {
            value = Vector3.ProjectOnPlane(value, Vector3.up);
            if (!float.IsNaN(value.sqrMagnitude) && value.sqrMagnitude > .0001f) return value.normalized;
            fallback = Vector3.ProjectOnPlane(fallback, Vector3.up);
            return fallback.sqrMagnitude > .0001f ? fallback.normalized : Vector3.forward;
        }

        internal static bool IsOwnSkill(EntityStates.EntityState next) =>
            next is WaterPulse || next is HydroBarrage || next is IceBeam || next is IcePulse || next is ShellDash ||
            next is AimWaterSpout || next is WaterSpout || next is BlastoiseEmote || next is BlastoiseMegaEvolve || next is Surf;

        /// <summary>
        /// Marks each held skill or jump press as used, so releasing the surf does not also fire a
        /// queued skill or jump.
        /// </summary>
        internal static void Claim(InputBankTest bank) {
            if (!bank) return;
            if (bank.skill1.down) bank.skill1.hasPressBeenClaimed = true;
            if (bank.skill2.down) bank.skill2.hasPressBeenClaimed = true;
            if (bank.skill3.down) bank.skill3.hasPressBeenClaimed = true;
            if (bank.skill4.down) bank.skill4.hasPressBeenClaimed = true;
            if (bank.jump.down) bank.jump.hasPressBeenClaimed = true;
        }

        /// <summary>
        /// Saves each setting it changes before changing it, so Cleanup can restore it. Crit is
        /// rolled once here, on the server, and applies to all contact hits.
        /// </summary>
        internal void Begin(CharacterBody owner, Vector3 heading) {
            body = owner; direction = heading; input = GetComponent<InputBankTest>(); motor = body.characterMotor;
            facing = body.characterDirection; interaction = GetComponent<InteractionDriver>();
            oldSprint = body.isSprinting;
            // Adds to a shared counter rather than setting a flag; equipmentSuspended ensures
            // Cleanup takes back exactly this one increment.
            body.suspendEquipmentInputCount++; equipmentSuspended = true;
            if (interaction) { oldInteraction = interaction.enabled; interaction.enabled = false; }
            if (motor) { oldMute = motor.muteWalkMotion; motor.muteWalkMotion = true; }
            aim = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<AimAnimator>() : null;
            if (aim) { oldAim = aim.enableAimWeight; aim.enableAimWeight = true; }
            // Damage, crit and team are only captured on the server, the only place they are used.
            if (NetworkServer.active) { damage = body.damage; crit = Util.CheckRoll(body.crit, body.master); team = body.teamComponent.teamIndex; }
            previousOrigin = WaveOrigin;
            wave = Instantiate(SurfAssets.Wave, WaveOrigin, Quaternion.LookRotation(direction));
            wave.transform.localScale = Vector3.one;
            SurfAssets.ScaleWaveTime(wave);
            cameraTarget = GetComponent<CameraTargetParams>();
            if (cameraTarget) {
                var src=cameraTarget.cameraParams?cameraTarget.cameraParams.data:CharacterCameraParamsData.basic;
                bool mega=BlastoiseForm.IsMegaForm(gameObject);
                // Mega form first scales the base camera distance and raises the pivot; the surf
                // override then multiplies the position by 2.8 and lifts the pivot 6 more,
                // blending in over 0.42 s.
                var pos=src.idealLocalCameraPos.value*(mega?BlastoiseForm.CameraDistanceFactor:1f);
                float pivot=src.pivotVerticalOffset.value+(mega?BlastoiseForm.CameraPivotRise:0f);
                var data=new CharacterCameraParamsData{idealLocalCameraPos=pos*2.8f,
                    pivotVerticalOffset=pivot+6f};
                cameraHandle=cameraTarget.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest{
                    cameraParamsData=data,priority=2f},.42f);
            }
            // Only the side with authority sets sprint and recalculates stats.
            if (Util.HasEffectiveAuthority(gameObject)) { body.isSprinting = true; body.RecalculateStats(); }
            Claim(input);
        }

        internal void Move() {
            if (!body || !motor) return;
            body.isSprinting = true;
            if (facing) { facing.forward = direction; facing.moveVector = direction; }
            // Replaces horizontal velocity with 45 along direction but keeps vertical velocity, so
            // gravity and jumps still act.
            motor.moveDirection = direction; motor.velocity = direction * HorizontalSpeed + Vector3.up * motor.velocity.y;
        }

        internal void StopMoving() {
            // Zeroes horizontal motion only on the authority, again keeping vertical velocity.
            if (motor && body && Util.HasEffectiveAuthority(gameObject)) { motor.moveDirection = Vector3.zero; motor.velocity = Vector3.up * motor.velocity.y; }
        }

        internal bool WallAhead(float distance, out RaycastHit nearest) {
            nearest = default;
            if (!body) return false;
            // A hit counts as a wall when its normal is steeper than the motor's stable slope; for
            // example, a 60° max slope gives a limit of cos 60° = 0.5. Without a motor the limit
            // is 0.65.
            float limit = motor && motor.Motor ?
                Mathf.Cos(motor.Motor.MaxStableSlopeAngle * Mathf.Deg2Rad) : .65f;
            var origin=body.footPosition+Vector3.up*1.5f;
            // The sphere cast and a thin ray from 1.5 units above the feet are merged and sorted
            // by distance, so the closest qualifying surface wins.
            var all=Physics.SphereCastAll(origin,MotorRadius,direction,distance,
                    LayerIndex.world.mask,QueryTriggerInteraction.Ignore)
                .Concat(Physics.RaycastAll(origin,direction,distance,
                    LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                .OrderBy(hit=>hit.distance);
            foreach (var hit in all)
                if (hit.normal.y < limit && Vector3.Dot(hit.normal, direction) < -.1f) { nearest = hit; return true; }
            return false;
        }

        private void LateUpdate() {
            if (release) {
                Cleanup(); Destroy(this); return;
            }
            // A dead or missing body also ends the session; Destroy then calls OnDestroy, whose
            // Cleanup returns early because of cleaning.
            if (!body || !body.healthComponent || !body.healthComponent.alive) { Cleanup(); Destroy(this); return; }
            if (wave) { wave.transform.position = WaveOrigin; wave.transform.rotation = Quaternion.LookRotation(direction); }
            // At 0.8 progress the camera eases back, matching the point where SurfExit stops
            // playing the bail animation.
            if (Fraction >= .8f) RemoveCamera();
        }

        internal void AttachExit() { release = false; }
        internal void Release() { release = true; Claim(input); }

        internal void StartAudio() {
            if (travelAudioPlaying || !body || !body.healthComponent || !body.healthComponent.alive) return;
            travelAudioPlaying = true;
            Util.PlaySound("Play_Blastoise_Surf_Start", body.gameObject);
        }

        internal void StopStartAudio() {
            if (!travelAudioPlaying) return;
            travelAudioPlaying = false;
            if (body) Util.PlaySound("Stop_Blastoise_Surf_Start", body.gameObject);
        }

        internal void PlayExitAudio(byte reason) {
            StopStartAudio();
            // Stops the travel loop first in every case, then plays at most one exit sound per
            // session.
            if (exitAudioPlayed || reason > 2 || !body || !body.healthComponent || !body.healthComponent.alive) return;
            exitAudioPlayed = true;
            Util.PlaySound(reason == 1 ? "Play_Blastoise_Surf_Cancel" : "Play_Blastoise_Surf_End", body.gameObject);
        }

        private void RemoveCamera() {
            // Blends back over 0.72 s; resetting the handle makes any later call do nothing.
            if (cameraTarget && cameraHandle.isValid) cameraTarget.RemoveParamsOverride(cameraHandle, .72f);
            cameraHandle = default;
        }

        internal void StopVisual() { RemoveCamera(); SurfAssets.StopWave(wave); wave = null; }

        private void Cleanup() {
            //  Only stop the animation if it is demonstrably one of this
            //  skill's states. Any replacement state is already in place at
            //  the current instant, so leave it completely untouched.
            bool ours(int hash) => hash == Animator.StringToHash("Surf") || hash == Animator.StringToHash("SurfBail");
            // Cleanup is reached both from LateUpdate and from OnDestroy; the flag makes the
            // second call return at once.
            if (cleaning) return; cleaning = true;
            StopStartAudio();
            StopMoving(); StopVisual(); Claim(input);
            var anim = body && body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<Animator>() : null;
            if (anim) {
                int layer = anim.GetLayerIndex("FullBody, Override");
                if (layer >= 0) {
                    int current = anim.GetCurrentAnimatorStateInfo(layer).shortNameHash;
                    int next = anim.IsInTransition(layer) ? anim.GetNextAnimatorStateInfo(layer).shortNameHash : current;
                    // Resets the layer only when both the current and the next state are Surf or
                    // SurfBail, so an animation another state has already started keeps playing.
                    if (ours(current) && ours(next)) anim.Play("BufferEmpty", layer, 0);
                }
            }
            GlobalEventManager.onServerDamageDealt-=OnDamage;
            if (aim) aim.enableAimWeight = oldAim;
            if (motor) motor.muteWalkMotion = oldMute;
            // Sprint, equipment, interaction and the weapon hand-off are restored only while the
            // body is alive.
            if (body && body.healthComponent && body.healthComponent.alive) {
                body.isSprinting = oldSprint;
                if (equipmentSuspended) { body.suspendEquipmentInputCount--; equipmentSuspended = false; }
                if (interaction) interaction.enabled = oldInteraction;
                //  Release only this state's own lock, whatever timing the
                //  exit path had. Deliberately not gated by the animation
                //  check above: the hand-off matters precisely when Surf did
                //  NOT own the animation (e.g. the normal duration end,
                //  which plays no bail animation). A state that already
                //  replaced the lock is untouched.
                var weapon=EntityStateMachine.FindByCustomName(gameObject,"Weapon");
                if (Util.HasEffectiveAuthority(gameObject) && weapon && weapon.state is SurfWeaponLock &&
                    !weapon.HasPendingState()) weapon.SetNextStateToMain();
            }
        }
        private void OnDestroy() { Cleanup(); }

        /// <summary>
        /// Server-only sweep of the wave box from the last sampled origin toward the current one.
        /// tickPortion picks how far along that step to go, 0 meaning no advance.
        /// </summary>
        internal void SampleContact(float tickPortion) {
            if (broken || !NetworkServer.active || !body || !body.healthComponent.alive) return;
            Vector3 target = Vector3.Lerp(previousOrigin, WaveOrigin, tickPortion);
            Vector3 travel = target - previousOrigin; float length = travel.magnitude;
            // Steep terrain (normal y below 0.65) on the path cuts the sweep 0.05 units short of
            // it, so enemies behind a wall are not swept.
            if (length > .001f && Physics.Raycast(previousOrigin+Vector3.up*1.5f,travel/length,out var terrain,length,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)
                && terrain.normal.y < .65f) target = previousOrigin+travel.normalized*Mathf.Max(0,terrain.distance-.05f);
            var start = Shape(previousOrigin, previousFraction); var end = Shape(target, Fraction);
            var maxHalf = Vector3.Max(start.half, end.half); var delta = end.center-start.center;
            var scans = new System.Collections.Generic.List<(Collider collider,Vector3 point,float ordering,float ratio)>();
            // Collects contacts three ways: overlaps at the start box (order 0, ratio 0), the box
            // cast along the move, and overlaps at the end box (order equal to the full length,
            // ratio 1).
            foreach (var c in Physics.OverlapBox(start.center,start.half,Quaternion.LookRotation(direction),LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
                scans.Add((c,c.ClosestPoint(start.center),0,0));
            if (delta.sqrMagnitude>.000001f)
                foreach (var hit in Physics.BoxCastAll(start.center,maxHalf,delta.normalized,Quaternion.LookRotation(direction),delta.magnitude,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
                    scans.Add((hit.collider,hit.point,hit.distance,Mathf.Clamp01(hit.distance/delta.magnitude)));
            foreach (var c in Physics.OverlapBox(end.center,end.half,Quaternion.LookRotation(direction),LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
                scans.Add((c,c.ClosestPoint(end.center),delta.magnitude,1));
            // Processed in sweep order. Each contact's ratio rebuilds the wave position and size
            // at that moment for the visibility test.
            foreach (var scan in scans.OrderBy(scan=>scan.ordering)) {
                var hurt=scan.collider?scan.collider.GetComponent<HurtBox>():null; var health=hurt?hurt.healthComponent:null;
                var interactionPoint = Vector3.Lerp(previousOrigin,target,scan.ratio);
                float interactionFraction = Mathf.Lerp(previousFraction,Fraction,scan.ratio);
                var interactionShape = Shape(interactionPoint,interactionFraction);
                if (Enemy(health) && !contacted.Contains(health) && Visible(interactionPoint,scan.point,interactionShape.half,interactionFraction)) {
                    // Contact damage is four times the captured damage, with the crit rolled in
                    // Begin.
                    contacted.Add(health); Hit(health,hurt,scan.point,damage*4,crit,true);
                }
            }
            // The next sample starts where this one stopped, even when terrain clipped it short.
            previousOrigin = target; previousFraction = Fraction;
        }

        /// <summary>
        /// If every curve gives 1, the half-size is (9, 3.75, 6.3) and the center sits 2.7 behind
        /// the origin and 3.75 up, so the box reaches from 9 behind to 3.6 ahead of the origin.
        /// </summary>
        private (Vector3 center,Vector3 half) Shape(Vector3 origin,float fraction) {
            float depth=SurfCurves.Depth.Evaluate(fraction), height=7.5f*SurfCurves.Height.Evaluate(fraction);
            return (origin+direction*(-2.7f*depth)+Vector3.up*(height/2),new Vector3(9*SurfCurves.Spread.Evaluate(fraction),height/2,6.3f*depth));
        }

        /// <summary>
        /// Server-only and run once: it places the break on the span swept so far, spawns the
        /// effect, and hits enemies in a box in front of it.
        /// </summary>
        internal void Break(Vector3 requested,float fraction,byte reason){
            if(broken||!NetworkServer.active||!body||!body.healthComponent.alive)return; broken=true;
            // Projects the requested point onto the last segment and clamps it. For example, with
            // a segment from 0 to (10,0,0) and a request at (4,0,3), t = 40/100 = 0.4 gives
            // (4,0,0); a request past either end snaps to that end.
            var segment=WaveOrigin-previousOrigin; Vector3 point=segment.sqrMagnitude>.0001f?previousOrigin+segment
                *Mathf.Clamp01(Vector3.Dot(requested-previousOrigin,segment)/segment.sqrMagnitude):previousOrigin;
            //  A mid-leap interval's chord may pass through terrain that is
            //  genuinely open now. Break only the present swept span.
            var delta=point-previousOrigin;float range=delta.magnitude;
            if(range>.001f&&Physics.Raycast(previousOrigin+Vector3.up*1.5f,delta/range,out var terrain,range,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                point=previousOrigin+(point-previousOrigin).normalized*Mathf.Max(0,terrain.distance-.05f);
            // The height fraction is sent to the effect in genericFloat and also scales the
            // collapse box.
            float height=SurfCurves.HeightFraction(fraction);
            EffectManager.SpawnEffect(reason==2?SurfAssets.BreakWall:SurfAssets.Break,
                new EffectData{origin=point,rotation=Quaternion.LookRotation(direction),scale=1,genericFloat=height},true);
            float collapse=7.5f*height; Vector3 center=point+direction*3+Vector3.up*(collapse/2);Vector3 half=new Vector3(9,collapse/2,3);
            // This set is separate from the session's contact set, so enemies already hit by
            // contact can still take the break hit once.
            var contacted=new System.Collections.Generic.HashSet<HealthComponent>();
            foreach (var c in Physics.OverlapBox(center,half,Quaternion.LookRotation(direction),LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)) {
                var hurt=c.GetComponent<HurtBox>();var health=hurt?hurt.healthComponent:null;var contactPoint=c.ClosestPoint(center);
                // Break hits do eight times the damage, always crit, and play no contact sound.
                if(Enemy(health)&&!contacted.Contains(health)&&Visible(point,contactPoint,half,fraction,true)){contacted.Add(health);Hit(health,hurt,contactPoint,damage*8,true,false);}
            }
        }

        /// <summary>
        /// Excludes this body itself, dead targets, targets without a body or team component, and
        /// anyone on the captured team.
        /// </summary>
        private bool Enemy(HealthComponent health) => health && health.alive && health.body && health.gameObject != gameObject && health.body.teamComponent && health.body.teamComponent.teamIndex != team;

        /// <summary>
        /// Clamps the target point into the wave volume in the wave's local frame, then requires
        /// clear world lines from a point above the origin to that sample and from the sample to
        /// the target.
        /// </summary>
        private bool Visible(Vector3 origin,Vector3 point,Vector3 half,float fraction,bool rupture=false){
            Vector3 relative=Quaternion.Inverse(Quaternion.LookRotation(direction))*(point-origin);
            // Height is kept at least 0.15 off the ground. Reach ahead is 6 for a break, otherwise
            // 3.6 times the depth curve.
            Vector3 local=new Vector3(Mathf.Clamp(relative.x,-half.x,half.x),
                Mathf.Clamp(relative.y,.15f,Mathf.Max(.15f,half.y*2)),Mathf.Clamp(relative.z,0,rupture?6:3.6f*SurfCurves.Depth.Evaluate(fraction)));
            Vector3 sample = origin + Quaternion.LookRotation(direction) * local, high = origin + Vector3.up * local.y;
            return !Physics.Linecast(high,sample,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)&&
                !Physics.Linecast(sample,point,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Applies one hit with no knockback and tracks whether it truly dealt damage, using
        /// OnDamage for the duration of this call.
        /// </summary>
        private void Hit(HealthComponent health,HurtBox hurt,Vector3 point,float amount,bool critical,bool contactSound) {
            var info = new DamageInfo {attacker=gameObject,inflictor=gameObject,damage=amount,crit=critical,
                procCoefficient=1,force=Vector3.zero,position=point,damageType=DamageType.Generic,inflictedHurtbox=hurt};
            activeDamage=info; activeVictim=health; positive=false;
            GlobalEventManager.onServerDamageDealt+=OnDamage;
            bool landed;
            // The finally removes the handler and clears the scope even if TakeDamage throws.
            try { health.TakeDamage(info); landed=positive && !info.rejected; }
            finally { GlobalEventManager.onServerDamageDealt-=OnDamage; activeDamage=null; activeVictim=null; positive=false; }
            if (NetworkServer.active && contactSound && landed && BlastoiseContent.SurfImpactSound)
                EffectManager.SimpleSoundEffect(BlastoiseContent.SurfImpactSound.index, point, true);
            // The impact sound and a 3 s Slow50 need a landed hit. The hit-enemy and hit-all
            // events below run whenever the event manager and victim exist, landed or not.
            if (landed && health && health.alive && health.body) health.body.AddTimedBuff(RoR2Content.Buffs.Slow50, 3);
            if (GlobalEventManager.instance && health) { GlobalEventManager.instance.OnHitEnemy(info,health.gameObject);GlobalEventManager.instance.OnHitAll(info,health.gameObject); }
        }

        //  Counts only the scoped, synchronous positive outcome of this
        //  skill's own TakeDamage call (see Hit): a zero or rejected packet
        //  leaves the impact sound and Slow50 untouched.
        private void OnDamage(DamageReport report)
        {
            if (report != null && report.victim == activeVictim && ReferenceEquals(report.damageInfo, activeDamage)
                && !report.damageInfo.rejected && report.damageDealt > 0f) positive = true;
        }
    }
}
