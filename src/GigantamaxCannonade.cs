/*
 * Runs a grounded special attack: a skill definition decides when it may start, an entity state
 * turns the body toward a target and plays a timed cannonade, and a networked projectile carries
 * each shot. Inside the state, Update steers yaw and the aim parameter, FixedUpdate leaves when
 * the body no longer allows the action, and a late-running driver calls AfterAnimator once the
 * pose is evaluated so bank aiming and the shot schedule follow it. Only the server launches
 * projectiles and spends stock for remote bodies; other instances rebuild timing from the
 * serialized start time, turn and target. Projectiles sweep on the server by elapsed time times
 * speed, and clients derive a display position from the same origin, direction and launch time.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace BlastoiseSurvivor
{
    /// <summary>
    /// Skill definition whose activation also depends on the body's session age, grounding, manual
    /// control and a separate weapon state machine.
    /// </summary>
    public sealed class GigantamaxCannonadeSkillDef : SkillDef
    {
        /// <summary>
        /// Every condition must hold, with the base SkillDef check last. Because the result of
        /// ?.Active is compared with false, a body without GigantamaxManualControl can never
        /// execute.
        /// </summary>
        public override bool CanExecute(GenericSkill slot)
        {
            CharacterBody body = slot ? slot.characterBody : null;
            EntityStateMachine weapon = body ? EntityStateMachine.FindByCustomName(body.gameObject, "GmaxWeapon") : null;
            GigantamaxSession session = GigantamaxSession.For(body, false);
            // Uses the local session when one exists and otherwise asks GigantamaxNetwork. With
            // ActiveStarted at 100 s, a request at 124.9 s passes and one at 125 s is refused.
            bool expired = session ? GigantamaxSession.Now - session.ActiveStarted >= 25d : GigantamaxNetwork.Expired(body);
            return body && !expired && body.characterMotor && body.characterMotor.isGrounded && GigantamaxManualControl.BodyAllows(body, false, false)
                && body.GetComponent<GigantamaxManualControl>()?.Active == false
                && weapon && weapon.state is EntityStates.Idle && !weapon.HasPendingState()
                && base.CanExecute(slot);
        }
    }

    public sealed class GigantamaxCannonade : BaseSkillState
    {
        /// <summary>
        /// Length of the attack phase in seconds after any turn. It is also the playback duration
        /// and the completion time checked in AfterAnimator.
        /// </summary>
        internal const float Duration = 3.05f;
        private const string Layer = "FullBody, Override";
        /// <summary>
        /// Calls back FireBullet, ChargeCore and FireCore as the attack age advances.
        /// </summary>
        private readonly GigantamaxCannonadeSchedule schedule = new GigantamaxCannonadeSchedule();
        /// <summary>
        /// Effect instances spawned by Attach, kept so OnExit can destroy them before their timed
        /// lifetime ends.
        /// </summary>
        private readonly List<GameObject> attached = new List<GameObject>();
        private GigantamaxAudio primeAudio, coreChargeAudio, coreShotAudio;
        private GigantamaxManualControl control;
        private GigantamaxArtilleryController artillery;
        private GigantamaxCannonadeDriver driver;
        private Animator animator;
        private Transform anchor;
        private float turnDuration, yaw, turnAngle, initialYaw;
        private double started;
        /// <summary>
        /// owns becomes true only after control.Begin succeeds and gates all later work; received
        /// marks values that came from OnDeserialize.
        /// </summary>
        private bool owns, attackStarted, exiting, received, completed;
        private GameObject coreFlash;
        private Vector3 point;
        /// <summary>
        /// False for a null body or a body without manual control.
        /// </summary>
        internal static bool Running(CharacterBody body) { return body && body.GetComponent<GigantamaxManualControl>()?.Cannonade == true; }
        /// <summary>
        /// Clamped at zero because a start time up to 0.1 s in the future is accepted in OnEnter.
        /// </summary>
        private float ActionAge { get { return Mathf.Max(0f, (float)(GigantamaxSession.Now - this.started)); } }

        public override void OnEnter()
        {
            base.OnEnter();
            this.control = base.GetComponent<GigantamaxManualControl>();
            this.artillery = base.GetComponent<GigantamaxArtilleryController>();
            this.driver = base.GetComponent<GigantamaxCannonadeDriver>();
            this.animator = base.GetModelAnimator();
            this.anchor = GigantamaxMortarGeometry.Anchor(base.characterBody);
            // Only the instance that chose the state computes these values. A deserialized copy
            // keeps the networked ones and restarts from initialYaw. Turns under 22.5° snap at
            // once; larger ones last |angle|/300 s, so 90° takes 0.3 s and 180° takes 0.6 s.
            if (!this.received)
            {
                this.started = GigantamaxSession.Now;
                this.point = GigantamaxCannonadeGeometry.Target(base.characterBody);
                this.yaw = base.characterDirection ? base.characterDirection.yaw : base.transform.eulerAngles.y;
                float desired = DesiredYaw();
                this.turnAngle = Mathf.DeltaAngle(this.yaw, desired);
                this.turnDuration = Mathf.Abs(this.turnAngle) < 22.5f ? 0f : Mathf.Abs(this.turnAngle) / 300f;
                if (this.turnDuration == 0f) this.yaw = desired;
                this.initialYaw = this.yaw;
            }
            else this.yaw = this.initialYaw;
            GigantamaxSession session = GigantamaxSession.For(base.characterBody, false);
            // The server checks its own session against the same 25 s window; other instances ask
            // whether the start time fell inside the session.
            bool current = NetworkServer.active ? session && GigantamaxSession.Now - session.ActiveStarted < 25d : GigantamaxNetwork.StartedInTime(base.characterBody, this.started);
            // Validates values that may have arrived over the network. The start must be finite,
            // at most 0.1 s ahead and under 3.65 s old, which is the 0.6 s maximum turn plus
            // Duration. The target must be finite and within 121 units of the aim origin, and the
            // turn must fit its 0.6 s and 180° limits.
            bool authentic = GigantamaxAssets.Finite((float)this.started) && this.started <= GigantamaxSession.Now + .1 && GigantamaxSession.Now - this.started < 3.65f
                && GigantamaxMortarGeometry.Finite(this.point) && (GigantamaxMortarGeometry.AimOrigin(base.characterBody) - this.point).magnitude <= 121f
                && GigantamaxAssets.Finite(this.initialYaw) && GigantamaxAssets.Finite(this.turnDuration) && this.turnDuration >= 0f && this.turnDuration <= .6f + .0001f
                && GigantamaxAssets.Finite(this.turnAngle) && Mathf.Abs(this.turnAngle) <= 180f + .001f;
            // Set only when the server runs the state for a body it has no authority over, so the
            // server can check and spend that body's stock itself.
            GenericSkill special = NetworkServer.active && !base.characterBody.hasEffectiveAuthority && base.characterBody.skillLocator ? base.characterBody.skillLocator.special : null;
            // Clients and authority skip the stock check. The server requires the special slot to
            // hold this skill definition with at least requiredStock.
            bool charged = !NetworkServer.active || base.characterBody.hasEffectiveAuthority || special && special.skillDef is GigantamaxCannonadeSkillDef && special.stock >= special.skillDef.requiredStock;
            this.owns = authentic && current && charged && base.characterMotor && base.characterMotor.isGrounded && this.animator && this.anchor && this.artillery && this.driver && this.control
                && this.control.Begin(this, Quaternion.Euler(0f, this.yaw, 0f) * Vector3.forward, true, !NetworkServer.active);
            // A failed start sends the state back to main on authority or server. Elsewhere the
            // state stays inert, because owns gates Update and AfterAnimator.
            if (!this.owns) { if (base.isAuthority || NetworkServer.active) this.outer.SetNextStateToMain(); return; }
            // Spends stock on the server for a remote body, resetting the recharge timer when the
            // definition asks for it.
            if (special) { special.DeductStock(special.skillDef.stockToConsume); if (special.skillDef.resetCooldownTimerOnUse) special.rechargeStopwatch = 0f; }
            this.artillery.PauseCannonade(true);
            this.driver.Owner = this;
            SetAim(false);
            if (this.turnDuration > .01f)
            {
                // Picks the nearest 45° turn clip, clamped to 45–180. For example, −100° gives
                // 100/45 ≈ 2.2, rounded to 2, which plays "GmaxTurnL90", and 30° rounds up to 1
                // for a 45° clip.
                int angle = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(this.turnAngle) / 45f), 1, 4) * 45;
                base.PlayAnimation(Layer, "GmaxTurn" + (this.turnAngle < 0f ? "L" : "R") + angle, "GmaxTurn.playbackRate", this.turnDuration);
            }
            else StartAttack();
        }

        /// <summary>
        /// Returns the yaw whose forward points away from the horizontal direction to the target.
        /// If the target is almost straight above or below, the current yaw is kept to avoid a
        /// degenerate LookRotation.
        /// </summary>
        private float DesiredYaw()
        {
            Vector3 toTarget = this.point - base.characterBody.corePosition; toTarget.y = 0f;
            return toTarget.sqrMagnitude > 1e-3f ? Quaternion.LookRotation(-toTarget).eulerAngles.y : this.yaw;
        }
        /// <summary>
        /// Converts the target's elevation from the anchor into degrees, using 15.4 when the two
        /// coincide, and maps it through Aim. When smooth is set, the parameter is damped over 0.12
        /// s.
        /// </summary>
        private void SetAim(bool smooth)
        {
            Vector3 offset = this.point - this.anchor.position;
            float elevation = offset.sqrMagnitude > 1e-6f ? Mathf.Asin(Mathf.Clamp(offset.normalized.y, -1f, 1f)) * Mathf.Rad2Deg : 15.4f;
            float aim = GigantamaxCannonadeGeometry.Aim(elevation);
            if (smooth) this.animator.SetFloat("gmaxCannonadeAim", aim, .12f, Time.deltaTime); else this.animator.SetFloat("gmaxCannonadeAim", aim);
        }
        /// <summary>
        /// Runs at most once. age is the time already past the turn's end, so an instance that
        /// starts late seeks audio and animation forward. An ActionAge of 1.0 s with a 0.3 s turn
        /// gives 0.7 s, about 0.23 normalized time.
        /// </summary>
        private void StartAttack()
        {
            if (this.attackStarted) return;
            this.attackStarted = true;
            base.PlayAnimation(Layer, "GmaxCannonade", "GmaxCannonade.playbackRate", Duration);
            float age = Mathf.Max(0f, ActionAge - this.turnDuration);
            this.primeAudio = GigantamaxAudio.Play(GigantamaxAudio.CannonadePrime, this.anchor.position, 0.6f, this.anchor, age);
            if (age > 0f) { this.animator.Play("GmaxCannonade", this.animator.GetLayerIndex(Layer), age / Duration); this.animator.Update(0f); }
            // Attaches the prime effect to the six muzzles J through O.
            for (char muzzle = 'J'; muzzle <= 'O'; muzzle++) Attach(GigantamaxAssets.CannonadePrime, GigantamaxAssets.Find(base.GetModelTransform(), "GmaxMuzzle" + muzzle), 1f);
        }
        /// <summary>
        /// Does nothing in batch mode or without a prefab or parent. Each instance is parented at
        /// zero offset, destroyed after life seconds, and also tracked for early cleanup.
        /// </summary>
        private void Attach(GameObject prefab, Transform parent, float life)
        {
            if (!prefab || !parent || Application.isBatchMode) return;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, parent, false);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.SetActive(true);
            this.attached.Add(instance);
            UnityEngine.Object.Destroy(instance, life);
        }

        /// <summary>
        /// Re-reads the target every frame and turns at most 300°/s, the same rate used to size the
        /// turn, then pushes the heading to manual control and the character direction.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (!this.owns || this.exiting) return;
            this.point = GigantamaxCannonadeGeometry.Target(base.characterBody);
            this.yaw = Mathf.MoveTowardsAngle(this.yaw, DesiredYaw(), 300f * Time.deltaTime);
            this.control.Heading(this, Quaternion.Euler(0f, this.yaw, 0f) * Vector3.forward);
            if (base.characterDirection) base.characterDirection.yaw = this.yaw;
            SetAim(true);
        }
        /// <summary>
        /// Stays only while owning and while the body allows the action. Non-authoritative clients
        /// pass true for the second check, and only authority or server change state.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (this.owns && GigantamaxManualControl.BodyAllows(base.characterBody, !NetworkServer.active && !base.characterBody.hasEffectiveAuthority, false)) return;
            this.exiting = true;
            if (base.isAuthority || NetworkServer.active) this.outer.SetNextStateToMain();
        }
        /// <summary>
        /// Called from the driver's LateUpdate after animation. It re-applies yaw, starts the
        /// attack once the turn time has elapsed, and aims banks each frame. The last aim argument
        /// becomes true from 1.85 s into the attack.
        /// </summary>
        internal void AfterAnimator()
        {
            if (!this.owns || this.exiting || !this.animator || !this.anchor || !this.control.Cannonade || this.outer.HasPendingState() || !GigantamaxManualControl.BodyAllows(base.characterBody, !NetworkServer.active && !base.characterBody.hasEffectiveAuthority, false)) return;
            if (base.characterDirection) base.characterDirection.yaw = this.yaw;
            if (!this.attackStarted && ActionAge >= this.turnDuration) StartAttack();
            if (!this.attackStarted) return;
            float age = Mathf.Max(0f, ActionAge - this.turnDuration);
            // Banks 9 through 14, six in all.
            for (int bank = 9; bank < 15; bank++)
                this.artillery.CannonadeAim(bank, this.point, Time.deltaTime, out _, age >= 1.85f);
            this.schedule.Advance(age, FireBullet, ChargeCore, FireCore);
            // completed lets OnExit keep the core flash and core audio alive past the state.
            if (age >= Duration)
            {
                this.completed = true;
                if (base.isAuthority || NetworkServer.active) { this.exiting = true; this.outer.SetNextStateToMain(); }
            }
        }
        /// <summary>
        /// Server only. Banks rotate with the shot index, so opportunity 7 uses bank 9 + 1 = 10.
        /// Each bullet aims at a random point from Disk around the target.
        /// </summary>
        private void FireBullet(int opportunity)
        {
            if (!NetworkServer.active) return;
            int bank = 9 + (opportunity % 6);
            if (!this.artillery.CannonadeAim(bank, this.point, 0f, out Transform mount, false) || !mount) return;
            Vector3 direction = (GigantamaxCannonadeGeometry.Disk(mount.position, this.point, UnityEngine.Random.value, UnityEngine.Random.value * Mathf.PI * 2f) - mount.position).normalized;
            GigantamaxCannonadeProjectile.Launch(base.characterBody, mount.position, direction, false);
            this.artillery.CannonadeRecoil(bank);
            // The effect carries the send time and bank number, with the body as its networked
            // object.
            EffectData flash = new EffectData { origin = mount.position, rotation = Quaternion.LookRotation(direction), scale = 1f, genericFloat = (float)GigantamaxSession.Now, genericUInt = (uint)bank };
            flash.SetNetworkedObjectReference(base.gameObject);
            RoR2.EffectManager.SpawnEffect(GigantamaxAssets.FlashEffect, flash, true);
        }
        /// <summary>
        /// Audio is offset by attack age minus 1.45 s, clamped at zero, so a late instance joins it
        /// part way.
        /// </summary>
        private void ChargeCore() { Attach(GigantamaxAssets.MortarCharge, this.anchor, .5f); this.coreChargeAudio = GigantamaxAudio.Play(GigantamaxAudio.CannonadeCoreCharge, this.anchor.position, .5f, this.anchor, Mathf.Max(0f, ActionAge - this.turnDuration - 1.45f)); }
        /// <summary>
        /// The newest attached object is the core shot just spawned and is kept as coreFlash. Only
        /// the server refreshes the target and launches the central projectile along the direction
        /// from Central.
        /// </summary>
        private void FireCore()
        {
            Attach(GigantamaxAssets.CannonadeCoreShot, this.anchor, 2.3f);
            this.coreShotAudio = GigantamaxAudio.Play(GigantamaxAudio.CannonadeCoreShot, this.anchor.position, 1f, this.anchor, Mathf.Max(0f, ActionAge - this.turnDuration - 1.95f));
            if (this.attached.Count > 0) this.coreFlash = this.attached[this.attached.Count - 1];
            if (!NetworkServer.active) return;
            this.point = GigantamaxCannonadeGeometry.Target(base.characterBody);
            GigantamaxCannonadeProjectile.Launch(base.characterBody, this.anchor.position, GigantamaxCannonadeGeometry.Central(this.anchor.forward, this.point - this.anchor.position), true);
        }
        /// <summary>
        /// Stops audio except the core shot after completion. A completed core flash is unparented
        /// and spared so it outlives the body. Ownership then releases control, resumes artillery,
        /// zeroes aim and fades the layer to empty.
        /// </summary>
        public override void OnExit()
        {
            this.exiting = true;
            if (this.primeAudio) this.primeAudio.Finish();
            if (this.coreChargeAudio) this.coreChargeAudio.Finish();
            if (this.coreShotAudio && !this.completed) this.coreShotAudio.Finish();
            if (this.driver && this.driver.Owner == this) this.driver.Owner = null;
            if (this.completed && this.coreFlash) this.coreFlash.transform.SetParent(null, true);
            foreach (GameObject effect in this.attached) if (effect && (!this.completed || effect != this.coreFlash)) UnityEngine.Object.Destroy(effect);
            this.attached.Clear();
            if (this.owns) { this.owns = false; this.control?.End(this); this.artillery?.PauseCannonade(false); if (this.animator) this.animator.SetFloat("gmaxCannonadeAim", 0f); base.PlayCrossfade(Layer, "BufferEmpty", .05f); }
            base.OnExit();
        }
        /// <summary>
        /// Only Death-priority interrupts can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
        /// <summary>
        /// Field order must match OnDeserialize, and the start time travels as a float.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write((float)this.started); writer.Write(this.initialYaw); writer.Write(this.turnDuration); writer.Write(this.turnAngle); writer.Write(this.point); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); this.started = reader.ReadSingle(); this.initialYaw = reader.ReadSingle(); this.turnDuration = reader.ReadSingle(); this.turnAngle = reader.ReadSingle(); this.point = reader.ReadVector3(); this.received = true; }
    }

    /// <summary>
    /// The high execution order runs LateUpdate late, and Unity evaluates Animators before
    /// LateUpdate, so AfterAnimator sees the current pose.
    /// </summary>
    [DefaultExecutionOrder(11500)]
    public sealed class GigantamaxCannonadeDriver : MonoBehaviour
    {
        /// <summary>
        /// Set by the state in OnEnter and cleared in OnExit only if it still points to that state.
        /// </summary>
        internal GigantamaxCannonade Owner;
        private void LateUpdate() { Owner?.AfterAnimator(); }
    }

    public sealed class GigantamaxCannonadeProjectile : NetworkBehaviour
    {
        private CharacterBody attacker;
        private CharacterMaster master;
        private HealthComponent ownerHealth;
        private TeamIndex team;
        private Vector3 origin, direction;
        /// <summary>
        /// Distance already swept on the server along direction from origin.
        /// </summary>
        private float damage, travelled;
        private bool central, critical, ended, initialized;
        private double launched;
        /// <summary>
        /// Scene handle at spawn. The projectile is destroyed once the active scene differs.
        /// </summary>
        private int scene;
        private GameObject visual;

        /// <summary>
        /// Server only. Rejects non-finite input and near-zero axes. Damage is 30 times body damage
        /// for the core and 1.65 times for a bullet, so 12 damage gives 360 or 19.8. The
        /// zero-length sweep catches anything already overlapping the start.
        /// </summary>
        internal static void Launch(CharacterBody owner, Vector3 start, Vector3 axis, bool core)
        {
            if (!NetworkServer.active || !owner || !GigantamaxMortarGeometry.Finite(start) || !GigantamaxMortarGeometry.Finite(axis) || axis.sqrMagnitude < 1e-6f) return;
            GameObject root = UnityEngine.Object.Instantiate(GigantamaxAssets.CannonadeProjectile, start, Quaternion.LookRotation(axis));
            GigantamaxCannonadeProjectile projectile = root.GetComponent<GigantamaxCannonadeProjectile>();
            projectile.attacker = owner; projectile.master = owner.master; projectile.ownerHealth = owner.healthComponent; projectile.team = owner.teamComponent.teamIndex;
            projectile.origin = start; projectile.direction = axis.normalized; projectile.central = core;
            projectile.damage = owner.damage * (core ? 30f : 1.65f);
            projectile.critical = owner.RollCrit(); projectile.launched = GigantamaxSession.Now; projectile.initialized = true; projectile.scene = root.scene.handle;
            NetworkServer.Spawn(root);
            projectile.Sweep(0f);
        }
        /// <summary>
        /// Only the initial spawn state is synced; clients derive motion from these four values.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState) { if (!initialState) return false; writer.Write(origin); writer.Write(direction); writer.Write(central); writer.Write((float)launched); return true; }
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!initialState) return;
            origin = reader.ReadVector3(); direction = reader.ReadVector3(); central = reader.ReadBoolean(); launched = reader.ReadSingle();
            // Clients reject non-finite values or a direction whose squared length lies outside
            // 0.9–1.1.
            initialized = GigantamaxMortarGeometry.Finite(origin) && GigantamaxMortarGeometry.Finite(direction) && GigantamaxAssets.Finite((float)launched) && direction.sqrMagnitude > .9f && direction.sqrMagnitude < 1.1f;
            scene = base.gameObject.scene.handle;
        }
        /// <summary>
        /// Bullets are treated as rays; only the core sweeps a sphere.
        /// </summary>
        private float Radius { get { return this.central ? GigantamaxAssets.CannonadeRadius : 0f; } }
        private float Speed { get { return this.central ? 90f : 300f; } }

        /// <summary>
        /// Creates the visual once and fast-forwards its particles and animation by elapsed time.
        /// Clients place the projectile at elapsed time times speed, so a bullet is 30 units out
        /// after 0.1 s, capped at Range. The distance is shortened to the first world hit, or to
        /// zero when the origin starts inside world geometry.
        /// </summary>
        private void Update()
        {
            if (!this.initialized || this.ended) return;
            if (!this.visual && !Application.isBatchMode)
            {
                this.visual = UnityEngine.Object.Instantiate(this.central ? GigantamaxAssets.CannonadeOrb : GigantamaxAssets.CannonadeTracer, base.transform, false);
                this.visual.transform.localPosition = Vector3.zero; this.visual.transform.localRotation = Quaternion.identity; this.visual.SetActive(true);
                float age = Mathf.Max(0f, (float)(GigantamaxSession.Now - this.launched));
                foreach (ParticleSystem particle in this.visual.GetComponentsInChildren<ParticleSystem>(true)) { particle.Simulate(age, false, true, true); particle.Play(false); }
                foreach (Animation animation in this.visual.GetComponentsInChildren<Animation>(true)) if (animation.clip && animation[animation.clip.name] != null) { animation.Play(); animation[animation.clip.name].time = age; animation.Sample(); }
            }
            if (!NetworkServer.active)
            {
                float distance = Mathf.Clamp((float)(GigantamaxSession.Now - this.launched) * Speed, 0f, GigantamaxCannonadeGeometry.Range);
                float radius = Mathf.Max(Radius, .001f);
                if (Physics.CheckSphere(this.origin, radius, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) distance = 0f;
                else
                {
                    RaycastHit[] hits = Radius > 0f ? Physics.SphereCastAll(this.origin, Radius, this.direction, distance, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) : Physics.RaycastAll(this.origin, this.direction, distance, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                    foreach (RaycastHit hit in hits) distance = Mathf.Min(distance, hit.distance);
                }
                base.transform.SetPositionAndRotation(this.origin + this.direction * distance, Quaternion.LookRotation(this.direction));
            }
        }
        /// <summary>
        /// Ends when the run is gone or the scene changes; otherwise sweeps up to the distance
        /// elapsed time allows.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active || !this.initialized || this.ended) return;
            if (!RoR2.Run.instance || this.scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle) { this.ended = true; NetworkServer.Destroy(base.gameObject); return; }
            Sweep(Mathf.Clamp((float)(GigantamaxSession.Now - this.launched) * Speed, 0f, GigantamaxCannonadeGeometry.Range));
        }
        /// <summary>
        /// Accepts only a hurt box whose living, team-bearing health component is not the owner's
        /// and belongs to an enemy team.
        /// </summary>
        private bool Enemy(Collider collider, out HurtBox hurt)
        {
            hurt = collider ? collider.GetComponent<HurtBox>() : null;
            return hurt && hurt.healthComponent && hurt.healthComponent != this.ownerHealth && hurt.healthComponent.alive && hurt.healthComponent.body && hurt.healthComponent.body.teamComponent
                && TeamMask.GetEnemyTeams(this.team).HasTeam(hurt.healthComponent.body.teamComponent.teamIndex);
        }
        /// <summary>
        /// Ignores the attacker's hierarchy, or the projectile's own once the attacker is gone.
        /// Non-enemy hurt boxes and non-world colliders are passed through.
        /// </summary>
        private bool Relevant(Collider collider)
        {
            if (!collider || collider.transform.IsChildOf(this.attacker ? this.attacker.transform : base.transform)) return false;
            if (collider.GetComponent<HurtBox>()) return Enemy(collider, out _);
            return (RoR2.LayerIndex.world.mask & (1 << collider.gameObject.layer)) != 0;
        }
        /// <summary>
        /// First checks overlap at the current point, picking the lowest instance ID so the choice
        /// does not depend on query order. Then it casts forward to next and stops at the nearest
        /// relevant hit. Reaching Range finishes with no collider.
        /// </summary>
        private void Sweep(float next)
        {
            if (this.ended) return;
            Vector3 from = this.origin + this.direction * this.travelled;
            float length = Mathf.Max(0f, next - this.travelled);
            Collider overlap = Physics.OverlapSphere(from, Mathf.Max(Radius, .001f), RoR2.LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Collide).Where(Relevant).OrderBy(c => c.GetInstanceID()).FirstOrDefault();
            if (overlap) { Finish(from, overlap); return; }
            RaycastHit[] hits = Radius > 0f ? Physics.SphereCastAll(from, Radius, this.direction, length, RoR2.LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Collide) : Physics.RaycastAll(from, this.direction, length, RoR2.LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Collide);
            foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
                if (Relevant(hit.collider)) { Finish(from + this.direction * hit.distance, hit.collider); return; }
            this.travelled = next;
            base.transform.position = this.origin + this.direction * this.travelled;
            if (this.travelled >= GigantamaxCannonadeGeometry.Range) Finish(base.transform.position, null);
        }
        /// <summary>
        /// Runs once. The core always explodes and shows a blast, while a bullet damages only an
        /// enemy, with proc 0.2. A bullet that simply runs out of range spawns no effect.
        /// </summary>
        private void Finish(Vector3 point, Collider collider)
        {
            if (this.ended) return;
            this.ended = true;
            base.transform.position = point;
            if (this.central) Explode(point);
            else if (Enemy(collider, out HurtBox hurt)) Hit(hurt.healthComponent, point, .2f);
            GameObject effect = this.central ? GigantamaxAssets.CannonadeBlast : GigantamaxAssets.ImpactEffect;
            if (this.central || collider) RoR2.EffectManager.SpawnEffect(effect, new EffectData { origin = point, rotation = Quaternion.identity, scale = 1f, genericFloat = (float)GigantamaxSession.Now }, true);
            NetworkServer.Destroy(base.gameObject);
        }
        /// <summary>
        /// Damages each health component at most once within 14 units of its closest point. Line of
        /// sight is tested in both directions because a linecast does not detect a collider it
        /// starts inside.
        /// </summary>
        private void Explode(Vector3 center)
        {
            var healths = new HashSet<HealthComponent>();
            foreach (Collider collider in Physics.OverlapSphere(center, 14f, RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                if (!Enemy(collider, out HurtBox hurt) || healths.Contains(hurt.healthComponent)) continue;
                Vector3 point = collider.ClosestPoint(center), delta = point - center;
                if (delta.sqrMagnitude > 14f * 14f) continue;
                if (delta.sqrMagnitude > 1e-6f && (Physics.Linecast(center, point, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || Physics.Linecast(point, center, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))) continue;
                healths.Add(hurt.healthComponent);
                Hit(hurt.healthComponent, point, 1f);
            }
        }
        /// <summary>
        /// Falls back to the master's current body when the attacker is gone. After damage is
        /// applied, the hit events fire so on-hit effects run.
        /// </summary>
        private void Hit(HealthComponent health, Vector3 position, float proc)
        {
            GameObject attackerObject = this.attacker ? this.attacker.gameObject : this.master && this.master.GetBody() ? this.master.GetBody().gameObject : null;
            var info = new DamageInfo { attacker = attackerObject, inflictor = base.gameObject, damage = this.damage, crit = this.critical, procCoefficient = proc, force = Vector3.zero, position = position, damageType = DamageType.Generic };
            health.TakeDamage(info);
            if (RoR2.GlobalEventManager.instance && health) { RoR2.GlobalEventManager.instance.OnHitEnemy(info, health.gameObject); RoR2.GlobalEventManager.instance.OnHitAll(info, health.gameObject); }
        }
        /// <summary>
        /// Detaches the visual, hides its meshes and stops its emitters, leaving 0.3 s for existing
        /// particles to fade before destruction.
        /// </summary>
        private void OnDestroy()
        {
            if (!this.visual) return;
            this.visual.transform.SetParent(null, true);
            foreach (MeshRenderer renderer in this.visual.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
            foreach (ParticleSystem particle in this.visual.GetComponentsInChildren<ParticleSystem>(true)) particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            UnityEngine.Object.Destroy(this.visual, .3f);
        }
    }
}
