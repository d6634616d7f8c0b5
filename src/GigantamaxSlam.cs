/*
 * Runs a timed ground slam. The state takes a manual-control lock. At the impact moment the server
 * finds solid ground under the body, traces five units along the heading, and spawns an expanding
 * shock ring there along with a networked visual effect. The ring and the effect share one
 * backdated impact time, so late ticks and late-spawning clients catch up mid-animation rather
 * than starting over. The ring damages and stuns each enemy once as its edge passes them, then
 * launches any survivor upward.
 */
using EntityStates;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace BlastoiseSurvivor {
public sealed class GigantamaxSlam:BaseSkillState {
 internal const float Duration=1.5f,ImpactTime=.6f;
 Vector3 heading;
 GigantamaxManualControl control;
 float capturedDamage;
 bool critical,ownsLock,impacted;
 GigantamaxAudio roar;
 /// <summary>
 /// Flattens to the ground plane and normalizes. A zero, tiny or non-finite input falls back to the
 /// flattened fallback, and if that also fails the result is world forward. For example, (0,1,0)
 /// with fallback (3,0,4) gives (0.6,0,0.8).
 /// </summary>
 static Vector3 Horizontal(Vector3 value,Vector3 fallback){value.y=0;if(!GigantamaxAssets.Finite(value.x)||!GigantamaxAssets.Finite(value.z)||value.sqrMagnitude<.0001f){value=fallback;value.y=0;}return value.sqrMagnitude>.0001f?value.normalized:Vector3.forward;}
 /// <summary>
 /// If the lock is refused, the state does nothing else and the authority returns to main. Only the
 /// server captures damage (24 × damageStat) and rolls the crit, so the wave uses server values.
 /// </summary>
 public override void OnEnter(){base.OnEnter();if(isAuthority)heading=characterDirection?characterDirection.forward:transform.forward;heading=Horizontal(heading,characterDirection?characterDirection.forward:transform.forward);control=GetComponent<GigantamaxManualControl>();ownsLock=control&&control.Begin(this,heading,true,false);if(!ownsLock){if(isAuthority)outer.SetNextStateToMain();return;}if(NetworkServer.active){capturedDamage=damageStat*24f;critical=characterBody.RollCrit();}
 PlayAnimation("FullBody, Override","GmaxSlamArms","GmaxSlam.playbackRate",Duration);roar=GigantamaxAudio.Play(GigantamaxAudio.SlamRoar,characterBody.corePosition,1.45f,transform);}
 /// <summary>
 /// The state ends as soon as the lock is lost or the body no longer allows the move. Only the
 /// authority or the server may switch states.
 /// </summary>
 public override void FixedUpdate(){base.FixedUpdate();if(!ownsLock||!GigantamaxManualControl.BodyAllows(characterBody,!NetworkServer.active&&!characterBody.hasEffectiveAuthority,false)){if(isAuthority||NetworkServer.active)outer.SetNextStateToMain();return;}
 // The impact time is backdated by the overshoot past ImpactTime. If this first runs at fixedAge
 // 0.62, impactAt is now − 0.02, and the ring starts 0.02 s into its growth. The effect carries
 // the same time in genericFloat.
 if(NetworkServer.active&&!impacted&&fixedAge>=ImpactTime){impacted=true;Vector3 feet,end;if(GigantamaxSlamGround.Support(characterBody,out feet)&&GigantamaxAreaGeometry.Trace(feet,feet+heading*5,5,3,out end)){double impactAt=GigantamaxSession.Now-Mathf.Max(0,fixedAge-ImpactTime);new GameObject("BlastoiseGmaxSlamWave").AddComponent<GigantamaxSlamWave>().Begin(characterBody,end,capturedDamage,critical,impactAt);Vector3 origin=feet;origin.y=end.y;EffectManager.SpawnEffect(GigantamaxAssets.Slam,new EffectData{origin=origin,rotation=Quaternion.LookRotation(heading),scale=1,genericFloat=(float)impactAt},true);}}
 if(isAuthority&&fixedAge>=Duration)outer.SetNextStateToMain();}
 /// <summary>
 /// The roar is cut only on an early exit. The lock and the pose are released only if this state
 /// owned the lock.
 /// </summary>
 public override void OnExit(){if(roar&&fixedAge<Duration)roar.Finish();if(ownsLock){control?.End(this);PlayCrossfade("FullBody, Override","BufferEmpty",.05f);}base.OnExit();}
 public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Death;
 /// <summary>
 /// The heading chosen on the authority is written here so other peers can read it in
 /// OnDeserialize.
 /// </summary>
 public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(heading);}
 public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);heading=reader.ReadVector3();}
}
internal static class GigantamaxSlamGround {
 internal static bool Support(CharacterBody body,out Vector3 feet) {
  feet=Vector3.zero;
  if(!body)return false;
  Vector3 projected;
  if(!GigantamaxReturnPlacement.PhysicalFeet(body,out projected))return false;
  RaycastHit hit;
  // The projected feet must have a surface close by, or the slam has no ground and spawns nothing.
  if(!GigantamaxAreaGeometry.Surface(projected,.25f,2,out hit))return false;
  feet=hit.point;
  return true;
 }
}
public sealed class GigantamaxSlamWave:MonoBehaviour {
 internal const float Lifetime=.45f;
 /// <summary>
 /// The radius fraction starts at 0.08 and rises steeply, then flattens as it nears 1.
 /// </summary>
 static readonly AnimationCurve Ring=new AnimationCurve(new Keyframe(0,.08f,2.6f,2.6f),new Keyframe(1,1,.2f,.2f));
 CharacterBody attacker;
 CharacterMaster master;
 TeamIndex team;
 Vector3 center;
 /// <summary>
 /// previous starts just below zero, so on the first tick Crossed accepts targets at distance 0.
 /// </summary>
 float damage,previous=-.001f;
 bool critical;
 double started;
 int scene;
 readonly HashSet<HealthComponent> hit=new HashSet<HealthComponent>();
 /// <summary>
 /// Scales the curve to a 15-unit ring over Lifetime: 1.2 units at time 0 and 15 units at 0.45 s or
 /// later.
 /// </summary>
 internal static float Radius(float time)=>15*Ring.Evaluate(Mathf.Clamp01(time/Lifetime));
 /// <summary>
 /// True when the target lies between the last radius (floored at 0) and the current one. This way
 /// each band is tested once, even if frames skip.
 /// </summary>
 internal static bool Crossed(float distance,float before,float current)=>distance>=Mathf.Max(0,before)&&distance<=current;
 /// <summary>
 /// Ticks immediately so targets inside the starting radius are hit on the spawn frame.
 /// </summary>
 internal void Begin(CharacterBody owner,Vector3 origin,float amount,bool crit,double impactAt){attacker=owner;master=owner.master;team=owner.teamComponent.teamIndex;center=origin;damage=amount;critical=crit;started=impactAt;scene=gameObject.scene.handle;Tick();}
 void FixedUpdate(){Tick();}
 void Tick(){
  // The wave removes itself if it is not on the server, if there is no run, or if the active scene
  // changed since it was created.
  if(!NetworkServer.active||!Run.instance||scene!=SceneManager.GetActiveScene().handle){Destroy(gameObject);return;}
  float elapsed=Mathf.Max(0,(float)(GigantamaxSession.Now-started)),radius=Radius(elapsed);
  // The hit set ensures each health component is struck at most once per wave.
  foreach(var body in CharacterBody.readOnlyInstancesList.ToArray()){var health=body?body.healthComponent:null;if(!health||!health.alive||hit.Contains(health)||body==attacker||!body.teamComponent)continue;Vector3 support;float distance;if(!TeamMask.GetEnemyTeams(team).HasTeam(body.teamComponent.teamIndex)||!GigantamaxAreaGeometry.Contact(body,center,15,3,out support,out distance)||!Crossed(distance,previous,radius))continue;hit.Add(health);Hit(health,body,support);}
  previous=radius;if(elapsed>=Lifetime)Destroy(gameObject);
 }
 void Hit(HealthComponent health,CharacterBody victim,Vector3 support){
  // Falls back to the master's current body when the original attacker object is gone.
  var attackerObject=attacker?attacker.gameObject:master&&master.GetBody()?master.GetBody().gameObject:null;
  var info=new DamageInfo{attacker=attackerObject,inflictor=gameObject,damage=damage,crit=critical,procCoefficient=1,force=Vector3.zero,position=support,damageType=DamageType.Stun1s};
  health.TakeDamage(info);
  // Only targets still alive whose damage was not rejected are knocked up.
  if(health&&health.alive&&!info.rejected)Launch(health,victim);
  if(health&&GlobalEventManager.instance){GlobalEventManager.instance.OnHitEnemy(info,health.gameObject);GlobalEventManager.instance.OnHitAll(info,health.gameObject);}
 }
 static void Launch(HealthComponent health,CharacterBody body){
  if(body.bodyFlags.HasFlag(CharacterBody.BodyFlags.IgnoreKnockup)||body.bodyFlags.HasFlag(CharacterBody.BodyFlags.IgnoreKnockback))return;
  float gravity=Physics.gravity.y;
  var motor=body.characterMotor;
  // Bodies with gravity off are never launched. Otherwise the motor's custom or scaled gravity is
  // used, times its multiplier.
  if(motor){if(!motor.useGravity)return;gravity=(motor.useCustomGravity?motor.CustomGravity:gravity*motor.gravityScale)*motor.gravityMultiplier;}
  var physics=body.GetComponent<IPhysMotor>();var rigidbody=body.GetComponent<Rigidbody>();
  if(!motor&&rigidbody&&rigidbody.isKinematic)return;
  float mass=physics!=null?physics.mass:rigidbody&&!rigidbody.isKinematic?rigidbody.mass:0;
  if(mass<=0||!GigantamaxAssets.Finite(mass)||!GigantamaxAssets.Finite(gravity)||Mathf.Abs(gravity)<.001f)return;
  var force=PhysForceInfo.Create();
  // The impulse equals mass × sqrt(2·|g|·3), the speed that reaches 3 units of height. With g =
  // −30 that is sqrt(180) ≈ 13.4 per unit of mass.
  force.force=Vector3.up*(Mathf.Sqrt(2*Mathf.Abs(gravity)*3)*mass);
  force.ignoreGroundStick=true;
  force.respectKnockupImmune=true;
  health.TakeDamageForce(force);
 }
}
public sealed class GigantamaxSlamEffect:MonoBehaviour{
 void Start(){
  // Seconds since impact, clamped to the effect's 2.7 s life. Particles are then fast-forwarded by
  // this amount.
  var effect=GetComponent<EffectComponent>();if(!effect||effect.effectData==null)return;float elapsed=Mathf.Clamp((float)(GigantamaxSession.Now-effect.effectData.genericFloat),0,2.7f);
  foreach(var ps in GetComponentsInChildren<ParticleSystem>(true)){ps.Simulate(elapsed,false,true,false);ps.Play(false);}
  var center=GigantamaxAssets.Find(transform,"Contact");
  // The screen shake runs only within 0.6 s of impact, and it is advanced by the time already
  // elapsed.
  if(center&&elapsed<.6f){var shake=center.gameObject.AddComponent<ShakeEmitter>();shake.shakeOnStart=false;shake.shakeOnEnable=false;shake.duration=.6f;shake.radius=60;shake.wave.amplitude=3;shake.wave.frequency=18;shake.amplitudeTimeDecay=true;shake.StartShake();shake.ManualUpdate(elapsed);}
  // The object is destroyed after the rest of the 2.7 s lifetime, never sooner than 0.01 s.
  Destroy(gameObject,Mathf.Max(.01f,2.7f-elapsed));
 }
}
}
