/*
 * Fires a projectile that the server moves forward as a sphere until it bursts on the first world
 * surface or enemy hurtbox it meets, leaving a delayed blast behind. IcePulseProjectile.Impact
 * creates an IcePulseBlast, which deals a small immediate hit near its center and slows everything
 * in its wider radius. Two seconds later it damages every enemy in that radius not hidden behind
 * world geometry. Each delayed hit that the server reports as dealt goes to IcePulseFreeze.
 * IcePulseFreeze either queues IcePulseFrozenState on the victim's own state machine or, when
 * another peer has authority, uses the native SetStateOnHurt freeze. IcePulseLaunchGeometry
 * separately lifts a spawn point clear of the ground under it through the IIcePulseLaunchWorld
 * queries, which IcePulsePhysicsWorld answers with Unity physics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor
    {
    /// <summary>
    /// One contact from a world query: collider instance id, contact point, surface normal (zero
    /// when an overlap found the center on or inside the collider), and the distance between point
    /// and query center.
    /// </summary>
    internal readonly struct IcePulseSurface {
        internal readonly int Id; internal readonly Vector3 Point, Normal; internal readonly float Distance;
        internal IcePulseSurface(int id, Vector3 point, Vector3 normal, float distance){Id=id;Point=point;Normal=normal;Distance=distance;}
    }
    /// <summary>
    /// Resolve reaches the world only through these three queries, so any implementation can stand
    /// in; IcePulsePhysicsWorld answers them with Unity physics.
    /// </summary>
    internal interface IIcePulseLaunchWorld {
        IcePulseSurface[] Overlap(Vector3 center, float radius);
        IcePulseSurface[] SweepDown(Vector3 center, float radius, float distance);
        bool Blocked(Vector3 from, Vector3 to);
    }
    internal static class IcePulseLaunchGeometry {
        /// <summary>
        /// Margin pads the query radius so surfaces just outside the sphere still count; MaxLift
        /// caps the total vertical lift and MaxIterations the number of refinement passes.
        /// </summary>
        internal const float Margin=0.05f, MaxLift=4.06f; private const float Tolerance=0.0001f; internal const int MaxIterations=8;
        /// <summary>
        /// A surface supports the sphere only when its normal is at least as upright as slopeCos
        /// allows and points upward at all; with slopeCos 0.7 a normal y of 0.6 is too steep, and a
        /// zero normal, wall or ceiling always fails.
        /// </summary>
        private static bool Support(IcePulseSurface surface, float slopeCos)
        {
            return surface.Normal.y >= slopeCos && surface.Normal.y > Tolerance;
        }
        /// <summary>
        /// Returns a lifted copy of authored only when every step checks out, and authored
        /// unchanged otherwise: a blocked line from core, any penetrating or unsupported overlap, a
        /// lift beyond MaxLift, a non-finite value, or no result within MaxIterations.
        /// </summary>
        internal static Vector3 Resolve(Vector3 authored, Vector3 core, float radius, float slopeCos, IIcePulseLaunchWorld world)
        {
            // With no overlap inside radius plus Margin there is nothing to lift off, so the
            // authored point stands.
            if(world.Blocked(core,authored)) return authored; float margin=radius+Margin; var original=world.Overlap(authored,margin); if(original.Length==0) return authored;
            // A distance at or below Tolerance means the center sits on or inside a collider,
            // where no usable normal exists.
            foreach(IcePulseSurface surface in original)if(surface.Distance<=Tolerance||!Support(surface,slopeCos))return authored; // Never penetrate across unsupported or wrong-side surfaces.
            Vector3 candidate=authored;
            // Each pass finds the largest vertical lift that pushes every too-close surface out to
            // the padded margin, because raising the center by d adds d times normal y to its
            // distance from a plane. With radius 2.03 the margin is 2.08, so a flat floor at 1.5
            // needs 0.58 and a slope with normal y 0.8 at 2.0 needs 0.08/0.8 = 0.1; the larger
            // wins.
            for(int n=0;n<MaxIterations;n++){float required=0f;foreach(var surface in world.Overlap(candidate,margin)){if(surface.Distance>=margin-Tolerance)continue;if(surface.Distance<=Tolerance||!Support(surface,slopeCos))return authored;required=Mathf.Max(required,(margin-surface.Distance)/surface.Normal.y);}
                // Once nothing is too close, the candidate must clear the unpadded radius and have
                // clear lines from both core and authored. The downward sweep over the lift may
                // then hit only supporting surfaces that match an original collider on the same
                // plane, so the lift never lands on geometry the authored sphere was not touching.
                // The overlap check before it means the sweep starts with no initial contacts.
                if(required<=Tolerance){float lift=candidate.y-authored.y; if(world.Overlap(candidate,radius).Length!=0||world.Blocked(core,candidate)||world.Blocked(authored,candidate))return authored; if(lift>Tolerance)foreach(var hit in world.SweepDown(candidate,radius,lift)){if(!Support(hit,slopeCos))return authored;bool matched=false;foreach(var o in original)if(hit.Id==o.Id&&Vector3.Dot(hit.Normal,o.Normal)>=0.9999f&&Mathf.Abs(Vector3.Dot(hit.Point-o.Point,o.Normal))<=Tolerance){matched=true;break;}if(!matched)return authored;}return candidate;}
                // Lifts are measured from authored, not stacked: the next candidate is authored
                // raised by the current lift plus the new requirement, e.g. 0.58 then 0.02 gives
                // 0.60. Anything over 4.06 or non-finite is rejected.
                float distance=candidate.y-authored.y+required; if(float.IsNaN(distance)||float.IsInfinity(distance)||distance>MaxLift)return authored; candidate=authored+Vector3.up*distance;}return authored;
        }
    }
    /// <summary>
    /// Answers the launch queries against the world layer, counting trigger colliders as well.
    /// </summary>
    internal sealed class IcePulsePhysicsWorld : IIcePulseLaunchWorld {
        internal static readonly IcePulsePhysicsWorld Instance=new IcePulsePhysicsWorld();
        public IcePulseSurface[] Overlap(Vector3 center, float radius)
        {
            var surfaces=new List<IcePulseSurface>();
            foreach(var collider in Physics.OverlapSphere(center,radius,LayerIndex.world.mask,QueryTriggerInteraction.Collide)){
                // When the center lies inside a collider, ClosestPoint returns the center itself,
                // so the distance is near zero, the normal stays zero, and Resolve treats that
                // contact as penetration.
                Vector3 point=collider.ClosestPoint(center); Vector3 delta=center-point; float distance=delta.magnitude;
                surfaces.Add(new IcePulseSurface(collider.GetInstanceID(),point,distance>0.0001f?delta/distance:Vector3.zero,distance));}
            return surfaces.ToArray();
        }
        public IcePulseSurface[] SweepDown(Vector3 center,float radius,float distance)
        {
            // Every hit along the downward cast is reported, in no set order, with the cast's own
            // point, normal and travel distance.
            var hits=Physics.SphereCastAll(center,radius,Vector3.down,distance,LayerIndex.world.mask,QueryTriggerInteraction.Collide);var result=new IcePulseSurface[hits.Length];
            for(int i=0;i<hits.Length;i++)result[i]=new IcePulseSurface(hits[i].collider.GetInstanceID(),hits[i].point,hits[i].normal,hits[i].distance);
            return result;
        }
        public bool Blocked(Vector3 from,Vector3 to)
        {
            Vector3 delta=to-from;
            // A segment shorter than about 0.0001 units counts as unblocked, which also keeps
            // normalized away from a zero vector.
            return delta.sqrMagnitude>0.00000001f&&Physics.Raycast(
                from,
                delta.normalized,
                delta.magnitude,
                LayerIndex.world.mask,
                QueryTriggerInteraction.Collide
            );
        }
    }
    /// <summary>
    /// Server-side area blast left where a projectile burst; it waits Delay seconds, deals its main
    /// damage, then destroys itself.
    /// </summary>
    public sealed class IcePulseBlast : MonoBehaviour {
        /// <summary>
        /// Radius bounds the slow and the delayed hit; the immediate hit reaches only 1.6 units and
        /// is scaled by ImmediateDamageFactor, so a damage of 3 gives 4 there.
        /// </summary>
        private const float Radius=20f, Delay=2f, ImmediateDamageFactor=1.3333334f;
        private GameObject owner; private TeamIndex team; private float damage,timer; private bool crit,detonated;
        /// <summary>
        /// activeVictim and activeDamage are set only while DamageTarget runs TakeDamage, letting
        /// DamageReported pick out the report for that one hit.
        /// </summary>
        private DamageInfo activeDamage; private HealthComponent activeVictim;private bool positiveReport;

        /// <summary>
        /// Does nothing on clients. The impact effect faces the shooter, falling back to
        /// Vector3.back when no direction is given. Targets within 1.6 units take an immediate
        /// non-crit hit with no proc, and everyone within the full radius gets Slow50 for Delay,
        /// the same length as the wait before detonation. A target hit immediately can be hit again
        /// by the delayed blast.
        /// </summary>
        internal static void Create(Vector3 center,GameObject owner,TeamIndex team,float damage,bool crit,Vector3 towardsShooter)
        {
            if(!NetworkServer.active)return;
            var blast=new GameObject("BlastoiseIcePulseDelayedBlast"){transform={position=center}}.AddComponent<IcePulseBlast>();
            blast.owner=owner;blast.team=team;blast.damage=damage;blast.crit=crit;
            EffectManager.SpawnEffect(IcePulseAssets.Impact,new EffectData{origin=center,scale=1,rotation=Util.QuaternionSafeLookRotation(towardsShooter.sqrMagnitude>0.0001f?towardsShooter:Vector3.back)},true);
            EffectManager.SpawnEffect(IcePulseAssets.DelayEffect,new EffectData{origin=center,scale=Radius},true);
            foreach(var target in blast.Targets(1.6f))blast.DamageImmediate(target.Key,target.Value);
            foreach(var target in blast.Targets(Radius))if(target.Key&&target.Key.alive&&target.Key.body)
                target.Key.body.AddTimedBuff(RoR2Content.Buffs.Slow50,Delay);
        }

        /// <summary>
        /// Collects each enemy HealthComponent once, keyed to the hurtbox point nearest the center,
        /// skipping the owner, dead or teamless bodies, allies and non-enemy teams. Any target
        /// whose point is cut off by world geometry is also skipped; triggers are ignored for that
        /// line.
        /// </summary>
        private Dictionary<HealthComponent,Vector3> Targets(float radius)
        {
            Vector3 pos=transform.position;var result=new Dictionary<HealthComponent,Vector3>();TeamMask enemies=TeamMask.GetEnemyTeams(team);
            foreach(var collider in Physics.OverlapSphere(pos,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
            {
                var hurtbox=collider.GetComponent<HurtBox>();var health=hurtbox?hurtbox.healthComponent:null;
                if(!health||!health.alive||health.gameObject==owner||!health.body||!health.body.teamComponent)continue;
                TeamIndex victim=health.body.teamComponent.teamIndex;
                if(victim==team||!enemies.HasTeam(victim))continue;
                Vector3 point=collider.ClosestPoint(pos);
                if((point-pos).sqrMagnitude>radius*radius)continue; // ClosestPoint is only a target, not a ray origin.
                if(Physics.Linecast(pos,point,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;
                // A body with several hurtboxes is kept once, at whichever point is nearest.
                if(!result.TryGetValue(health,out Vector3 existing)||(point-pos).sqrMagnitude<(existing-pos).sqrMagnitude)result[health]=point;
            }
            return result;
        }

        private void FixedUpdate()
        {
            if(!NetworkServer.active||detonated)return;
            // detonated stops a second detonation in further fixed steps before Destroy takes
            // effect at the end of the frame.
            timer+=Time.fixedDeltaTime;if(timer<Delay)return;
            detonated=true;
            EffectManager.SpawnEffect(IcePulseAssets.ExplosionEffect,new EffectData{origin=transform.position,scale=Radius},true);
            // Destroy sits in finally so the blast object is removed even when one target's damage
            // throws and the loop stops early.
            try{foreach(var target in Targets(Radius))DamageTarget(target.Key,target.Value);}
            finally{Destroy(gameObject);}
        }

        /// <summary>
        /// Deals the delayed hit and freezes the victim only if the server reports damage dealt by
        /// this exact DamageInfo; a rejected or zero hit still runs the on-hit events but never
        /// freezes.
        /// </summary>
        private void DamageTarget(HealthComponent health,Vector3 point)
        {
            if(!health||!health.alive)return;
            var info=new DamageInfo{attacker=owner,inflictor=gameObject,damage=damage,crit=crit,procCoefficient=0.75f,force=Vector3.zero,position=point,damageType=DamageType.Generic};
            // The handler is attached just around TakeDamage and detached in finally, so reports
            // from other hits cannot set positiveReport and an exception never leaves it
            // subscribed.
            activeVictim=health;activeDamage=info;positiveReport=false;GlobalEventManager.onServerDamageDealt+=DamageReported;
            bool actuallyDamaged;
            try{health.TakeDamage(info);actuallyDamaged=positiveReport&&!info.rejected;}
            finally{GlobalEventManager.onServerDamageDealt-=DamageReported;activeDamage=null;activeVictim=null;positiveReport=false;}
            // The victim is checked again because this hit may have killed it.
            if(actuallyDamaged&&health&&health.alive)IcePulseFreeze.Apply(health);
            if(GlobalEventManager.instance&&health)
            {
                GlobalEventManager.instance.OnHitEnemy(info,health?health.gameObject:null);
                GlobalEventManager.instance.OnHitAll(info,health?health.gameObject:null);
            }
        }

        /// <summary>
        /// The immediate hit has procCoefficient 0 and never leads to a freeze, though it still
        /// passes through the on-hit events.
        /// </summary>
        private void DamageImmediate(HealthComponent health,Vector3 point)
        {
            if(!health||!health.alive)return;
            var info=new DamageInfo{attacker=owner,inflictor=gameObject,damage=damage*ImmediateDamageFactor,crit=false,procCoefficient=0,force=Vector3.zero,position=point,damageType=DamageType.Generic};
            health.TakeDamage(info);
            if(GlobalEventManager.instance&&health)
            {
                GlobalEventManager.instance.OnHitEnemy(info,health.gameObject);
                GlobalEventManager.instance.OnHitAll(info,health.gameObject);
            }
        }

        private void DamageReported(DamageReport report)
        {
            // Reference comparison on both victim and DamageInfo ties the report to the current
            // TakeDamage call.
            if(report!=null&&report.victim==activeVictim&&report.damageInfo==activeDamage&&!report.damageInfo.rejected&&report.damageDealt>0)positiveReport=true;
        }

        /// <summary>
        /// Unsubscribing again covers destruction while a hit is in flight; removing a handler that
        /// is not attached does nothing.
        /// </summary>
        private void OnDestroy()
        {
            GlobalEventManager.onServerDamageDealt-=DamageReported;
            activeDamage=null;activeVictim=null;
        }
    }

    /// <summary>
    /// Freeze state whose length and boss flag travel with it over the network;
    /// IcePulseFreeze.Apply creates it with the scaled duration.
    /// </summary>
    public sealed class IcePulseFrozenState:FrozenState {
        public float seconds=3f; public bool suppressExecute;
        /// <summary>
        /// seconds is copied into freezeDuration before base.OnEnter runs, and only the authority
        /// idles the victim's other state machines.
        /// </summary>
        public override void OnEnter(){freezeDuration=seconds;base.OnEnter();SuppressBossExecution();if(isAuthority)IcePulseFreeze.IdleAuxiliaries(characterBody,outer);}
        /// <summary>
        /// Once the body is a boss, or the state was queued with the flag, the health component's
        /// frozen flag is cleared; FixedUpdate repeats this before the base update every tick so
        /// the flag stays off throughout the freeze.
        /// </summary>
        private void SuppressBossExecution(){suppressExecute=suppressExecute||IcePulseFreeze.IsBoss(characterBody);if(suppressExecute&&healthComponent&&healthComponent.isInFrozenState)healthComponent.isInFrozenState=false;}
        public override void FixedUpdate(){SuppressBossExecution();base.FixedUpdate();}
        /// <summary>
        /// The two extra fields follow the base payload, and OnDeserialize must read them back in
        /// the same order and types.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(seconds);writer.Write(suppressExecute);}
        public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);seconds=reader.ReadSingle();suppressExecute=reader.ReadBoolean();}
    }

    /// <summary>
    /// Decides whether a damaged body can be frozen and by which route, logging each distinct
    /// outcome once.
    /// </summary>
    internal static class IcePulseFreeze {
        /// <summary>
        /// Holds every key already printed for as long as the static set lives, so a repeat of the
        /// same body, reason and machine state is not logged again.
        /// </summary>
        private static readonly HashSet<string> logged=new HashSet<string>();
        internal static bool IsBoss(CharacterBody body)
        {
            if(!body)return false;
            if(body.isBoss)return true;
            // Besides the isBoss flag, a body counts as a boss when its master belongs to the
            // teleporter boss group's combat squad; with no teleporter that check is false.
            var tele=TeleporterInteraction.instance;var group=tele?tele.bossGroup:null;return group&&group.combatSquad&&body.master&&group.combatSquad.ContainsMember(body.master);
        }
        /// <summary>
        /// Bodies whose names start with one of these prefixes may fall back to their Body state
        /// machine when SetStateOnHurt offers no target.
        /// </summary>
        private static bool MappedBody(CharacterBody body)
        {
            return body&&(body.name.StartsWith("TitanBody",StringComparison.Ordinal)||body.name.StartsWith("BeetleQueen2Body",StringComparison.Ordinal)||body.name.StartsWith("ClayBossBody",StringComparison.Ordinal)||body.name.StartsWith("GrandParentBody",StringComparison.Ordinal)||body.name.StartsWith("MegaConstructBody",StringComparison.Ordinal)||body.name.StartsWith("VultureHunterBody",StringComparison.Ordinal));
        }
        private static void Log(CharacterBody body,string reason,EntityStateMachine machine=null,bool accepted=false)
        {
            EntityState current=machine?machine.state:null;
            string state=(machine?machine.customName:"none")
                +" current="+(current!=null?current.GetType().FullName:"null")
                +" priority="+(current!=null?current.GetMinimumInterruptPriority().ToString():"none")
                +" pending="+(machine&&machine.HasPendingState()).ToString();
            // The key holds the machine name, current state type, interrupt priority and pending
            // flag, so the same reason with a different state is logged anew.
            string key=(body?body.name:"missing-body")+" reason="+reason+" machine="+state;
            if(!logged.Add(key))return;
            if(accepted)Plugin.Log.LogInfo("ICE_PULSE_FREEZE_ACCEPTED "+key);
            else Plugin.Log.LogWarning("ICE_PULSE_FREEZE_SKIP "+key);
        }
        /// <summary>
        /// A machine qualifies only if it sits on the body's own object, is running and networked,
        /// is not in one of the listed spawn or death states, and can be interrupted at Death
        /// priority. A MegaConstructBody Body machine with a pending state is refused because that
        /// state cannot be inspected.
        /// </summary>
        private static bool Compatible(CharacterBody body,EntityStateMachine machine)
        {
            if(!machine||machine.gameObject!=body.gameObject){Log(body,"missing-or-foreign-machine",machine);return false;}
            if(machine.state==null||!machine.networker||!machine.networkIdentity||machine.networkIndex<0){Log(body,"uninitialized-or-unnetworked-machine",machine);return false;}
            EntityState state=machine.state;
            if(state is GenericCharacterDeath || state is EntityStates.Halcyonite.DeathState || state is EntityStates.Halcyonite.SpawnState ||
                state is EntityStates.TitanMonster.SpawnState || state is EntityStates.BeetleQueenMonster.SpawnState || state is EntityStates.BeetleGuardMonster.SpawnState ||
                state is EntityStates.ClayBoss.SpawnState || state is EntityStates.ClayBoss.DeathState ||
                state is EntityStates.GrandParentBoss.SpawnState || state is EntityStates.GrandParentBoss.DeathState ||
                state is EntityStates.MegaConstruct.Spawn || state is EntityStates.MegaConstruct.FallingDeath ||
                state is EntityStates.VultureHunter.DeathExplodeAirState){Log(body,"protected-state",machine);return false;}
            if(body.name.StartsWith("MegaConstructBody",StringComparison.Ordinal)&&machine.customName=="Body"&&machine.HasPendingState()){Log(body,"mega-body-pending-state-uninspectable",machine);return false;}
            if(!machine.CanInterruptState(InterruptPriority.Death)){Log(body,machine.HasPendingState()?"pending-priority":"current-priority",machine);return false;}
            return true;
        }
        internal static void Apply(HealthComponent health)
        {
            // Server-only; bodies under HiddenInvincibility are skipped.
            if(!NetworkServer.active||!health||!health.alive||!health.body)return;
            CharacterBody body=health.body;
            if(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)){Log(body,"invulnerable-phase");return;}
            var receiver=health.GetComponent<SetStateOnHurt>();
            EntityStateMachine machine=receiver?receiver.targetStateMachine:null;
            // Without a SetStateOnHurt target only mapped bodies go on, using the Body machine
            // found by name, which Compatible then checks for null.
            if(!machine){
                if(!MappedBody(body)){Log(body,receiver?"missing-target":"missing-receiver");return;}
                machine=EntityStateMachine.FindByCustomName(body.gameObject,"Body");
                Log(body,"missing-receiver-body-fallback",machine,true);
            }
            if(!Compatible(body,machine))return;
            // The custom state is queued only where this peer has authority; otherwise the native
            // SetFrozen path is used with its fixed 3 second length. Bosses are refused on that
            // path since execute suppression cannot be applied, and every idle machine must pass
            // Compatible first.
            if(!Util.HasEffectiveAuthority(body.gameObject)){
                if(IsBoss(body)){Log(body,"remote-boss-freeze-omitted-execute-safety",machine);return;}
                if(!receiver){Log(body,"remote-authority-without-receiver",machine);return;}
                // Every non-null idle target must also be locally compatible;
                // otherwise no idle state can be committed.
                var idle=receiver.idleStateMachine;
                if(idle!=null&&idle.Any(m=>!m||m.gameObject!=body.gameObject||!Compatible(body,m))){Log(body,"remote-unsafe-native-idle",machine);return;}
                // canBeFrozen is forced on just for this call and restored in finally, leaving the
                // receiver's own setting as it was.
                bool previous=receiver.canBeFrozen;
                try{receiver.canBeFrozen=true;receiver.SetFrozen(3f);}
                finally{receiver.canBeFrozen=previous;}
                Log(body,"native-remote-rpc-duration-visual-limit",machine,true);return;
            }
            // Each AlterBuffDuration that affects FrozenState scales the length; two with scalar
            // 0.5 turn 3 seconds into 0.75.
            float duration=3f;
            foreach(var alter in body.GetComponents<AlterBuffDuration>())
                if(alter&&alter.IsStunStateAffected(typeof(FrozenState)))duration*=alter.durationScalar;
            // SetInterruptState can still refuse if the priority changed since Compatible ran;
            // that outcome gets its own log reason.
            if(machine.SetInterruptState(new IcePulseFrozenState{seconds=duration,suppressExecute=IsBoss(body)},InterruptPriority.Death))
            {
                Log(body,"freeze-requested",machine,true);
            }
            else Log(body,"priority-changed-before-request",machine);
        }
        /// <summary>
        /// Runs from IcePulseFrozenState.OnEnter on the server with authority and sets the body's
        /// other state machines to Idle so they stop acting during the freeze.
        /// </summary>
        internal static void IdleAuxiliaries(CharacterBody body,EntityStateMachine target)
        {
            if(!NetworkServer.active||!body||!Util.HasEffectiveAuthority(body.gameObject))return;
            var machines=new HashSet<EntityStateMachine>();
            // Null, foreign or target machines from the native idle list are logged and dropped;
            // the HashSet keeps a machine named by several sources from being interrupted twice.
            var hurt=body.GetComponent<SetStateOnHurt>();if(hurt&&hurt.idleStateMachine!=null)foreach(var m in hurt.idleStateMachine){if(!m||m.gameObject!=body.gameObject||m==target)Log(body,"native-idle-null-external-or-self-filtered",m);else machines.Add(m);}
            // These bodies also idle their Weapon machine, and Halcyonite bodies idle every
            // machine currently in one of its base skill states; each still has to pass
            // Compatible.
            if(body.name.StartsWith("TitanBody",StringComparison.Ordinal)||body.name.StartsWith("ClayBossBody",StringComparison.Ordinal)||body.name.StartsWith("GrandParentBody",StringComparison.Ordinal)||body.name.StartsWith("MegaConstructBody",StringComparison.Ordinal)||body.name.StartsWith("VultureHunterBody",StringComparison.Ordinal)){
                var m=EntityStateMachine.FindByCustomName(body.gameObject,"Weapon");if(m&&m!=target)machines.Add(m);}
            if(body.name.StartsWith("HalcyoniteBody",StringComparison.Ordinal))
                foreach(var m in body.GetComponents<EntityStateMachine>())if(m!=target&&m.state is EntityStates.Halcyonite.HalcyoniteBaseSkillState)machines.Add(m);
            foreach(var m in machines)if(Compatible(body,m))m.SetInterruptState(new EntityStates.Idle(),InterruptPriority.Death);
            Log(body,"frozen-entered",target,true);
        }
    }

    /// <summary>
    /// Networked projectile moved by the server each fixed step as a sphere of Radius around a
    /// point raised by CollisionOffset.
    /// </summary>
    public sealed class IcePulseProjectile : MonoBehaviour
    {
        private RoR2.Projectile.ProjectileController controller;
        private GameObject owner;private TeamIndex team;private float damage,age;private bool crit,resolved;
        /// <summary>
        /// At 66 units per second for at most 6 seconds, a shot that hits nothing travels about 396
        /// units before it is destroyed.
        /// </summary>
        internal const float Radius=2.03f;private const float Speed=66f,Lifetime=6f;
        internal static readonly Vector3 CollisionOffset=Vector3.up*0.5f;
        private Vector3 CollisionCenter=>transform.position+CollisionOffset;
        /// <summary>
        /// The world offset is turned into local space so the collider stays 0.5 units above the
        /// pivot in world terms however the projectile is rotated or scaled; it runs on every peer.
        /// </summary>
        private void ConfigureColliderCenter(){
            var collider=GetComponent<SphereCollider>();
            if(collider)collider.center=transform.InverseTransformVector(CollisionOffset);
        }
        /// <summary>
        /// Before the first move the server checks for a burst at spawn, in order: a wall between
        /// the owner's core and the spawn point, then geometry between the pivot and the raised
        /// center, then anything hittable already inside the sphere.
        /// </summary>
        private void Start()
        {
            ConfigureColliderCenter();
            if(!NetworkServer.active)return;
            controller=GetComponent<RoR2.Projectile.ProjectileController>();
            var projectileDamage=GetComponent<RoR2.Projectile.ProjectileDamage>();
            owner=controller.owner;team=GetComponent<TeamFilter>().teamIndex;
            damage=projectileDamage.damage;crit=projectileDamage.crit;
            var body=owner?owner.GetComponent<CharacterBody>():null;
            if(body){
                var delta=transform.position-body.corePosition;
                // Hit points are nudged 0.02 units along the surface normal so the blast starts on
                // the open side.
                if(delta.sqrMagnitude>0.0001f&&Physics.Raycast(
                    body.corePosition,
                    delta.normalized,
                    out RaycastHit originHit,
                    delta.magnitude,
                    LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore
                ))
                {Impact(originHit.point+originHit.normal*0.02f);return;}
            }
            Vector3 center=CollisionCenter;
            if(Physics.Linecast(
                transform.position,
                center,
                out RaycastHit hit,
                LayerIndex.world.mask,
                QueryTriggerInteraction.Collide
            ))
            {Impact(hit.point+hit.normal*0.02f);return;}
            foreach(var collider in Physics.OverlapSphere(center,Radius,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
                if(CanHit(collider)){Impact(center);return;}
        }
        /// <summary>
        /// Rejects the owner and its children; a hurtbox counts only when its body is alive and on
        /// an enemy team, and any other collider counts only on the world layer.
        /// </summary>
        private bool CanHit(Collider collider)
        {
            if(!collider||(owner&&collider.transform.IsChildOf(owner.transform)))return false;
            var hurtbox=collider.GetComponent<HurtBox>();
            if(hurtbox)
            {
                var health=hurtbox.healthComponent;
                return health&&health.alive&&health.body&&health.body.teamComponent&&health.gameObject!=owner&&health.body.teamComponent.teamIndex!=team&&TeamMask.GetEnemyTeams(team).HasTeam(health.body.teamComponent.teamIndex);
            }
            return (LayerIndex.world.mask & (1<<collider.gameObject.layer))!=0;
        }
        private void FixedUpdate()
        {
            ConfigureColliderCenter();
            if(!NetworkServer.active||resolved)return;
            age+=Time.fixedDeltaTime;
            if(age>=Lifetime){resolved=true;NetworkServer.Destroy(gameObject);return;}
            Vector3 center=CollisionCenter;
            // Distance for this step, e.g. 1.32 units with a 0.02 s fixed step; the cast covers
            // exactly this path so nothing between positions is skipped.
            float step=Speed*Time.fixedDeltaTime;
            var hits=Physics.SphereCastAll(center,Radius,transform.forward,step,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
            // SphereCastAll returns hits in no set order; sorting makes the nearest valid hit win.
            // A hit already overlapping at the start has distance 0 and no point, so it bursts at
            // the center.
            Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
            foreach(var hit in hits)
                if(CanHit(hit.collider)){Impact(hit.distance>0f?hit.point+hit.normal*0.02f:center);return;}
            // Moving only after no hit was found keeps the burst at the contact rather than past
            // it.
            transform.position+=transform.forward*step;
        }
        /// <summary>
        /// resolved lets only the first impact count; the blast is created before the projectile is
        /// removed, facing back toward the shooter.
        /// </summary>
        private void Impact(Vector3 position)
        {
            if(!NetworkServer.active||resolved)return;resolved=true;
            IcePulseBlast.Create(position,owner,team,damage,crit,-transform.forward);
            NetworkServer.Destroy(gameObject);
        }
    }
    }
