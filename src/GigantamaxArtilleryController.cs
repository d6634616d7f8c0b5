/*
 * Server-side targeting and firing for fifteen cannons on the model, lettered A to O. Start finds
 * each cannon's base, pivot and muzzle transforms. During the first 25 seconds of a session's
 * Active phase, LateUpdate retargets through Search at most every 0.2 seconds, turns each pivot
 * toward its target, fires through Fire when the cannon's clock and aim allow, and sends all
 * orientations every 0.1 seconds. Search shares the assigned counts so that cannons spread over
 * different enemies. While PauseCannonade is on, LateUpdate leaves the cannons alone, and cannons
 * 9 to 14 move only through CannonadeAim and CannonadeRecoil.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor;

/// <summary>
/// With order 11000, this LateUpdate runs after scripts that have lower execution order values.
/// </summary>
[DefaultExecutionOrder(11000)]
public sealed class GigantamaxArtilleryController : MonoBehaviour {
	/// <summary>
	/// Per-cannon state. Everything here is built in Start and then changed by LateUpdate or by the
	/// cannonade methods.
	/// </summary>
	internal sealed class Cannon {
		/// <summary>
		/// Ids run A to O, so a cannon's index is id minus 'A'.
		/// </summary>
		internal char id;
		internal Transform support,pivot,muzzle;
		internal HurtBox target;
		internal GigantamaxCannonClock clock;
		internal uint sequence;
		internal bool viaRest;
		internal Vector3 rest;
		/// <summary>
		/// Current local pivot rotation. It is stepped toward the wanted aim each frame instead of
		/// being set outright.
		/// </summary>
		internal Quaternion rotation=Quaternion.identity;
		/// <summary>
		/// Time of the last cannonade shot. Negative infinity makes the recoil fraction clamp to 0
		/// until the first shot.
		/// </summary>
		internal double recoil=double.NegativeInfinity;
	}
	CharacterBody body;
	Cannon[] cannons;
	Transform[] pivots;
	HurtBox[] candidates=Array.Empty<HurtBox>();
	/// <summary>
	/// Number of cannons aiming at each enemy. Search rebuilds it and uses it to prefer the
	/// least-covered enemies.
	/// </summary>
	readonly Dictionary<HealthComponent,int> assigned=new();
	/// <summary>
	/// Session generation the clocks were built for. A new generation rebuilds every clock.
	/// </summary>
	uint generation;
	double nextSearch,nextOrientations;
	GigantamaxTurretPresenter presenter;
	bool pausedByCannonade;double pausedAt;
	/// <summary>
	/// Pausing records the time and snapshots each pivot's rotation so that CannonadeAim continues
	/// from the real pose. Resuming pushes every clock's next shot back by the paused span, and it
	/// makes search and broadcast due at once.
	/// </summary>
	internal void PauseCannonade(bool value) {
		if(value==pausedByCannonade)return;
		double at=GigantamaxSession.Now;
		if(value)pausedAt=at;
		else if(cannons!=null){foreach(var c in cannons)if(c.clock!=null)c.clock.Next+=Math.Max(0,at-pausedAt);
			nextSearch=nextOrientations=at;}
		pausedByCannonade=value;
		if(value&&cannons!=null)foreach(var c in cannons)c.rotation=c.pivot.localRotation;
	}
	internal void CannonadeRecoil(int index) {
		// Only cannons 9 to 14 (J to O) take part in the cannonade.
		if(cannons==null||index<9||index>=15)return;
		cannons[index].recoil=GigantamaxSession.Now;
		presenter?.Recoil((char)('A'+index),GigantamaxSession.Now);
	}
	internal bool CannonadeAim(int index,Vector3 point,float deltaTime,out Transform muzzle,bool returnToRest=false) {
		muzzle=null;
		if(!pausedByCannonade||cannons==null||index<9||index>=15)return false;
		var c=cannons[index];
		muzzle=c.muzzle;
		// Recoil falls linearly from 1 at the shot to 0 after 0.3 seconds. For example, 0.15
		// seconds after a shot it is 0.5, which pulls the pivot 0.175 units back from rest.
		float recoil=Mathf.Clamp01(1-(float)(GigantamaxSession.Now-c.recoil)/.3f);
		var position=c.rest+Vector3.back*(.35f*recoil);
		if(GigantamaxBarrels.AllowedPosition(pivots,index,position))c.pivot.localPosition=position;
		var local=c.support.InverseTransformDirection(point-c.support.position);
		// ok stays false on returnToRest, so the cannon then turns toward identity. Aim is still
		// called for the requested rotation.
		bool ok=!returnToRest&&GigantamaxAssets.Aim(c.id,local,out _);
		GigantamaxAssets.Aim(c.id,local,out var requested);
		c.rotation=GigantamaxTurretRoute.Advance(c.id,c.rotation,ok?requested:Quaternion.identity,ref c.viaRest,150*deltaTime,(before,after)=>GigantamaxBarrels.Allowed(pivots,index,before,after));
		c.pivot.localRotation=c.rotation;
		// Reports ready only when the muzzle is within 8 degrees of the point, the barrel is not
		// inside world geometry, and it does not clash with other barrels.
		return ok&&Vector3.Angle(muzzle.forward,point-muzzle.position)<=8&&ExitClear(c)&&!GigantamaxBarrels.Clash(pivots,index);
	}
	void Start() {
		body=GetComponent<CharacterBody>();
		presenter=GetComponent<GigantamaxTurretPresenter>();
		// Without a body or model locator, cannons stays null, and every other method then does
		// nothing.
		if(!body||!body.modelLocator)return;
		var model=body.modelLocator.modelTransform;
		cannons=Enumerable.Range(0,15).Select(i=>new Cannon{id=(char)('A'+i),support=GigantamaxAssets.Find(model,"GmaxTurretBase"+(char)('A'+i)),pivot=GigantamaxAssets.Find(model,"GmaxTurret"+(char)('A'+i)),muzzle=GigantamaxAssets.Find(model,"GmaxMuzzle"+(char)('A'+i))}).ToArray();
		pivots=cannons.Select(c=>c.pivot).ToArray();
		// Rest positions are the starting local positions. Cannonade recoil offsets from them.
		foreach(var c in cannons)c.rest=c.pivot.localPosition;
	}
	bool Active(GigantamaxSession session) {
		if(!session||!session.Owns(body)||session.Phase!=GigantamaxPhase.Active||session.Depleted||!body.healthComponent.alive)return false;
		var machine=EntityStateMachine.FindByCustomName(gameObject,"Body");
		// Firing also needs the Body state machine to sit in GigantamaxMain with no pending state,
		// and the body must not be frozen.
		return machine&&machine.state is GigantamaxMain&&!machine.HasPendingState()&&!body.healthComponent.isInFrozenState;
	}
	void LateUpdate() {
		if(!NetworkServer.active||cannons==null||!body)return;
		var session=GigantamaxSession.For(body,false);
		if(!session||session.Phase!=GigantamaxPhase.Active||GigantamaxSession.Now-session.ActiveStarted>=25)return;
		double now=GigantamaxSession.Now;
		// Clocks are rebuilt for each session generation, and this happens even while paused. A
		// null first clock marks the first run.
		if(generation!=session.Generation||cannons[0].clock==null){
			generation=session.Generation;
			for(int i=0;i<15;i++)cannons[i].clock=new GigantamaxCannonClock(i,session.ActiveStarted);
		}
		if(pausedByCannonade)return;
		bool active=Active(session);
		if(active&&now>=nextSearch){nextSearch=now+.2;Search();}
		// When a cannon is not needed, it routes back toward identity, which is its rest
		// orientation.
		foreach(var c in cannons){var aimWanted=Quaternion.identity;bool needed=active&&Reachable(c,c.target,out aimWanted);bool blocked=false;
			var before=c.rotation;var proposed=GigantamaxTurretRoute.Advance(c.id,before,needed?aimWanted:Quaternion.identity,ref c.viaRest,150*Time.deltaTime,(current,candidate)=>{
				// Only upper cannons are limited by elevation and barrel clearance along the
				// route.
				if(!GigantamaxAssets.Upper(c.id))return true;
				if(!GigantamaxAssets.ElevationAllowed(c.support.TransformDirection(candidate*Vector3.forward))||!GigantamaxBarrels.Allowed(pivots,c.id-'A',current,candidate)){blocked=true;return false;}
				return true;});
			// A blocked step drops the target and keeps the previous rotation, so the next Search
			// picks another target.
			if(blocked){c.target=null;needed=false;proposed=before;}
			c.rotation=proposed;c.pivot.localRotation=c.rotation;
			// A shot needs the rotation within 3 degrees of the wanted aim, a still-reachable
			// target and a clear barrel. Upper cannons also need no clash and the muzzle within 3
			// degrees of the target.
			if(active&&needed&&c.clock.Ready(now)&&Quaternion.Angle(c.rotation,aimWanted)<=3&&Reachable(c,c.target,out _)&&ExitClear(c)&&(!GigantamaxAssets.Upper(c.id)||(!GigantamaxBarrels.Clash(pivots,c.id-'A')&&Vector3.Angle(c.muzzle.forward,c.target.transform.position-c.muzzle.position)<=3)))Fire(c,session,now);
		}
		// Untargeted cannons report a point 60 units along their muzzle.
		if(now>=nextOrientations){nextOrientations=now+.1;GigantamaxNetwork.Orientations(body,generation,cannons.Select(c=>c.rotation).ToArray(),cannons.Select(c=>c.target?c.target.transform.position:c.muzzle.position+c.muzzle.forward*60).ToArray());}
	}
	void Search() {
		// The radius is 60 plus the farthest muzzle's distance from the core, so it covers
		// anything within 60 of any muzzle.
		var search=new BullseyeSearch{searchOrigin=body.corePosition,searchDirection=Vector3.forward,maxAngleFilter=180,maxDistanceFilter=60+cannons.Max(c=>Vector3.Distance(c.muzzle.position,body.corePosition)),teamMaskFilter=TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),filterByLoS=false,filterByDistinctEntity=false,viewer=body,sortMode=BullseyeSearch.SortMode.Distance};
		search.RefreshCandidates();candidates=search.GetResults().Where(h=>h&&h.healthComponent&&h.healthComponent.body).ToArray();assigned.Clear();
		// Counts are reseeded from the targets that cannons keep.
		foreach(var c in cannons)if(c.target&&Reachable(c,c.target,out _))Count(c.target.healthComponent);
		foreach(var c in cannons){var visible=new Dictionary<HealthComponent,HurtBox>();
			// For each enemy, only its reachable hurt box nearest this muzzle is kept.
			foreach(var h in candidates)if(Reachable(c,h,out _)&&(!visible.TryGetValue(h.healthComponent,out var old)||(h.transform.position-c.muzzle.position).sqrMagnitude<(old.transform.position-c.muzzle.position).sqrMagnitude))visible[h.healthComponent]=h;
			// Flying enemies take priority: if any visible enemy flies, a cannon holding a ground
			// target retargets.
			bool flying=visible.Values.Any(h=>h.healthComponent.body.isFlying);var current=c.target;
			if(!current||!Reachable(c,current,out _)||current.healthComponent.body.isFlying!=flying){
				// A target that is given up while still reachable is removed from the counts.
				if(current&&Reachable(c,current,out _)&&assigned.TryGetValue(current.healthComponent,out int old))assigned[current.healthComponent]=Mathf.Max(0,old-1);
				// Ties are broken by fewest cannons assigned, then nearest, then smallest turn
				// from the muzzle, then lowest network id. Cannons are handled in order, so
				// earlier picks steer later ones.
				c.target=visible.Values.Where(h=>h.healthComponent.body.isFlying==flying).OrderBy(h=>assigned.TryGetValue(h.healthComponent,out int v)?v:0).ThenBy(h=>(h.transform.position-c.muzzle.position).sqrMagnitude).ThenBy(h=>Vector3.Angle(c.muzzle.forward,h.transform.position-c.muzzle.position)).ThenBy(h=>h.healthComponent.body.netId.Value).FirstOrDefault();
				if(c.target)Count(c.target.healthComponent);
			}}
	}
	void Count(HealthComponent h){assigned.TryGetValue(h,out int n);assigned[h]=n+1;}
	bool Reachable(Cannon cannon,HurtBox target,out Quaternion aim) {
		aim=Quaternion.identity;if(!target||!target.healthComponent||!target.healthComponent.alive||!target.healthComponent.body||target.healthComponent==body.healthComponent||!TeamMask.GetEnemyTeams(body.teamComponent.teamIndex).HasTeam(target.healthComponent.body.teamComponent.teamIndex))return false;
		// Upper cannons measure elevation and aim from their base, and the others measure from the
		// muzzle. The line-of-sight ray always starts at the muzzle.
		var toTarget=target.transform.position-cannon.muzzle.position;float distance=toTarget.magnitude;var elevationVector=GigantamaxAssets.Upper(cannon.id)?target.transform.position-cannon.support.position:toTarget;
		if(distance<=.001f||distance>60||(GigantamaxAssets.Upper(cannon.id)&&!GigantamaxAssets.ElevationAllowed(elevationVector))||!GigantamaxAssets.Aim(cannon.id,cannon.support.InverseTransformDirection(elevationVector),out aim))return false;
		return !Physics.Raycast(cannon.muzzle.position,toTarget/distance,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
	}
	/// <summary>
	/// Checks that no world geometry lies between the cannon base and its muzzle.
	/// </summary>
	static bool ExitClear(Cannon c){var from=c.support.position;var v=c.muzzle.position-from;return !Physics.Raycast(from,v.normalized,v.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);}
	internal static Vector3 Spread(Vector3 direction,float azimuth,float unit){
		// Picks a direction inside a cone of half-angle 0.02094395 radians. When unit is 0, the
		// result is exactly direction, and when unit is 1, it lies on the cone's edge. Choosing
		// the cosine linearly spreads hits evenly over the cap's area.
		float minimumCosine=Mathf.Lerp(1f,Mathf.Cos(.02094395f),unit);
		float radius=Mathf.Sqrt(Mathf.Max(0,1-minimumCosine*minimumCosine));
		return Quaternion.LookRotation(direction)*new Vector3(Mathf.Cos(azimuth)*radius,Mathf.Sin(azimuth)*radius,minimumCosine);
	}
	void Fire(Cannon cannon,GigantamaxSession session,double now){
		var muzzle=cannon.muzzle.position;
		// Upper cannons shoot straight at the target. The others shoot along their muzzle.
		var aim=Spread(GigantamaxAssets.Upper(cannon.id)?(cannon.target.transform.position-muzzle).normalized:cannon.muzzle.forward,UnityEngine.Random.value*Mathf.PI*2,UnityEngine.Random.value);
		bool hit=false;Vector3 point=default,normal=Vector3.up;
		var attack=new BulletAttack{owner=gameObject,weapon=gameObject,origin=muzzle,aimVector=aim,bulletCount=1,damage=body.damage*2.2f,isCrit=body.RollCrit(),force=0,procCoefficient=.2f,minSpread=0,maxSpread=0,maxDistance=60,radius=.15f,falloffModel=BulletAttack.FalloffModel.None,damageType=DamageType.Generic,hitMask=LayerIndex.CommonMasks.bullet,stopperMask=LayerIndex.CommonMasks.bullet,tracerEffectPrefab=null,hitEffectPrefab=null,smartCollision=true,
			filterCallback=(BulletAttack a,ref BulletAttack.BulletHit h)=>{if(!h.collider)return false;var target=h.collider.GetComponent<HurtBox>();if(target&&target.healthComponent)return target.healthComponent!=body.healthComponent&&target.healthComponent.body&&TeamMask.GetEnemyTeams(body.teamComponent.teamIndex).HasTeam(target.healthComponent.body.teamComponent.teamIndex);return h.entityObject!=gameObject;},
			hitCallback=(BulletAttack a,ref BulletAttack.BulletHit h)=>{if(h.collider){hit=true;point=h.point;normal=h.surfaceNormal;}BulletAttack.defaultHitCallback(a,ref h);return false;}};
		// The hit captured during Fire is sent with the shot, so Shot must follow Fire. The
		// sequence number rises by one with each shot.
		cannon.clock.Fired(now);cannon.sequence++;attack.Fire();GigantamaxNetwork.Shot(body,session.Generation,cannon.id,cannon.sequence,(float)now,muzzle,aim,hit,point,normal);
	}
}
