/*
 * Client-side presentation of the Gigantamax form: a timed HUD notice, per-turret aiming, recoil
 * and shot effects, a camera that follows an anchor in the transition effect, animator speed
 * scaling during entry, and a visual session that turns state snapshots into effects.
 * GigantamaxVisualSession.Apply receives each snapshot, spawns the transition prefab and calls
 * Update, which hides the model, starts the entry clip and installs the camera. EndTransition
 * tears these down again before the next phase is built. GigantamaxTurretPresenter receives
 * orientation and shot calls, stores them per turret, and applies them to the pivots in
 * LateUpdate.
 */
using RoR2;
using RoR2.UI;
using R2API;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace BlastoiseSurvivor
{
    /// <summary>
    /// Keeps at most one notice per HUD, refreshes it on each Show, and fades and removes it in
    /// Update.
    /// </summary>
    public sealed class GigantamaxNoticeHud : MonoBehaviour
    {
        const string Token="BLASTOISE_GMAX_NOT_ENOUGH_SPACE";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component, so
        /// Show does nothing when no enabled instance exists.
        /// </summary>
        static GigantamaxNoticeHud instance;
        readonly List<Notice> notices=new List<Notice>();
        /// <summary>
        /// Master is stored so that Update can drop the notice once the HUD's viewer moves to
        /// another master.
        /// </summary>
        sealed class Notice{internal HUD Hud;internal CharacterMaster Master;internal GameObject Root;internal HGTextMeshProUGUI Text;internal float Until;}
        /// <summary>
        /// Registers a default string and an "en" string under the same token, and Show looks that
        /// token up each time it runs.
        /// </summary>
        void Awake(){instance=this;LanguageAPI.Add(Token,"No hay espacio suficiente para Gigantamax.");LanguageAPI.Add(Token,"Not enough space for Gigantamax.","en");}
        void OnEnable(){SceneManager.activeSceneChanged+=SceneChanged;}
        /// <summary>
        /// Clearing here, and on every scene change, keeps notice objects from outliving the HUD
        /// they were parented to.
        /// </summary>
        void OnDisable(){SceneManager.activeSceneChanged-=SceneChanged;Clear();}
        void OnDestroy(){if(instance==this)instance=null;}
        void SceneChanged(Scene previous,Scene next)=>Clear();
        internal static void Show(NetworkInstanceId masterId)
        {
            if(!instance||!instance.isActiveAndEnabled)return;
            foreach(var hud in HUD.readOnlyInstanceList){
                var master=hud&&hud.localUserViewer!=null?hud.localUserViewer.cachedMaster:null;
                // Only HUDs that are alive, enabled, have a main container, and whose local
                // viewer's master has the given netId get a notice.
                if(!hud||!hud.isActiveAndEnabled||!hud.mainContainer||!master||master.netId!=masterId)continue;
                // An existing notice for this HUD is reused, so repeated calls restart its timer
                // instead of stacking text objects.
                var entry=instance.notices.Find(n=>n.Hud==hud);
                if(entry==null){
                    var root=new GameObject("GigantamaxSpaceNotice",typeof(RectTransform),typeof(CanvasRenderer),typeof(HGTextMeshProUGUI));
                    root.transform.SetParent(hud.mainContainer.transform,false);
                    var rect=(RectTransform)root.transform;
                    // Centered horizontally, 58% of the way up the container, in a 760 by 76 box.
                    rect.anchorMin=rect.anchorMax=new Vector2(.5f,.58f);rect.pivot=new Vector2(.5f,.5f);rect.sizeDelta=new Vector2(760,76);
                    var text=root.GetComponent<HGTextMeshProUGUI>();
                    text.fontSize=26;text.alignment=TextAlignmentOptions.Center;text.color=new Color(1,.92f,.72f);text.raycastTarget=false;text.enableWordWrapping=true;
                    entry=new Notice{Hud=hud,Root=root,Text=text};instance.notices.Add(entry);
                }
                // Unscaled time keeps the timer running while the game is paused. For example, a
                // notice shown at 10 s lasts until 13 s.
                entry.Master=master;entry.Text.text=Language.GetString(Token);entry.Text.alpha=1;entry.Until=Time.unscaledTime+3;
            }
        }
        void Update(){
            // Walks backwards so that RemoveAt does not skip the next entry.
            for(var i=notices.Count-1;i>=0;i--){
                var n=notices[i];
                if(!n.Hud||!n.Root||!n.Hud.isActiveAndEnabled||n.Hud.localUserViewer?.cachedMaster!=n.Master||Time.unscaledTime>=n.Until){
                    if(n.Root)Destroy(n.Root);notices.RemoveAt(i);continue;
                }
                // Alpha stays at 1 until the last second, then falls linearly; with 0.4 s left it
                // is 0.4.
                n.Text.alpha=Mathf.Clamp01(n.Until-Time.unscaledTime);
            }
        }
        void Clear(){foreach(var n in notices)if(n.Root)Destroy(n.Root);notices.Clear();}
    }

    /// <summary>
    /// With order 12000, scripts with lower order values run LateUpdate first, so the pivot poses
    /// written here come later in the frame.
    /// </summary>
    [DefaultExecutionOrder(12000)]
    public sealed class GigantamaxTurretPresenter:MonoBehaviour
    {
        /// <summary>
        /// Fifteen turrets, lettered A through O; every array is indexed by letter minus 'A'.
        /// </summary>
        readonly Transform[] pivots=new Transform[15];
        readonly Vector3[] rest=new Vector3[15];
        readonly Quaternion[] from=new Quaternion[15],to=new Quaternion[15];
        /// <summary>
        /// Latest recoil start per turret. Negative infinity makes the recoil amount 0 before any
        /// shot.
        /// </summary>
        readonly double[] recoil=new double[15];
        /// <summary>
        /// Highest shot sequence seen per turret. Older or repeated sequences are ignored, so a
        /// sequence of 0 never plays.
        /// </summary>
        readonly uint[] shots=new uint[15];
        readonly bool[] viaRest=new bool[15];
        uint orientationSequence;double orientationAt;bool initialized;

        /// <summary>
        /// Retried on every call until all fifteen pivots are found. A missing pivot returns early
        /// without setting initialized, which leaves the arrays partly filled.
        /// </summary>
        void Init(){
            if(initialized)return;
            var body=GetComponent<CharacterBody>();
            if(!body||!body.modelLocator||!body.modelLocator.modelTransform)return;
            for(var i=0;i<15;i++){
                pivots[i]=GigantamaxAssets.Find(body.modelLocator.modelTransform,$"GmaxTurret{(char)('A'+i)}");
                if(!pivots[i])return;
                rest[i]=pivots[i].localPosition;from[i]=to[i]=Quaternion.identity;recoil[i]=double.NegativeInfinity;
            }
            initialized=true;
        }
        internal void Orientations(uint sequence,Quaternion[] rotations){
            Init();
            // Rejects stale or repeated sequences and arrays that do not hold exactly fifteen
            // rotations.
            if(!initialized||sequence<=orientationSequence||rotations.Length!=15)return;
            orientationSequence=sequence;orientationAt=GigantamaxSession.Now;
            // Interpolation starts from the pivot's current rotation, so a new target never snaps
            // the turret back to the previous start.
            for(var i=0;i<15;i++){from[i]=pivots[i].localRotation;to[i]=rotations[i];}
        }
        /// <summary>
        /// Max keeps a late-arriving older time from cutting a newer recoil short.
        /// </summary>
        internal void Recoil(char id,double time){Init();int i=id-'A';if(initialized&&i>=0&&i<15)recoil[i]=Math.Max(recoil[i],time);}
        internal void Shot(char id,uint sequence,float time,Vector3 origin,Vector3 direction,bool hit,Vector3 point,Vector3 normal){
            Init();int i=id-'A';
            if(!initialized||i<0||i>=15||sequence<=shots[i])return;
            shots[i]=sequence;Recoil(id,time);
            Spawn(GigantamaxAssets.Flash,origin,Quaternion.LookRotation(direction),.4f);
            var upper=GigantamaxAssets.Upper(id);
            // Upper turrets use the big clip with the larger value; the others use the small clip.
            GigantamaxAudio.Play(upper?GigantamaxAudio.TurretBig:GigantamaxAudio.TurretSmall,origin,upper?.7f:.35f);
            if(hit){Spawn(GigantamaxAssets.Impact,point,Quaternion.LookRotation(normal),.8f);GigantamaxAudio.Play(GigantamaxAudio.TurretImpact,point,.32f);}
        }
        static void Spawn(GameObject prefab,Vector3 position,Quaternion rotation,float duration){
            // Effects are skipped when the prefab is missing or the game runs in batch mode.
            if(!prefab||Application.isBatchMode)return;
            var instance=Instantiate(prefab,position,rotation);instance.transform.localScale=Vector3.one;instance.SetActive(true);Destroy(instance,duration);
        }
        void LateUpdate(){
            Init();
            if(!initialized)return;
            // While Cannonade is true the pivots are left alone entirely, recoil included.
            if(GetComponent<GigantamaxManualControl>()?.Cannonade??false)return;
            var time=GigantamaxSession.Now;
            for(var i=0;i<15;i++){
                // Rotations are driven here only when no server is active locally, while recoil
                // below runs in either case.
                if(!NetworkServer.active){
                    if(i<9)pivots[i].localRotation=Quaternion.Slerp(from[i],to[i],Mathf.Clamp01((float)(time-orientationAt)/.1f));
                    else{
                        var now=pivots[i].localRotation;
                        var blocked=false;
                        // Turrets J to O step toward the target at 150 times deltaTime per frame,
                        // with viaRest kept per turret across frames. A candidate fails when its
                        // world direction breaks the elevation limit or the barrel check.
                        var next=GigantamaxTurretRoute.Advance((char)('A'+i),now,to[i],ref viaRest[i],150*Time.deltaTime,(current,candidate)=>{
                            if(i<9)return true;
                            if(!GigantamaxAssets.ElevationAllowed(pivots[i].parent.TransformDirection(candidate*Vector3.forward))||!GigantamaxBarrels.Allowed(pivots,i,current,candidate)){blocked=true;return false;}
                            return true;
                        });
                        // If any candidate was rejected, the turret keeps its whole current
                        // rotation for this frame.
                        pivots[i].localRotation=blocked?now:next;
                    }
                }
                // The amount is 1 at the recoil time and falls to 0 over 0.3 s. At 0.15 s it is
                // 0.5, pulling the pivot back 0.175 local units from rest.
                var amount=Mathf.Clamp01(1-(float)((time-recoil[i])/.3));
                var position=rest[i]+Vector3.back*(.35f*amount);
                // A recoiled position that the barrel check refuses is not written, so the pivot
                // keeps its last position.
                if(GigantamaxBarrels.AllowedPosition(pivots,i,position))pivots[i].localPosition=position;
            }
        }
    }

    /// <summary>
    /// Copies an anchor's pose and field of view into the rig until Freeze, then holds the last
    /// captured pose. User look, user control and the HUD are all disabled while it is the
    /// override.
    /// </summary>
    public sealed class GigantamaxCinematicCamera : MonoBehaviour, ICameraStateProvider
    {
        Transform anchor;Camera lens;CameraState final;bool frozen;
        /// <summary>
        /// The anchor's own Camera is switched off so it does not render; only its field of view is
        /// read.
        /// </summary>
        internal void Init(Transform source){anchor=source;lens=source.GetComponent<Camera>();if(lens)lens.enabled=false;}
        /// <summary>
        /// Captures the pose before dropping the anchor, so the rig's blend out starts from where
        /// the shot ended. If the anchor is already gone, the earlier final values stay.
        /// </summary>
        internal void Freeze(){if(anchor){final.position=anchor.position;final.rotation=anchor.rotation;if(lens)final.fov=lens.fieldOfView;}frozen=true;anchor=null;lens=null;}
        public void GetCameraState(CameraRigController rig,ref CameraState state)
        {
            // When not frozen and the anchor has been destroyed, the incoming state passes through
            // unchanged.
            if(!frozen&&anchor){state.position=anchor.position;state.rotation=anchor.rotation;if(lens)state.fov=lens.fieldOfView;}
            else if(frozen){state.position=final.position;state.rotation=final.rotation;state.fov=final.fov;}
        }
        public bool IsUserLookAllowed(CameraRigController rig)=>false;
        public bool IsUserControlAllowed(CameraRigController rig)=>false;
        public bool IsHudAllowed(CameraRigController rig)=>false;
    }

    /// <summary>
    /// Scales an Animator's speed by the entry factor and restores the earlier speed once entry
    /// stops or the component goes away.
    /// </summary>
    internal sealed class GigantamaxEntryPlayback:MonoBehaviour
    {
        Animator animator;float previousSpeed;bool playing;
        internal static GigantamaxEntryPlayback Begin(Animator target)
        {
            if(!target)return null;
            var playback=target.GetComponent<GigantamaxEntryPlayback>()??target.gameObject.AddComponent<GigantamaxEntryPlayback>();
            // The base speed is captured only on the first Begin of a run. A repeated Begin
            // therefore sets base times factor again rather than compounding it.
            if(!playback.playing){playback.animator=target;playback.previousSpeed=target.speed;playback.playing=true;}
            target.speed=playback.previousSpeed*GigantamaxTimeline.EntryPlayback;
            return playback;
        }
        /// <summary>
        /// Safe to call repeatedly; after the first call playing is false and nothing is touched.
        /// </summary>
        internal void Restore(){if(playing&&animator)animator.speed=previousSpeed;playing=false;}
        internal static void Restore(CharacterBody body)
        {
            if(!body||!body.modelLocator||!body.modelLocator.modelTransform)return;
            var playback=body.modelLocator.modelTransform.GetComponent<GigantamaxEntryPlayback>();
            if(playback)playback.Restore();
        }
        void LateUpdate()
        {
            if(!playing)return;
            var body=GetComponentInParent<CharacterModel>()?.body;
            var session=body?GigantamaxSession.For(body,false):null;
            // Uses the local session's phase when one exists, otherwise the networked phase for
            // the body.
            var phase=session!=null?session.Phase:GigantamaxNetwork.Phase(body);
            // Restores as soon as the body is missing, dead, or no longer Entering.
            if(!body||!body.healthComponent||!body.healthComponent.alive||phase!=GigantamaxPhase.Entering)Restore();
        }
        void OnDisable()=>Restore();
        void OnDestroy()=>Restore();
    }

    /// <summary>
    /// Owns the effects for one Gigantamax state: the transition prefab and its audio, the hidden
    /// model, the cinematic camera, entry playback and the cloud. Apply takes snapshots, Update
    /// runs every frame, and Dispose releases everything.
    /// </summary>
    internal sealed class GigantamaxVisualSession:IDisposable
    {
        GigantamaxSnapshot state;GameObject transition,cloud;GigantamaxAudio transitionAudio;CharacterModel hiddenModel;CameraRigController rig;GigantamaxCinematicCamera camera;
        /// <summary>
        /// The body whose end clip has already been started, so Update does not restart it every
        /// frame.
        /// </summary>
        NetworkInstanceId animatedBody;
        GigantamaxEntryPlayback entryPlayback;

        internal void Apply(GigantamaxSnapshot snapshot)
        {
            // A new generation or phase counts as a change, and so does the first snapshot.
            var changed=state==null||snapshot.generation!=state.generation||snapshot.phase!=state.phase;
            if(changed){
                // An Entering to Active step within one generation means the entry finished, so
                // EndTransition lets its audio play out instead of fading it.
                var completedEntry=state!=null&&state.generation==snapshot.generation&&state.phase==GigantamaxPhase.Entering&&snapshot.phase==GigantamaxPhase.Active;
                // This runs before state is replaced, so EndTransition reads the phase that is
                // ending.
                EndTransition(completedEntry);Reveal();
            }
            state=snapshot;
            if(changed&&(state.phase==GigantamaxPhase.Entering||state.phase==GigantamaxPhase.Returning)){
                var prefab=state.phase==GigantamaxPhase.Entering?GigantamaxAssets.Evolve:GigantamaxAssets.Return;
                if(prefab&&!Application.isBatchMode){
                    transition=UnityEngine.Object.Instantiate(prefab,state.position,Quaternion.Euler(0,state.yaw,0));transition.transform.localScale=Vector3.one;transition.SetActive(true);
                    // Time already spent in the phase, so a late snapshot starts the effect
                    // partway through.
                    var age=Mathf.Max(0,(float)GigantamaxSession.Now-state.started);
                    var entry=state.phase==GigantamaxPhase.Entering;
                    transitionAudio=GigantamaxAudio.Play(entry?GigantamaxAudio.Evolve:GigantamaxAudio.Return,state.position,entry?4.018f:2,null,age);
                    var rate=state.phase==GigantamaxPhase.Entering?GigantamaxTimeline.EntryPlayback:1;
                    if(state.phase==GigantamaxPhase.Entering)age=GigantamaxTimeline.AuthoredEntryAge(age);
                    // Animations jump to the matching time, entry ones using the authored time;
                    // particles are simulated ahead by age. Entry speeds are multiplied by the
                    // entry factor, while Returning keeps a rate of 1.
                    foreach(var animation in transition.GetComponentsInChildren<Animation>(true)){foreach(AnimationState child in animation){child.speed*=rate;child.time=age;animation.Sample();}}
                    foreach(var particles in transition.GetComponentsInChildren<ParticleSystem>(true)){particles.Simulate(age,false,true,true);var module=particles.main;module.simulationSpeed*=rate;particles.Play(false);}
                    foreach(var animator in transition.GetComponentsInChildren<Animator>(true))animator.speed*=rate;
                }
            }
            if(state.phase==GigantamaxPhase.Inactive||state.phase==GigantamaxPhase.ReturnBlocked)StopCloud();
            // Running Update at once applies hiding and the camera in the same frame as the
            // snapshot.
            Update();
        }
        CharacterBody Body(){
            // Resolves the master by netId on this client and yields null if it or its body is
            // absent.
            var found=ClientScene.FindLocalObject(state.master);var master=found?found.GetComponent<CharacterMaster>():null;return master?master.GetBody():null;
        }
        internal void Update()
        {
            if(state==null)return;
            var body=Body();
            if(!body||!body.modelLocator||!body.modelLocator.modelTransform)return;
            var age=Mathf.Max(0,(float)GigantamaxSession.Now-state.started);
            var giant=body.GetComponent<GigantamaxMotor>()!=null;
            if((state.phase==GigantamaxPhase.Entering||state.phase==GigantamaxPhase.Returning)){
                if(body.hasEffectiveAuthority)GigantamaxSession.Lock(body);
                // Entering hides the model from 0.07 s until the GigantamaxMotor appears.
                // Returning hides from 0.5 s while the motor remains, or until 1.1 s once it is
                // gone. At Returning age 0.8 with no motor it is hidden; at 1.2 it is shown.
                var hide=state.phase==GigantamaxPhase.Entering?(!giant&&age>=.07f):age>=.5f&&(giant||age<1.1f);
                Hide(body.modelLocator.modelTransform.GetComponent<CharacterModel>(),hide);
                if(state.phase==GigantamaxPhase.Entering){
                    if(giant&&animatedBody!=body.netId){
                        animatedBody=body.netId;
                        var animator=body.modelLocator.modelTransform.GetComponent<Animator>();
                        var clipDuration=1.26f;
                        // Falls back to 1.26 s when no clip named GmaxEvolveEnd is found.
                        if(animator)foreach(var clip in animator.runtimeAnimatorController.animationClips)if(clip.name=="GmaxEvolveEnd"){clipDuration=clip.length;break;}
                        // The normalized start is authored age minus 2.630, clamped at 0, divided
                        // by clip length. An authored age of 3.26 with a 1.26 s clip starts
                        // halfway.
                        if(animator){entryPlayback=GigantamaxEntryPlayback.Begin(animator);animator.Play("GmaxEvolveEnd",animator.GetLayerIndex("Body"),Mathf.Max(0,GigantamaxTimeline.AuthoredEntryAge(age)-2.630f)/clipDuration);}
                    }
                    // The camera is installed once per transition, only for a player-controlled
                    // body this client has authority over and only while the transition object
                    // exists.
                    if(!camera&&transition&&body.hasEffectiveAuthority&&body.isPlayerControlled){
                        rig=Util.LookUpBodyNetworkUser(body)?.localUser?.cameraRigController;
                        var anchor=GigantamaxAssets.Find(transition.transform,"GmaxCamAnchor");
                        if(rig&&anchor){
                            var provider=new GameObject("GmaxCinematicProvider");camera=provider.AddComponent<GigantamaxCinematicCamera>();camera.Init(anchor);rig.SetOverrideCam(camera,.245f);
                        }
                    }
                }
                else if(age>=.50f)StopCloud();
            } else {
                Reveal();
                // The cloud is created once per Active phase, parented to its anchor with a zeroed
                // local transform.
                if(state.phase==GigantamaxPhase.Active&&giant&&!cloud&&GigantamaxAssets.Cloud&&!Application.isBatchMode){
                    var cloudAnchor=GigantamaxAssets.Find(body.modelLocator.modelTransform,"GmaxCloudAnchor");
                    if(cloudAnchor){cloud=UnityEngine.Object.Instantiate(GigantamaxAssets.Cloud,cloudAnchor,false);cloud.transform.localPosition=Vector3.zero;cloud.transform.localRotation=Quaternion.identity;cloud.transform.localScale=Vector3.one;cloud.SetActive(true);}
                }
                if(body.hasEffectiveAuthority){
                    var machine=RoR2.EntityStateMachine.FindByCustomName(body.gameObject,"Body");
                    // Moves the body state machine out of the transition state once the phase is
                    // no longer a transition.
                    if(machine&&machine.state is GigantamaxTransitionState)machine.SetNextStateToMain();
                }
            }
        }
        /// <summary>
        /// At most one model is hidden, raised by exactly one invisibility count. Switching models
        /// reveals the previous one first, so every increment is matched by one decrement in
        /// Reveal.
        /// </summary>
        void Hide(CharacterModel model,bool hide){if(!hide){Reveal();return;}if(hiddenModel==model)return;Reveal();hiddenModel=model;if(hiddenModel)hiddenModel.invisibilityCount++;}
        void Reveal(){if(hiddenModel)hiddenModel.invisibilityCount=Mathf.Max(0,hiddenModel.invisibilityCount-1);hiddenModel=null;}
        /// <summary>
        /// Detached so its particles finish in place after emission stops, then destroyed after 2
        /// s.
        /// </summary>
        void StopCloud(){if(!cloud)return;cloud.transform.SetParent(null,true);foreach(var particles in cloud.GetComponentsInChildren<ParticleSystem>(true))particles.Stop(false,ParticleSystemStopBehavior.StopEmitting);UnityEngine.Object.Destroy(cloud,2);cloud=null;}
        void EndTransition(bool completedEntry=false)
        {
            if(transitionAudio){
                // Non-entry audio is finished; entry audio is faded with the stop event unless the
                // entry completed.
                if(state.phase!=GigantamaxPhase.Entering)transitionAudio.Finish();
                else if(!completedEntry)transitionAudio.Fade(GigantamaxAudio.StopEvolve);
            }
            transitionAudio=null;
            if(entryPlayback)entryPlayback.Restore();entryPlayback=null;animatedBody=NetworkInstanceId.Invalid;
            // The override is cleared only if the rig still uses this camera. The blend is 0.35 s
            // when leaving Entering and 0.5 s otherwise, and the provider object lives another 0.6
            // s.
            if(camera){camera.Freeze();if(rig&&rig.IsOverrideCam(camera))rig.SetOverrideCam(null,state!=null&&state.phase==GigantamaxPhase.Entering?.35f:.5f);UnityEngine.Object.Destroy(camera.gameObject,.6f);camera=null;}
            rig=null;if(transition)UnityEngine.Object.Destroy(transition);transition=null;
        }
        /// <summary>
        /// The session can be reused after this, because a null state makes the next Apply count as
        /// a change.
        /// </summary>
        public void Dispose(){Reveal();EndTransition();StopCloud();state=null;}
    }
}
