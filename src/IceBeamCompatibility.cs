/*
 * Loads and checks the animation bundle, plays Ice Beam sounds, and runs the mega-form Ice Pulse
 * skill. The bundle file is hashed before it is loaded. Three animator controllers are then taken
 * from it and checked for named clips. IcePulseAssets builds its visuals from the same bundle, so
 * Load must run before Create. IceBeamSkillDef switches the secondary slot between IceBeam and
 * IcePulse and swaps the icon, description and recharge to match. IcePulse charges a sphere at a
 * back muzzle and fires a projectile from a launch point pushed clear of geometry, while a second
 * secondary press before firing turns the charge into a blast instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor
{
    /// <summary>
    /// Load fills Plugin.AnimationBundle, which IcePulseAssets.Visual reads later, so Load has to
    /// run first.
    /// </summary>
    internal static class IceBeamAnimationCompatibility
    {
        /// <summary>
        /// Expected SHA-256 of the bundle as 64 uppercase hex characters, the same format Verify
        /// builds with "X2".
        /// </summary>
        private const string MainHash = "A0417937A53D0012B8012A7345BB46C589618B519F6ECB745A8BC440219A29F3";
        internal static RuntimeAnimatorController MenuController;
        /// <summary>
        /// The file is hashed before AssetBundle.LoadFromFile, so a file that differs by any byte
        /// is rejected before Unity parses it. Any failure throws, and the three controllers are
        /// stored together only after all of them pass their clip checks.
        /// </summary>
        internal static void Load(string mainPath)
        {
            Verify(mainPath, MainHash);
            Plugin.AnimationBundle=AssetBundle.LoadFromFile(mainPath);
            if(!Plugin.AnimationBundle) throw new InvalidDataException("Cannot load the approved animation bundle.");
            var controller=RequireController("animBlastoise",new[]{"spin_start","SpinLoopTilt","SpinEndQuick","Spawn","IceBeamStart","IceBeamLoop","IceBeamEnd","Surf","SurfBail","RainDance"});
            var menu=RequireController("animBlastoiseMenu",new[]{"Spawn","defaultwait01_loop"});
            var mega=RequireController("animMegaBlastoise",new[]{"spin_start","SpinLoopTilt","SpinEndQuick","HydroBarrageStart","HydroBarrageLoopPressure","HydroBarrageEnd","IcePulseStart","IcePulseCharge","IcePulseFire","Surf","SurfBail","RainDance"});
            Plugin.AnimationController=controller; MenuController=menu; Plugin.MegaController=mega;
            Plugin.Log.LogInfo($"ICE_BEAM_ANIMATION_COMPAT_READY source={MainHash} shellhide=enabled controllers=direct compatibilityBundle=inactive selectiveImpactBundle=inactive");
        }
        /// <summary>
        /// Loads a controller by asset name and throws unless every listed clip name is found among
        /// its animationClips.
        /// </summary>
        private static RuntimeAnimatorController RequireController(string name,params string[] requiredClips)
        {
            var controller=Plugin.AnimationBundle.LoadAsset<RuntimeAnimatorController>(name);
            if(!controller) throw new InvalidDataException($"Approved animation bundle requires {name}");
            foreach(var clip in requiredClips)
            {
                // Unity's bool conversion treats null or destroyed clip entries as false, so they
                // are skipped rather than matched.
                if(!controller.animationClips.Any(value=>value && value.name==clip))
                    throw new InvalidDataException($"Missing clip in {name}: {clip}");
            }
            return controller;
        }
        /// <summary>
        /// Streams the whole file through SHA-256 and compares it case-sensitively with expected.
        /// Each byte becomes two uppercase hex digits, so a lowercase expected value would never
        /// match.
        /// </summary>
        private static void Verify(string path,string expected)
        {
            if(!File.Exists(path)) throw new FileNotFoundException("Required Ice Beam bundle missing.",path);
            using(var sha=SHA256.Create())
            using(var stream=File.OpenRead(path))
            {
                var actual=string.Concat(sha.ComputeHash(stream).Select(value=>value.ToString("X2")));
                if(actual!=expected) throw new InvalidDataException($"Unexpected animation bundle hash: {Path.GetFileName(path)}; expected {expected}");
            }
        }
        /// <summary>
        /// Clears only MenuController; the bundle and the two controllers stored on Plugin are left
        /// as they are.
        /// </summary>
        internal static void Dispose()
        {
            MenuController=null;
        }
    }

    /// <summary>
    /// Sound host for one cast, parented to the body so its events follow it. StartCharge creates
    /// it, StartBeam switches from the charge sound to fire plus loop once, and End detaches the
    /// host and destroys it after a short tail. OnDisable stops any IDs still held.
    /// </summary>
    internal sealed class IceBeamAudio:MonoBehaviour
    {
        private const string Charge="Play_Blastoise_IceBeam_Charge",Fire="Play_Blastoise_IceBeam_Fire",Loop="Play_Blastoise_IceBeam_Loop",StopLoop="Stop_Blastoise_IceBeam_Loop";
        private const float FadeTime=.3f;
        /// <summary>
        /// Wwise playing IDs, where zero means none is held. Stop resets each one to zero, so
        /// stopping again does nothing.
        /// </summary>
        private uint chargeId,fireId,loopId;
        private bool startedBeam;
        /// <summary>
        /// Returns null in batch mode or when the sound engine is not initialized, so callers must
        /// null-check before calling StartBeam or End.
        /// </summary>
        internal static IceBeamAudio StartCharge(Transform body)
        {
            if(Application.isBatchMode||!AkSoundEngine.IsInitialized()) return null;
            var host=new GameObject("BlastoiseIceBeamAudio"); host.transform.SetParent(body,false);
            var audio=host.AddComponent<IceBeamAudio>(); audio.chargeId=Util.PlaySound(Charge,host); return audio;
        }
        internal void StartBeam()
        {
            // The guard makes StartBeam run only once; a second call would start another loop and
            // overwrite the first loop ID.
            if(startedBeam) return;
            startedBeam=true; Stop(ref chargeId); fireId=Util.PlaySound(Fire,gameObject); loopId=Util.PlaySound(Loop,gameObject);
        }
        /// <summary>
        /// completed=false also cuts the fire sound, while completed=true lets it ring out. A
        /// completed cast with a fire ID lives 0.75 s, anything else 0.3 s. Detaching with
        /// worldPositionStays keeps the sound where it is if the body goes away.
        /// </summary>
        internal void End(bool completed)
        {
            Stop(ref chargeId); if(!completed) Stop(ref fireId);
            if(loopId!=0&&AkSoundEngine.IsInitialized()) Util.PlaySound(StopLoop,gameObject);
            transform.SetParent(null,true); Destroy(gameObject,completed&&fireId!=0?.75f:FadeTime);
        }
        private static void Stop(ref uint playingId)
        {
            if(playingId!=0&&AkSoundEngine.IsInitialized()) AkSoundEngine.StopPlayingID(playingId); playingId=0;
        }
        /// <summary>
        /// Subscribed here and removed in OnDisable so the static event never points at a destroyed
        /// instance. A scene change destroys the host, which runs OnDisable and stops every held
        /// ID.
        /// </summary>
        private void OnEnable() { UnityEngine.SceneManagement.SceneManager.activeSceneChanged+=OnSceneChanged; }
        private void OnSceneChanged(UnityEngine.SceneManagement.Scene previous,UnityEngine.SceneManagement.Scene current) { Destroy(gameObject); }
        private void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged-=OnSceneChanged;
            Stop(ref chargeId); Stop(ref fireId); Stop(ref loopId);
        }
    }

    /// <summary>
    /// Secondary skill def that picks its state per slot and matches the icon, description and
    /// recharge to that choice.
    /// </summary>
    public sealed class IceBeamSkillDef:SkillDef
    {
        /// <summary>
        /// Per-slot cache of the last applied recharge interval, so a form change can be spotted by
        /// comparing against it.
        /// </summary>
        private sealed class RechargeData:SkillDef.BaseSkillInstanceData{internal float Interval;}
        /// <summary>
        /// An instance field so GetActivationState can return it by ref alongside the inherited
        /// activationState.
        /// </summary>
        private SerializableEntityStateType megaState=new SerializableEntityStateType(typeof(IcePulse));
        public override UnityEngine.Sprite GetCurrentIcon(GenericSkill skillSlot)
        {
            return GetActivationState(skillSlot).stateType==typeof(IcePulse)?BlastoiseSkillIcons.Get("IcePulse",icon):icon;
        }
        public override string GetCurrentDescriptionToken(GenericSkill skillSlot)
        {
            return GetActivationState(skillSlot).stateType==typeof(IcePulse)?BlastoiseSkillText.MegaIcePulse:base.GetCurrentDescriptionToken(skillSlot);
        }
        /// <summary>
        /// Caches the interval at assignment; RefreshRecharge compares against this value on every
        /// fixed update.
        /// </summary>
        public override SkillDef.BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            return new RechargeData{Interval=GetRechargeInterval(skillSlot)};
        }
        /// <summary>
        /// 15 seconds when the slot resolves to IcePulse, otherwise the base def's interval.
        /// </summary>
        public override float GetRechargeInterval(GenericSkill skillSlot)
        {
            return GetActivationState(skillSlot).stateType==typeof(IcePulse)?15f:base.GetRechargeInterval(skillSlot);
        }
        /// <summary>
        /// Recalculates only when forced or when the cached interval differs. For example, after
        /// mega evolution a cached base interval differs from 15, so the cache becomes 15 and
        /// values are recalculated once; later ticks compare equal and do nothing. Slot data of
        /// another type triggers a recalculation only when forced.
        /// </summary>
        private void RefreshRecharge(GenericSkill skillSlot,bool force)
        {
            var interval=GetRechargeInterval(skillSlot);
            if(force||skillSlot.skillInstanceData is RechargeData cached&&cached.Interval!=interval)
            {
                if(skillSlot.skillInstanceData is RechargeData current) current.Interval=interval;
                skillSlot.RecalculateValues();
            }
        }
        /// <summary>
        /// Refreshes before the base tick so the stock recharge runs with the current interval.
        /// </summary>
        public override void OnFixedUpdate(GenericSkill skillSlot,float deltaTime)
        {
            RefreshRecharge(skillSlot,false);
            base.OnFixedUpdate(skillSlot,deltaTime);
        }
        /// <summary>
        /// Forced refresh for a form change. It tolerates a missing body, locator or secondary, and
        /// does nothing when the secondary holds a different def.
        /// </summary>
        internal static void RefreshForFormChange(CharacterBody body)
        {
            var skill=body && body.skillLocator ? body.skillLocator.secondary : null;
            if(skill && skill.skillDef is IceBeamSkillDef def) def.RefreshRecharge(skill,true);
        }
        /// <summary>
        /// The running state wins over the form. A cast of IceBeam keeps reporting IceBeam after
        /// mega evolution, and IcePulse keeps reporting IcePulse after a revert. The mega form
        /// decides only when neither state is running.
        /// </summary>
        public override ref SerializableEntityStateType GetActivationState(GenericSkill skillSlot)
        {
            if(skillSlot.stateMachine)
            {
                if(skillSlot.stateMachine.state is IceBeam) return ref activationState;
                if(skillSlot.stateMachine.state is IcePulse) return ref megaState;
            }
            return ref (BlastoiseForm.IsMegaForm(skillSlot.gameObject)?ref megaState:ref activationState);
        }
    }

    /// <summary>
    /// Mega Ice Pulse charges a sphere, then fires a projectile from it. A secondary press before
    /// firing replaces this state with a new IcePulse whose cancelled flag makes OnEnter spawn an
    /// IcePulseBlast at the sphere and end on the next tick.
    /// </summary>
    public sealed class IcePulse:BaseSkillState
    {
        private const string Layer="FullBody, Override";
        /// <summary>
        /// Attack-speed timing scale, floored at 0.01 and carried into the cancelled copy and
        /// across the network. At attack speed 2, the fire animation starts at 0.525 s, the shot at
        /// 0.55 s, and the state ends at 0.875 s.
        /// </summary>
        private float rate;
        /// <summary>
        /// movementClaimed records whether muteWalkMotion was changed, so OnExit restores
        /// previousMuteWalk only in that case.
        /// </summary>
        private bool cancelled,fired,fireAnimation,previousMuteWalk,movementClaimed,ended,chargeAudioPlaying;
        /// <summary>
        /// Set only on the cancelled copy through its initializer, and serialized only when
        /// cancelled is true.
        /// </summary>
        private Vector3 cancelPosition,cancelFacing;
        private float cancelDamage;
        private bool cancelCrit;
        private GameObject charge;
        private Transform muzzle,sphere;
        private Vector3 chargeLocalPosition,sphereLocalPosition;

        /// <summary>
        /// A rate that is already set (from the cancelled copy or deserialization) is kept. A dead
        /// or non-mega body ends at once. The cancelled copy only spawns the blast on the server
        /// and skips the barrier, charge and animation.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            if(rate<=0f) rate=Mathf.Max(.01f,attackSpeedStat);
            DiscardUtility();
            if(!AliveMega()) { ended=true; return; }
            if(cancelled)
            {
                if(NetworkServer.active) IcePulseBlast.Create(cancelPosition,gameObject,TeamComponent.GetObjectTeam(gameObject),cancelDamage,cancelCrit,cancelFacing);
                return;
            }
            // Server-only barrier of 12% of full health; for example, 1200 health gives 144
            // barrier.
            if(NetworkServer.active) healthComponent.AddBarrier(.12f*healthComponent.fullHealth);
            if(characterMotor) { previousMuteWalk=characterMotor.muteWalkMotion; characterMotor.muteWalkMotion=true; movementClaimed=true; }
            StartAimMode(1.75f/rate,false);
            PlayCrossfade(Layer,"IcePulseStart","IcePulse.playbackRate",.25f/rate,.1f);
            var locator=GetModelChildLocator(); muzzle=locator?.FindChild("MegaMuzzleBack");
            // Without the muzzle no charge object exists, and the state ends on the next
            // FixedUpdate.
            if(!muzzle) { Plugin.Log.LogError("ICE_PULSE_MUZZLE_MISSING MegaMuzzleBack"); ended=true; return; }
            charge=UnityEngine.Object.Instantiate(IcePulseAssets.Charge,muzzle.position,muzzle.rotation);
            charge.transform.SetParent(muzzle,true);
            sphere=charge.transform.Find("Sphere");
            // The starting local offsets are kept so SpherePosition can rebuild the uncorrected
            // point each frame before applying the geometry shift.
            chargeLocalPosition=charge.transform.localPosition;
            // Sphere offset in charge space, falling back to 1.8 units forward when no Sphere
            // child exists.
            sphereLocalPosition=sphere?charge.transform.InverseTransformPoint(sphere.position):Vector3.forward*1.8f;
            SpherePosition();
            foreach(var particle in charge.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle speed scales with rate so the charge visuals keep pace with the faster
                // timing.
                var main=particle.main; main.simulationSpeed=rate; particle.Play(false);
            }
            chargeAudioPlaying=true;
            Util.PlaySound("Play_Blastoise_Mega_IcePulse_Charge",gameObject);
        }
        private bool AliveMega()
        {
            return healthComponent&&healthComponent.alive&&BlastoiseForm.IsMegaForm(gameObject);
        }
        /// <summary>
        /// On the authority, claims a held utility press so the utility skill cannot fire during
        /// the pulse.
        /// </summary>
        private void DiscardUtility()
        {
            if(isAuthority&&inputBank&&inputBank.skill3.down) inputBank.skill3.hasPressBeenClaimed=true;
        }
        public override void Update()
        {
            base.Update();
            if(charge&&!ended&&!fired) SpherePosition();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); DiscardUtility();
            // Death, leaving mega form, or another queued state stops the charge and marks the
            // state ended.
            if(!AliveMega()||(outer.HasPendingState()))
            {
                StopCharge(); ended=true;
            }
            if(ended||cancelled)
            {
                // Returns to main only if alive and nothing else is queued, so a pending or death
                // state is not overwritten.
                if(isAuthority&&healthComponent&&healthComponent.alive&&!outer.HasPendingState()) outer.SetNextStateToMain();
                return;
            }
            if(charge) SpherePosition();
            if(isAuthority)
            {
                // Zeroes horizontal velocity each tick but keeps y, so the body holds position yet
                // can still fall.
                if(characterMotor) characterMotor.velocity=Vector3.up*characterMotor.velocity.y;
                if(characterDirection)
                {
                    var aim=GetAimRay().direction; aim.y=0f;
                    if(aim.sqrMagnitude>1e-4f) characterDirection.moveVector=aim.normalized;
                }
                // On a fresh secondary press before firing, the state cancels into the blast copy
                // with 9× damage and the facing reversed from the aim. After firing, the press
                // just ends the state early.
                if(inputBank&&inputBank.skill2.justPressed&&!inputBank.skill2.hasPressBeenClaimed)
                {
                    inputBank.skill2.hasPressBeenClaimed=true;
                    if(!fired)
                    {
                        outer.SetNextState(new IcePulse{cancelled=true,cancelPosition=SpherePosition(),cancelDamage=9f*damageStat,cancelCrit=RollCrit(),rate=rate,cancelFacing=-GetAimRay().direction});
                        return;
                    }
                    outer.SetNextStateToMain(); return;
                }
            }
            if(!fireAnimation&&fixedAge>=1.05f/rate)
            {
                fireAnimation=true;
                PlayCrossfade(Layer,"IcePulseFire","IcePulse.playbackRate",.7f/rate,.05f);
            }
            if(!fired&&fixedAge>=1.1f/rate)
            {
                fired=true;
                var origin=SpherePosition();
                var aim=GetAimRay();
                // Aims at whatever the crosshair ray hits within 180 units, or the point 180 units
                // along it, so a shot from the offset sphere converges on the crosshair.
                var target=Util.CharacterRaycast(gameObject,aim,out var hit,180f,LayerIndex.CommonMasks.bullet,QueryTriggerInteraction.Ignore)?hit.point:aim.GetPoint(180f);
                var direction=(target-origin).normalized;
                // If the target lies behind the launch point relative to the aim, for example a
                // wall between the camera and the sphere, the plain aim direction is used so the
                // shot never flies backward.
                if(Vector3.Dot(direction,aim.direction)<=0f) direction=aim.direction;
                StopCharge();
                Util.PlaySound("Play_Blastoise_Mega_IcePulse_Fire",gameObject);
                // The sound and charge stop run on every instance, but only the authority fires,
                // and only while still alive, in mega form and not interrupted.
                if(isAuthority&&AliveMega()&&!outer.HasPendingState()) ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab=IcePulseAssets.Projectile,
                    position=origin,
                    rotation=Util.QuaternionSafeLookRotation(direction),
                    owner=gameObject,
                    damage=damageStat*9f,
                    force=0f,
                    crit=RollCrit(),
                    damageColorIndex=DamageColorIndex.Default
                });
            }
            if(isAuthority&&fixedAge>=1.75f/rate&&!outer.HasPendingState()) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Returns the launch point and moves the charge visual by the same correction, so the
        /// sphere is drawn where the projectile will start. Without the charge it falls back to the
        /// muzzle plus 1.8 forward, or to the aim origin.
        /// </summary>
        private Vector3 SpherePosition()
        {
            var charged=charge&&muzzle?muzzle.TransformPoint(chargeLocalPosition):Vector3.zero;
            var raw=charge&&muzzle?charged+charge.transform.TransformVector(sphereLocalPosition):muzzle?muzzle.position+muzzle.forward*1.8f:GetAimRay().origin;
            var origin=raw;
            if(characterBody)
            {
                // Cosine of the motor's maximum stable slope angle, or 1 without a motor, passed
                // on to the resolver.
                var cosine=characterMotor&&characterMotor.Motor?Mathf.Cos(characterMotor.Motor.MaxStableSlopeAngle*Mathf.Deg2Rad):1f;
                // The projectile collider radius is used, so the launch point is
                // resolved with the same size the projectile has.
                origin=IcePulseLaunchGeometry.Resolve(raw,characterBody.corePosition,IcePulseProjectile.Radius,cosine,IcePulsePhysicsWorld.Instance);
                var clearance=origin-characterBody.corePosition;
                // Line-of-sight check from the body core. If world geometry lies between the core
                // and the resolved point, the origin moves to the hit point plus 0.02 along its
                // normal.
                if(clearance.sqrMagnitude>1e-4f&&Physics.Raycast(characterBody.corePosition,clearance.normalized,out var geometry,clearance.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                    origin=geometry.point+geometry.normal*.02f;
            }
            // The shift is applied to the uncorrected position rather than the current one, so
            // corrections never build up from frame to frame.
            if(charge&&muzzle) charge.transform.position=charged+(origin-raw);
            return origin;
        }
        /// <summary>
        /// Repeated calls do nothing: the audio flag and nulled references prevent a second stop
        /// event or destroy.
        /// </summary>
        private void StopCharge()
        {
            if(chargeAudioPlaying) { chargeAudioPlaying=false; if(gameObject) Util.PlaySound("Stop_Blastoise_Mega_IcePulse_Charge",gameObject); }
            if(charge) UnityEngine.Object.Destroy(charge);
            charge=null;
            sphere=null;
        }
        /// <summary>
        /// Restores walk muting. If the body is still alive in mega form and the pulse layer is in
        /// one of the three pulse states, that layer fades to BufferEmpty; otherwise the animator
        /// is left alone.
        /// </summary>
        public override void OnExit()
        {
            StopCharge();
            if(movementClaimed&&characterMotor) characterMotor.muteWalkMotion=previousMuteWalk;
            var anim=GetModelAnimator();
            if(anim&&healthComponent&&healthComponent.alive&&BlastoiseForm.IsMegaForm(gameObject))
            {
                int index=anim.GetLayerIndex(Layer);
                if(index>=0)
                {
                    var state=anim.GetCurrentAnimatorStateInfo(index);
                    if(state.IsName("IcePulseStart")||state.IsName("IcePulseCharge")||state.IsName("IcePulseFire")) anim.CrossFadeInFixedTime("BufferEmpty",.1f,index);
                }
            }
            base.OnExit();
        }
        /// <summary>
        /// Only states at Skill priority or higher can interrupt the pulse.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
        /// <summary>
        /// The write order must match OnDeserialize exactly: rate, then cancelled, then the four
        /// cancel fields only when cancelled is true.
        /// </summary>
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer); writer.Write(rate); writer.Write(cancelled);
            if(cancelled) { writer.Write(cancelPosition); writer.Write(cancelDamage); writer.Write(cancelCrit); writer.Write(cancelFacing); }
        }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader); rate=reader.ReadSingle(); cancelled=reader.ReadBoolean();
            if(cancelled) { cancelPosition=reader.ReadVector3(); cancelDamage=reader.ReadSingle(); cancelCrit=reader.ReadBoolean(); cancelFacing=reader.ReadVector3(); }
        }
    }

    /// <summary>
    /// Builds the runtime charge, ghost, impact and networked projectile prefabs from the bundle
    /// plus two game effects, throwing on any missing part. Requires Load to have run first.
    /// </summary>
    internal static class IcePulseAssets
    {
        internal static GameObject Charge,Projectile,DelayEffect,ExplosionEffect,Impact;
        internal static void Create(Material particleTemplate)
        {
            Charge=Visual("BlastoiseIcePulseCharge","BlastoiseIcePulseChargeRuntime",particleTemplate);
            // IcePulse.OnEnter reads the "Sphere" child for its offset, so its presence is checked
            // here at startup.
            if(!Charge.transform.Find("Sphere")) throw new InvalidOperationException("Ice Pulse charge is missing Sphere.");
            var ghost=Visual("BlastoiseIcePulseProjectile","BlastoiseIcePulseGhost",particleTemplate);
            if(!ghost.GetComponent<RoR2.Projectile.ProjectileGhostController>()) ghost.AddComponent<RoR2.Projectile.ProjectileGhostController>();
            DelayEffect=LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/AffixWhiteDelayEffect");
            ExplosionEffect=LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/AffixWhiteExplosion");
            if(!DelayEffect||!ExplosionEffect) throw new InvalidOperationException("Ice Pulse requires the native AffixWhite delay/explosion effects.");
            Impact=Visual("BlastoiseIcePulseImpact","BlastoiseIcePulseImpactRuntime",particleTemplate);
            var impactEffect=Impact.AddComponent<EffectComponent>();
            impactEffect.applyScale=false; impactEffect.soundName="Play_Blastoise_Mega_IcePulse_Impact";
            var impactAttributes=Impact.GetComponent<VFXAttributes>();
            // The impact always spawns and is not pooled, and each instance destroys itself after
            // 2.4 s.
            impactAttributes.vfxPriority=VFXAttributes.VFXPriority.Always; impactAttributes.DoNotPool=true;
            foreach(var particle in Impact.GetComponentsInChildren<ParticleSystem>(true))
            { var main=particle.main; main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate; }
            Impact.AddComponent<DestroyOnTimer>().duration=2.4f;
            Plugin.Log.LogInfo($"ICE_PULSE_IMPACT_CONFIG priority=Always pooling=off simulation=AlwaysSimulate");
            // The source stays inactive while components are added; the clone is then activated
            // and the source destroyed.
            var source=new GameObject("IcePulseProjectileSource"); source.SetActive(false); source.layer=LayerIndex.projectile.intVal;
            source.AddComponent<NetworkIdentity>().localPlayerAuthority=false;
            source.AddComponent<TeamFilter>();
            var collider=source.AddComponent<SphereCollider>(); collider.radius=IcePulseProjectile.Radius; collider.isTrigger=true;
            var body=source.AddComponent<Rigidbody>(); body.useGravity=false; body.isKinematic=true;
            var controller=source.AddComponent<RoR2.Projectile.ProjectileController>();
            // doNotPerformImpactOnCollision leaves hit handling to IcePulseProjectile. The
            // collider radius matches IcePulseProjectile.Radius, which SpherePosition also uses.
            controller.ghostPrefab=ghost; controller.allowPrediction=false; controller.procCoefficient=.75f; controller.doNotPerformImpactOnCollision=true;
            // Sends 30 position updates per second.
            source.AddComponent<RoR2.Projectile.ProjectileNetworkTransform>().positionTransmitInterval=1f/30f;
            source.AddComponent<RoR2.Projectile.ProjectileDamage>();
            source.AddComponent<IcePulseProjectile>();
            Projectile=R2API.PrefabAPI.InstantiateClone(source,"BlastoiseIcePulseProjectileRuntime");
            Projectile.SetActive(true);
            UnityEngine.Object.Destroy(source);
            Plugin.Log.LogInfo("ICE_PULSE_ASSETS_READY charge=BlastoiseIcePulseCharge ghost=BlastoiseIcePulseProjectile nativeDelay=AffixWhite impact=BlastoiseIcePulseImpact impactLifetime=2.4 missingScripts=0 audio=none");
        }
        /// <summary>
        /// Checks a bundle visual: it must exist, have no missing scripts and contain no colliders.
        /// It then clones the visual and rebuilds every particle material on the given template.
        /// </summary>
        private static GameObject Visual(string assetName,string runtimeName,Material particleTemplate)
        {
            var source=Plugin.AnimationBundle.LoadAsset<GameObject>(assetName);
            if(!source) throw new InvalidOperationException($"Missing Ice Pulse VFX: {assetName}");
            if(source.GetComponentsInChildren<Component>(true).Any(component=>!component)) throw new InvalidOperationException($"Ice Pulse VFX contains a missing script: {assetName}");
            if(source.GetComponentsInChildren<Collider>(true).Length!=0) throw new InvalidOperationException($"Ice Pulse visual must not contain colliders: {assetName}");
            var clone=R2API.PrefabAPI.InstantiateClone(source,runtimeName,false);
            // Shared by all renderers of one clone, so a source material used by several particle
            // systems maps to one new material.
            var cache=new Dictionary<Material,Material>();
            foreach(var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                renderer.sharedMaterials=renderer.sharedMaterials.Select(original=>
                {
                    if(!original) throw new InvalidOperationException($"Missing Ice Pulse material: {assetName}");
                    // The cache check comes before the renderer-type check, so a non-particle
                    // renderer reusing an already converted material passes.
                    if(cache.TryGetValue(original,out var cached)) return cached;
                    if(!(renderer is ParticleSystemRenderer)) throw new InvalidOperationException($"Unexpected Ice Pulse renderer: {renderer.name}");
                    var material=new Material(particleTemplate) { name=$"{runtimeName}_{original.name}" };
                    material.mainTexture=original.mainTexture?original.mainTexture:Texture2D.whiteTexture;
                    material.mainTextureScale=original.mainTextureScale;
                    material.mainTextureOffset=original.mainTextureOffset;
                    if(original.HasProperty("_TintColor")) material.SetColor("_TintColor",original.GetColor("_TintColor"));
                    // Alpha-blended sources get SrcAlpha/OneMinusSrcAlpha, others additive
                    // SrcAlpha/One. With no depth write and queue 3000, they draw in the
                    // transparent pass.
                    var alphaBlended=original.name=="matIceCrystal"||original.shader&&original.shader.name.Contains("Alpha Blended");
                    material.SetFloat("_SrcBlend",(float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    material.SetFloat("_DstBlend",(float)(alphaBlended?UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha:UnityEngine.Rendering.BlendMode.One));
                    material.SetFloat("_ZWrite",0f);
                    material.renderQueue=3000;
                    cache.Add(original,material);
                    return material;
                }).ToArray();
            }
            // Ensures a VFXAttributes exists, since Create reads it from Impact.
            if(!clone.GetComponent<VFXAttributes>()) clone.AddComponent<VFXAttributes>();
            clone.SetActive(true);
            return clone;
        }
    }
}
