/*
 * Runs a server-side session that turns a character into a temporary giant form and back. It
 * checks eligibility, charge and space, snapshots the base body, then moves through the Entering,
 * Active, Returning, ReturnBlocked and Base phases as GigantamaxTimeline dictates each
 * FixedUpdate. Body swaps go through master.Respawn. The Generation counter acts as a token, so
 * code running after Respawn can tell whether BodyStarted (called through OnBodyStart during the
 * respawn) or an Invalidate has moved the session on. Phase changes are broadcast through
 * GigantamaxNetwork, and GigantamaxTransitionState pins the body while the phase is Entering or
 * Returning.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor {
    /// <summary>
    /// Attached to the CharacterMaster's GameObject rather than the body, so its state survives
    /// each Respawn that replaces the body.
    /// </summary>
    public sealed class GigantamaxSession : MonoBehaviour {
        /// <summary>
        /// Generation is incremented by TryBegin, AbortEntry and Invalidate. PhaseStarted and
        /// ActiveStarted are timestamps in Now time and feed the ages passed to
        /// GigantamaxTimeline.Step.
        /// </summary>
        internal GigantamaxPhase Phase; internal uint Generation, Sequence; internal double PhaseStarted, ActiveStarted;
        /// <summary>
        /// Swapping is true only while master.Respawn runs, which lets FixedUpdate tolerate a
        /// master body that differs from ExpectedBody mid-swap. VfxYaw is captured at each phase
        /// change and reused as the respawn rotation.
        /// </summary>
        internal CharacterBody ExpectedBody; internal Vector3 VfxPosition; internal float VfxYaw; internal bool Swapping, Depleted;
        /// <summary>
        /// saved is taken in TryBegin and cleared by FinishReturn, AbortEntry and Invalidate.
        /// restored makes the base-body restore in BodyStarted run at most once per session.
        /// </summary>
        CharacterMaster master; Snapshot saved; float savedCharge, savedThreshold; bool swapped, restored, activatedThisSession;
        /// <summary>
        /// nextBroadcast forces a broadcast at least once per second, and lastChargeSync spaces
        /// charge-change broadcasts at least 0.5 s apart.
        /// </summary>
        double nextBroadcast, lastChargeSync;
        float lastDamage;
        /// <summary>
        /// Safe support anchor refreshed by Observe at TryBegin and on every Active tick, then
        /// handed to return placement resolution.
        /// </summary>
        GigantamaxReturnPlacement.Anchor lastSafeSupport;
        GigantamaxReturnPlacement.Placement returnPlacement;
        GigantamaxEntryPlacement.Placement entryPlacement;
        bool entryPlacementAttempted, entryPlaced;
        bool hasReturnPlacement, returnPlaced, postPlacementFailed;
        /// <summary>
        /// Next time ReturnBlocked will retry SwapOut, always set 0.5 s ahead.
        /// </summary>
        double nextReturnRetry;
        /// <summary>
        /// Scene handle recorded at TryBegin; a ReturnBlocked session invalidates itself if the
        /// body is found in a different scene.
        /// </summary>
        int formScene;
        /// <summary>
        /// Every timestamp in the session uses this clock: server fixed time when the network
        /// manager exists, otherwise local fixed time.
        /// </summary>
        internal static double Now => NetworkManagerSystem.singleton ? NetworkManagerSystem.singleton.serverFixedTime : Time.fixedTimeAsDouble;
        /// <summary>
        /// Returns the master's existing session; one is added only when create is true and this is
        /// the server, so clients get null if none exists.
        /// </summary>
        internal static GigantamaxSession For(CharacterBody body, bool create) {
            if(!body || !body.master) return null;
            var s=body.master.GetComponent<GigantamaxSession>(); if(!s && create && NetworkServer.active) s=body.master.gameObject.AddComponent<GigantamaxSession>(); return s;
        }
        void Awake(){master=GetComponent<CharacterMaster>();}
        internal bool Owns(CharacterBody body){return body && body==ExpectedBody && master && master.GetBody()==body;}
        internal bool Busy=>Phase!=GigantamaxPhase.Base;
        /// <summary>
        /// Resolves entry placement only to answer yes or no, logging the reject reason on failure.
        /// </summary>
        internal static bool HasSpace(CharacterBody body){
            if(GigantamaxEntryPlacement.TryResolve(body,GigantamaxBody.Prefab,out _,out var reason))return true;
            Plugin.Log.LogInfo("GMAX_REJECT "+reason);return false;
        }
        /// <summary>
        /// Space reasons are the solid: and slope: prefixes plus the two exact support reasons;
        /// only these trigger a space notice to the player.
        /// </summary>
        internal static bool IsSpaceFailure(string reason)=>reason!=null&&(reason.StartsWith("solid:",StringComparison.Ordinal)||reason.StartsWith("slope:",StringComparison.Ordinal)||reason=="no-current-support"||reason=="not-grounded");
        internal bool TryBegin(CharacterBody body)=>TryBegin(body,out _);
        /// <summary>
        /// Checks readiness, body and charge before placement, so spaceRejected is true only when
        /// everything else passed and placement failed for a space reason. On success it stores and
        /// zeroes the charge, disables rain dance, bumps Generation and enters Entering.
        /// </summary>
        internal bool TryBegin(CharacterBody body,out bool spaceRejected){
            spaceRejected=false;
            if(!NetworkServer.active||Busy||!GigantamaxAssets.Ready||!GigantamaxHealth.Ready||!GigantamaxNetwork.Ready||!GigantamaxBody.Prefab)return false;
            if(!body||master.GetBody()!=body||!body.healthComponent||!body.healthComponent.alive||!GigantamaxBody.Selected(body))return false;
            var form=body.GetComponent<BlastoiseForm>();
            var charge=BlastoiseMegaCharge.For(body,true);
            // The charge must be full unless IgnoreCharge is set, and the form must be neither
            // mega nor already used.
            if(!form||form.IsMega||form.MegaUsed||charge.Mega||(!BlastoiseMegaCharge.IgnoreCharge&&!charge.Full)||!BlastoiseTransformationGate.Allows(body))return false;
            if(!GigantamaxEntryPlacement.TryResolve(body,GigantamaxBody.Prefab,out _,out var reason)){Plugin.Log.LogInfo("GMAX_REJECT "+reason);spaceRejected=IsSpaceFailure(reason);return false;}
            BlastoiseTransformationGate.CancelPrimary(body);
            // Health is saved as a fraction so it can be reapplied to a different fullHealth, e.g.
            // 150 of 300 saves 0.5. Slots are saved in the same fixed order that Slots returns.
            saved=new Snapshot{healthFraction=Mathf.Clamp01(body.healthComponent.health/body.healthComponent.fullHealth),body=body.bodyIndex,skin=body.skinIndex,time=Now,slots=Slots(body).Select(s=>new Slot{def=s.skillDef,stock=s.stock,max=s.maxStock,recharge=s.rechargeStopwatch}).ToArray()};
            savedThreshold=charge.Threshold;
            savedCharge=charge.Damage;
            charge.Damage=0f;
            lastSafeSupport=default;
            hasReturnPlacement=returnPlaced=postPlacementFailed=false;
            formScene=body.gameObject.scene.handle;
            // Seeds the safe support anchor before any Active tick, so a return right after entry
            // still has an anchor.
            GigantamaxReturnPlacement.Observe(body,BodyCatalog.GetBodyPrefab(saved.body),ref lastSafeSupport);
            var rain=body.GetComponent<RainDanceController>(); if(rain)rain.enabled=false;
            if(RainDanceAssets.Buff&&body.HasBuff(RainDanceAssets.Buff)){body.SetBuffCount(RainDanceAssets.Buff.buffIndex,0);body.RecalculateStats();}
            // Bumping Generation makes tokens captured by any earlier swap no longer current.
            Generation++;restored=swapped=Depleted=activatedThisSession=false;
            entryPlacementAttempted=entryPlaced=false;
            ExpectedBody=body;ChangePhase(GigantamaxPhase.Entering);
            return true;
        }
        /// <summary>
        /// Fixed order primary, secondary, utility, special; saved.slots indexes rely on it.
        /// </summary>
        static GenericSkill[] Slots(CharacterBody body)=>new[]{body.skillLocator.primary,body.skillLocator.secondary,body.skillLocator.utility,body.skillLocator.special};
        /// <summary>
        /// Leaving Entering restores entry animation playback. Entering, Returning and
        /// ReturnBlocked all call Lock, while Active and Base do not. Each change broadcasts and
        /// pushes the periodic broadcast one second out.
        /// </summary>
        void ChangePhase(GigantamaxPhase phase){
            if(phase!=GigantamaxPhase.Entering)GigantamaxEntryPlayback.Restore(ExpectedBody);
            // VFX position prefers the resolved physical feet and falls back to footPosition; yaw
            // comes from the character direction when present.
            Phase=phase;PhaseStarted=Now;if(ExpectedBody){VfxPosition=GigantamaxReturnPlacement.PhysicalFeet(ExpectedBody,out var feet)?feet:ExpectedBody.footPosition;VfxYaw=ExpectedBody.characterDirection?Quaternion.LookRotation(ExpectedBody.characterDirection.forward).eulerAngles.y:ExpectedBody.transform.eulerAngles.y;}
            if(phase!=GigantamaxPhase.Active&&phase!=GigantamaxPhase.Base)Lock(ExpectedBody);
            GigantamaxNetwork.Broadcast(this);nextBroadcast=Now+1;Plugin.Log.LogInfo("GMAX_PHASE master="+master.netId+" generation="+Generation+" phase="+phase);
        }
        /// <summary>
        /// Skips dead bodies. It forces the Body machine into the transition state and Weapon to
        /// Idle, then zeroes horizontal velocity but keeps the vertical part so falling continues.
        /// </summary>
        internal static void Lock(CharacterBody body){
            if(!body||!body.healthComponent||!body.healthComponent.alive)return;
            var bodyMachine=EntityStateMachine.FindByCustomName(body.gameObject,"Body");if(bodyMachine&&!(bodyMachine.state is GigantamaxTransitionState))bodyMachine.SetNextState(new GigantamaxTransitionState());
            var weapon=EntityStateMachine.FindByCustomName(body.gameObject,"Weapon");if(weapon&&!(weapon.state is Idle))weapon.SetNextState(new Idle());
            body.GetComponent<GigantamaxManualControl>()?.Cancel();body.isSprinting=false;if(body.characterMotor){body.characterMotor.moveDirection=Vector3.zero;var v=body.characterMotor.velocity;v.x=v.z=0;body.characterMotor.velocity=v;}
        }
        /// <summary>
        /// Server only. While busy it validates the body, keeps charge at zero, handles
        /// ReturnBlocked retries and applies the timeline step; afterwards, busy or not, it runs
        /// the throttled charge broadcast.
        /// </summary>
        void FixedUpdate(){if(!NetworkServer.active||!master)return;
        if(Busy){
            // A master body mismatch is tolerated only while Swapping, because Respawn replaces
            // the body mid-call.
            if(!ExpectedBody||(!Swapping&&master.GetBody()!=ExpectedBody)||!ExpectedBody.healthComponent||!ExpectedBody.healthComponent.alive){Invalidate("body-lost");return;}
            var charge=BlastoiseMegaCharge.For(ExpectedBody,false);if(charge)charge.Damage=0;
            if(Phase==GigantamaxPhase.ReturnBlocked){
                // A blocked giant that changed scene or left the map bounds is abandoned instead
                // of retried.
                if(ExpectedBody.gameObject.scene.handle!=formScene||!GigantamaxReturnPlacement.PhysicalFeet(ExpectedBody,out var live)||!Util.IsPositionWithinMapBounds(live)){
                    Invalidate("return-retry-scene-or-map");
                    return;
                }
                if(Now>=nextReturnRetry){
                    nextReturnRetry=Now+0.5;
                    SwapOut();
                }
            }
            if(Phase==GigantamaxPhase.Active&&saved!=null)GigantamaxReturnPlacement.Observe(ExpectedBody,BodyCatalog.GetBodyPrefab(saved.body),ref lastSafeSupport);
            var age=Now-PhaseStarted;
            // Step receives the phase, whether the body is swapped, the phase age and the age
            // since activation.
            switch(GigantamaxTimeline.Step(Phase,swapped,age,Now-ActiveStarted)){
                case GigantamaxStep.SwapIn:
                    // Entry placement is resolved again at swap time, since the position can
                    // change during Entering; failure aborts and refunds the charge.
                    if(!GigantamaxEntryPlacement.TryResolve(ExpectedBody,GigantamaxBody.Prefab,out var entry,out var entryReason)){AbortEntry(entryReason);return;}
                    SwapIn(entry);break;
                // Marks the session as activated, which suppresses the charge refund in
                // FinishReturn; Release lets the body leave the transition state.
                case GigantamaxStep.Activate:activatedThisSession=true;master.GetComponent<BlastoiseMegaCharge>()?.GigantamaxActivated();ActiveStarted=Now;ChangePhase(GigantamaxPhase.Active);Release();break;
                // While the cannonade is running, the return is deferred and the Return step is
                // tried again next tick.
                case GigantamaxStep.Return:if(GigantamaxCannonade.Running(ExpectedBody))break;BeginReturn();break;
                case GigantamaxStep.SwapOut:SwapOut();break;
                case GigantamaxStep.Finish:FinishReturn();break;
            }
        }
        // Broadcasts once per second with no change, at most every 0.5 s while damage changes, and
        // immediately when damage first reaches required, e.g. 99 to 100 with required 100.
        var body=master.GetBody();var bodyCharge=body?BlastoiseMegaCharge.For(body,false):null;
        float required=BlastoiseMegaCharge.RequiredFor(master),damage=bodyCharge?bodyCharge.Damage:0;
        if(Now>=nextBroadcast||(damage!=lastDamage&&Now-lastChargeSync>=.5)||(damage>=required&&lastDamage<required)){lastDamage=damage;lastChargeSync=Now;nextBroadcast=Now+1;GigantamaxNetwork.Broadcast(this);}
    }
        /// <summary>
        /// Swapping is reset in finally, so it is cleared even if Respawn throws.
        /// </summary>
        CharacterBody Respawn(Vector3 point,float yaw,bool isFootPosition=true){
            var args=new CharacterMaster.RespawnArgs{spawnBodyArgs=new CharacterMaster.SpawnBodyArgs{spawnPointPosition=point,spawnPointRotation=Quaternion.Euler(0,yaw,0),spawnPointIsFootPos=isFootPosition},ignoreMetamorphosis=true,wasRevivedMidStage=false};
            Swapping=true;try{return master.Respawn(ref args);}finally{Swapping=false;}}
        /// <summary>
        /// Captures the token and the old body, pushes a body handling config so Respawn builds the
        /// giant prefab, then checks that the session is still current after the callbacks run
        /// inside Respawn.
        /// </summary>
        void SwapIn(GigantamaxEntryPlacement.Placement placement){
            uint token=Generation;CharacterBody before=ExpectedBody;
            entryPlacement=placement;entryPlacementAttempted=entryPlaced=false;
            swapped=true;
            var config=new BodyHandlingConfig(GigantamaxBody.Prefab.GetComponent<CharacterBody>().bodyIndex,BodyHandlingPresetIndex.CharacterPickup);
            config[BodyHandlingOption.SpawnPreferState]=config[BodyHandlingOption.SkillReplacements]=config[BodyHandlingOption.StateLock]=true;
            master.PushBodyHandlingConfig(config,GigantamaxBody.Prefab,false);
            var body=Respawn(placement.root,VfxYaw,false);
            // !this covers the component being destroyed during Respawn.
            if(!this||!ReturnCallbackCurrent(token,Generation,GigantamaxPhase.Entering,Phase,saved!=null))return;
            if(!body||body==before||master.GetBody()!=body||!body.healthComponent||!body.healthComponent.alive){Invalidate("entry-native-body-changed");return;}
            ExpectedBody=body;
            // BodyStarted may already have placed the body; if verification now fails, placement
            // is attempted once more.
            if(!entryPlacementAttempted)PlaceEntry(ExpectedBody);
            else if(entryPlaced&&!GigantamaxEntryPlacement.Verify(ExpectedBody,entryPlacement,out _)){entryPlacementAttempted=false;PlaceEntry(ExpectedBody);}
            // Failed entry placement goes straight to return, which BeginReturn accepts only in
            // this swapped, attempted, unplaced Entering state.
            if(!entryPlaced){BeginReturn();return;}
            Plugin.Log.LogInfo("GMAX_ENTRY_PLACED feet="+placement.feet+" root="+ExpectedBody.transform.position);
            GigantamaxNetwork.Broadcast(this);
        }
        /// <summary>
        /// The attempted flag makes placement run at most once per attempt, whether it is reached
        /// from BodyStarted or from SwapIn.
        /// </summary>
        void PlaceEntry(CharacterBody body){
            if(entryPlacementAttempted)return;
            entryPlacementAttempted=true;
            entryPlaced=GigantamaxEntryPlacement.Apply(body,entryPlacement,out var reason);
            if(!entryPlaced){
                Plugin.Log.LogError("GMAX_ENTRY_POST_PLACEMENT "+reason+"; native safe return, no Active; restore charge once after return.");
            }
            if(!entryPlaced&&IsSpaceFailure(reason))GigantamaxNetwork.SpaceNotice(master);
        }
        /// <summary>
        /// Allowed from Active, or from Entering only after a swap whose entry placement was
        /// attempted and failed.
        /// </summary>
        internal void BeginReturn(){
            if(!NetworkServer.active||(Phase!=GigantamaxPhase.Active&&(Phase!=GigantamaxPhase.Entering||!swapped||!entryPlacementAttempted||entryPlaced)))return;
            swapped=false;ChangePhase(GigantamaxPhase.Returning);}
        /// <summary>
        /// Resolves a return spot for the saved base prefab. On failure it enters ReturnBlocked
        /// once, releases the giant to move normally and lets FixedUpdate retry every 0.5 s; on
        /// success it respawns the base body.
        /// </summary>
        void SwapOut(){
            string safetyReason="missing-snapshot";
            if(saved==null){Invalidate("return-missing-snapshot");return;}
            if(!GigantamaxReturnPlacement.TryResolve(ExpectedBody,BodyCatalog.GetBodyPrefab(saved.body),lastSafeSupport,out returnPlacement,out safetyReason,false)){
                hasReturnPlacement=false;
                if(Phase!=GigantamaxPhase.ReturnBlocked){
                    ChangePhase(GigantamaxPhase.ReturnBlocked);
                    nextReturnRetry=Now+0.5;
                    Release();
                    Plugin.Log.LogWarning("GMAX_RETURN_BLOCKED "+safetyReason+"; physical giant retained, normal damage/movement, retry=0.5s.");
                }
                return;
            }
            var wasBlocked=Phase==GigantamaxPhase.ReturnBlocked;
            uint token=Generation;CharacterBody beforeBody=ExpectedBody;GigantamaxPhase beforePhase=Phase;
            hasReturnPlacement=true;swapped=true;
            var body=Respawn(returnPlacement.root,VfxYaw,false);
            if(!this||!ReturnCallbackCurrent(token,Generation,beforePhase,Phase,saved!=null))return;
            if(!body||body==beforeBody||master.GetBody()!=body){Invalidate("return-native-body-changed");return;}
            ExpectedBody=body;
            // BodyStarted normally restores during Respawn; this covers the case where it did not.
            if(!restored)BodyStarted(body);
            // BodyStarted can itself change phase or body, so the session is checked again before
            // logging or finishing.
            if(Generation!=token||Phase!=beforePhase||ExpectedBody!=body||master.GetBody()!=body||!body.healthComponent.alive)return;
            Plugin.Log.LogInfo("GMAX_RETURN_PLACED source="+safetyReason+" feet="+returnPlacement.feet+" root="+body.transform.position+" air="+returnPlacement.air+" verified="+returnPlaced);
            // A blocked or badly placed return finishes at once instead of waiting for the
            // timeline's Finish step.
            if(wasBlocked||postPlacementFailed){FinishReturn();return;}
            GigantamaxNetwork.Broadcast(this);
        }
        /// <summary>
        /// Refunds charge only if the form never activated, rescaling the saved damage from the
        /// saved threshold to the current one.
        /// </summary>
        void FinishReturn(){
            if(!activatedThisSession&&saved!=null){var charge=master.GetComponent<BlastoiseMegaCharge>();if(charge)charge.Damage=GigantamaxChargeRules.Normalize(savedCharge,savedThreshold,charge.Threshold);}
            saved=null;ChangePhase(GigantamaxPhase.Base);Release();}
        internal static bool ReturnCallbackCurrent(uint token,uint generation,GigantamaxPhase expected,GigantamaxPhase actual,bool hasSnapshot)=>token==generation&&expected==actual&&hasSnapshot;
        /// <summary>
        /// When idle it only tracks the master's current body. While busy it handles giant arrival
        /// during Entering and the one-time base restore during a return.
        /// </summary>
        internal void BodyStarted(CharacterBody body){
            if(!Busy){if(body&&body.master==master)ExpectedBody=body;return;}
            if(!body||body.master!=master)return;ExpectedBody=body;
            if(Phase==GigantamaxPhase.Entering&&body.GetComponent<GigantamaxMotor>()){
                PlaceEntry(body);
                // The giant starts at full health regardless of the saved fraction.
                body.RecalculateStats();body.healthComponent.Networkhealth=body.healthComponent.fullHealth;
                var animator=body.modelLocator.modelTransform.GetComponent<Animator>();float clipLength=animator.runtimeAnimatorController.animationClips.First(c=>c.name=="GmaxEvolveEnd").length;
                GigantamaxEntryPlayback.Begin(animator);
                // Starts GmaxEvolveEnd at a normalized time of (authored age - 2.63) / clip
                // length, clamped at 0; e.g. age 3.63 with a 2 s clip starts at 0.5.
                animator.Play("GmaxEvolveEnd",animator.GetLayerIndex("Body"),Mathf.Max(0,GigantamaxTimeline.AuthoredEntryAge((float)(Now-PhaseStarted))-2.63f)/clipLength);}
            if(Phase==GigantamaxPhase.Returning||(Phase==GigantamaxPhase.ReturnBlocked&&hasReturnPlacement)){
                if(!body.GetComponent<GigantamaxMotor>()&&!restored&&saved!=null){
                    if(hasReturnPlacement&&!returnPlaced){
                        returnPlaced=GigantamaxReturnPlacement.Apply(body,returnPlacement,out var reason);
                        if(!returnPlaced){
                            // If applying the chosen spot fails, it resolves a fallback from the
                            // spawned body itself, passing the inverse of the original air flag.
                            if(GigantamaxReturnPlacement.TryResolve(body,body.gameObject,lastSafeSupport,out var fallback,out var fallbackReason,!returnPlacement.air)){returnPlaced=GigantamaxReturnPlacement.Apply(body,fallback,out reason);}
                            postPlacementFailed=!returnPlaced;
                            if(postPlacementFailed)Plugin.Log.LogError("GMAX_RETURN_POST_PLACEMENT "+reason+"; native base body retained, restore once, normal controls/damage; no second respawn.");
                        }
                    }
                    restored=true;
                    // Health is floored at 0.0001 so a restore never kills; e.g. fraction 0.5 with
                    // fullHealth 400 gives 200.
                    body.RecalculateStats();body.healthComponent.Networkhealth=Mathf.Max(.0001f,body.healthComponent.fullHealth*saved.healthFraction);
                    if(body.bodyIndex==saved.body){
                        var slots=Slots(body);var elapsed=Mathf.Max(0,(float)(Now-saved.time));
                        // A slot is restored only if its SkillDef matches. Elapsed time is then
                        // replayed in cooldown-sized steps until stock is full, the time is used
                        // up or 1024 steps pass; e.g. 5 s left and 3 s of cooldown runs 3 s, then
                        // up to 2 s.
                        for(int i=0;i<slots.Length;i++){var skill=slots[i];if(!skill||skill.skillDef!=saved.slots[i].def)continue;skill.stock=Mathf.Clamp(saved.slots[i].stock,0,skill.maxStock);skill.rechargeStopwatch=Mathf.Max(0,saved.slots[i].recharge);float left=elapsed;for(int n=0;n<1024&&left>0&&skill.stock<skill.maxStock;n++){float dt=Mathf.Max(.0001f,skill.cooldownRemaining),used=Mathf.Min(left,dt);skill.RunRecharge(used);left-=used;}}
                    } else Plugin.Log.LogInfo("GMAX_RETURN_NATIVE_BODY body="+body.bodyIndex+" snapshot="+saved.body+" inventory/loadout preserved");
                }
            }
            // Blocked or failed-placement returns stay unlocked so normal controls remain.
            if(Phase!=GigantamaxPhase.ReturnBlocked&&!postPlacementFailed)Lock(body);GigantamaxNetwork.Broadcast(this);
        }
        /// <summary>
        /// Only exits the transition state; any other body state is left alone.
        /// </summary>
        void Release(){
            if(!ExpectedBody)return;var bodyMachine=EntityStateMachine.FindByCustomName(ExpectedBody.gameObject,"Body");
            if(bodyMachine&&bodyMachine.state is GigantamaxTransitionState)bodyMachine.SetNextStateToMain();
        }
        /// <summary>
        /// Valid only before the swap. It refunds charge, re-enables rain dance and bumps
        /// Generation, setting Base directly so no Lock or VFX update happens.
        /// </summary>
        void AbortEntry(string reason){
            if(Phase!=GigantamaxPhase.Entering||swapped)return;
            GigantamaxEntryPlayback.Restore(ExpectedBody);
            var body=ExpectedBody;var charge=BlastoiseMegaCharge.For(body,true);
            if(charge)charge.Damage=GigantamaxChargeRules.Normalize(savedCharge,savedThreshold,charge.Threshold);
            Phase=GigantamaxPhase.Base;saved=null;Generation++;
            Release();
            var rain=body?body.GetComponent<RainDanceController>():null;if(rain)rain.enabled=true;
            GigantamaxNetwork.Broadcast(this);Plugin.Log.LogInfo("GMAX_ABORT "+reason+" charge-restored-once");
            if(IsSpaceFailure(reason))GigantamaxNetwork.SpaceNotice(master);
        }
        /// <summary>
        /// restored is set true so no later BodyStarted restores the snapshot; charge is zeroed
        /// with no refund, and the master's current body becomes ExpectedBody.
        /// </summary>
        internal void Invalidate(string reason){
            if(!NetworkServer.active)return;
            GigantamaxEntryPlayback.Restore(ExpectedBody);
            Generation++;Phase=GigantamaxPhase.Base;saved=null;restored=true;swapped=false;
            if(master){var charge=master.GetComponent<BlastoiseMegaCharge>();if(charge)charge.Damage=0;ExpectedBody=master.GetBody();GigantamaxNetwork.Broadcast(this);}
            Plugin.Log.LogInfo("GMAX_CLEANUP "+reason);
        }
        /// <summary>
        /// Creates a session only for bodies carrying BlastoiseForm or GigantamaxMotor; other
        /// bodies just update an existing one.
        /// </summary>
        internal static void OnBodyStart(CharacterBody body){
            if(!NetworkServer.active||!body||!body.master)return;
            var s=For(body,body.GetComponent<BlastoiseForm>()||body.GetComponent<GigantamaxMotor>());if(s)s.BodyStarted(body);
        }
        internal static void OnDeath(DamageReport report){
            var body=report?.victimBody;var s=body?For(body,false):null;if(s&&s.Busy)s.Invalidate("native-death");
        }
        sealed class Snapshot{internal float healthFraction;internal BodyIndex body;internal uint skin;internal double time;internal Slot[] slots;}
        struct Slot{internal SkillDef def;internal int stock,max;internal float recharge;}
    }

    /// <summary>
    /// Suspends equipment input, disables interaction and pins horizontal motion each tick. The
    /// authority exits to main once the phase is Base, Active or ReturnBlocked, reading the session
    /// on the server and the networked phase otherwise.
    /// </summary>
    public sealed class GigantamaxTransitionState : BaseState {
        InteractionDriver interaction; bool oldInteraction, suspended;
        public override void OnEnter(){base.OnEnter(); if(characterBody){characterBody.suspendEquipmentInputCount++;suspended=true;} interaction=GetComponent<InteractionDriver>(); if(interaction){oldInteraction=interaction.enabled;interaction.enabled=false;}}
        /// <summary>
        /// Equipment and interaction are restored only if the body is still alive.
        /// </summary>
        public override void OnExit(){if(characterBody&&characterBody.healthComponent&&characterBody.healthComponent.alive){if(suspended)characterBody.suspendEquipmentInputCount--;if(interaction)interaction.enabled=oldInteraction;}suspended=false;base.OnExit();}
        public override void FixedUpdate(){ base.FixedUpdate(); if(characterMotor){characterMotor.moveDirection=Vector3.zero;var v=characterMotor.velocity;v.x=v.z=0;characterMotor.velocity=v;} if(characterBody)characterBody.isSprinting=false; if(!isAuthority)return; var s=GigantamaxSession.For(characterBody,false); var phase=s?s.Phase:GigantamaxNetwork.Phase(characterBody); if(phase==GigantamaxPhase.Base||phase==GigantamaxPhase.Active||phase==GigantamaxPhase.ReturnBlocked)outer.SetNextStateToMain();}
        /// <summary>
        /// Only a death-priority interrupt can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Death;
    }

    internal static class GigantamaxReturnSpawn {
        /// <summary>
        /// With a session, ReturnBlocked counts as pending only while Swapping; without one
        /// (networked phase), any ReturnBlocked counts.
        /// </summary>
        internal static bool Pending(CharacterBody body){var s=GigantamaxSession.For(body,false);return s?(s.Phase==GigantamaxPhase.Returning||(s.Phase==GigantamaxPhase.ReturnBlocked&&s.Swapping)):GigantamaxNetwork.Phase(body)==GigantamaxPhase.Returning||GigantamaxNetwork.Phase(body)==GigantamaxPhase.ReturnBlocked;}
    }
}
