/*
 * Runs a charged mortar shot on the server and mirrors it on clients from one shared timeline, and
 * also parses the network envelope and session snapshot used alongside it. The fire state takes
 * the manual-control lock, checks the target and spawns a networked launch effect plus a flight
 * object. The flight object follows the timeline and linecasts for world hits, and on impact it
 * spawns a whirlpool zone. The zone pulses damage, pulls enemies inward and then explodes once.
 * The client presentation components replay the same timeline from the launch time carried in
 * genericFloat, so the visuals stay in step with the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace BlastoiseSurvivor;

public sealed class GigantamaxMortarFire : BaseSkillState {
   internal const float Recovery = .6f;
   internal Vector3 Target;
   internal bool FromCharge;
   GigantamaxManualControl control;
   bool ownsLock;

   public override void OnEnter() {
      base.OnEnter();
      control = GetComponent<GigantamaxManualControl>();
      // Because of short-circuiting, an uncharged entry or a missing control never calls Begin, so
      // that state owns no lock and ends at once.
      ownsLock = FromCharge && control && control.Begin(this, Vector3.forward);
      if (!ownsLock) {
         // Only the authority or the server drives state transitions, so a plain client just waits
         // for the state to be replaced.
         if (isAuthority || NetworkServer.active) { outer.SetNextStateToMain(); }
         return;
      }
      PlayAnimation("Gesture, Additive", "GmaxCannonFire", "GmaxCannon.playbackRate", Recovery);
      // Clients only play the animation; effects and the flight object are spawned on the server
      // alone.
      if (!NetworkServer.active) { return; }
      Transform anchor = GigantamaxMortarGeometry.Anchor(characterBody);
      // If there is no anchor or the target fails validation, nothing is fired, but the lock is
      // still held until Recovery.
      if (!anchor || !GigantamaxMortarGeometry.ValidateTarget(characterBody, Target, out var ground)) { return; }
      // The launch time travels in genericFloat so each client can work out how far the shot has
      // progressed when its effect arrives.
      double launch = GigantamaxSession.Now;
      var data = new EffectData {
         origin = anchor.position, rotation = anchor.rotation, scale = 1f,
         genericFloat = (float)launch
      };
      data.SetNetworkedObjectReference(gameObject);
      EffectManager.SpawnEffect(GigantamaxAssets.MortarShot, data, true);
      new GameObject("BlastoiseGmaxMortarFlight").AddComponent<GigantamaxMortarFlight>().Begin(
         characterBody, anchor.position, anchor.forward, ground, damageStat, characterBody.RollCrit(), launch);
   }

   public override void FixedUpdate() {
      base.FixedUpdate();
      // The state leaves early whenever it has no lock or the body no longer permits manual
      // control.
      if (!ownsLock || !GigantamaxManualControl.BodyAllows(
         characterBody, !NetworkServer.active && !characterBody.hasEffectiveAuthority)) {
         if (isAuthority || NetworkServer.active) { outer.SetNextStateToMain(); }
         return;
      }
      // Without an early exit, the authority ends the state after Recovery (0.6 s).
      if (isAuthority && fixedAge >= Recovery) { outer.SetNextStateToMain(); }
   }

   public override void OnExit() {
      // Release and crossfade happen only when this state took the lock, so a refused entry never
      // ends a lock it does not hold.
      if (ownsLock) { control?.End(this); PlayCrossfade("Gesture, Additive", "BufferEmpty", .05f); }
      base.OnExit();
   }
   public override void OnSerialize(NetworkWriter writer) {
      base.OnSerialize(writer);
      // Target and FromCharge are serialized so the server receives the aim chosen by the
      // authority and takes the lock for a charged fire.
      writer.Write(Target);
      writer.Write(FromCharge);
   }
   public override void OnDeserialize(NetworkReader reader) {
      base.OnDeserialize(reader);
      Target = reader.ReadVector3();
      FromCharge = reader.ReadBoolean();
   }
   /// <summary>
   /// Only death can interrupt the shot once it has started.
   /// </summary>
   public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
}

public sealed class GigantamaxMortarFlight : MonoBehaviour {
   internal void Begin(CharacterBody owner, Vector3 from, Vector3 direction, Vector3 destination,
      float amount, bool crit, double launch) {
      attacker = owner;
      master = owner.master;
      team = owner.teamComponent.teamIndex;
      origin = from;
      axis = direction.normalized;
      target = destination;
      damage = amount;
      critical = crit;
      started = launch;
      scene = gameObject.scene.handle;
      // The start of the drop, Ceiling above the target, seeds the previous point, so the first
      // falling linecast sweeps from the top of the fall.
      previous = target + Vector3.up * GigantamaxMortarTimeline.Ceiling;
      EffectManager.SpawnEffect(GigantamaxAssets.MortarFlight, new EffectData {
         origin = origin, rotation = Quaternion.LookRotation(axis), start = target,
         genericFloat = (float)started, scale = 1f}, true);
   }

   void FixedUpdate() {
      if (finished) { return; }
      if (!NetworkServer.active || !Run.instance || scene != SceneManager.GetActiveScene().handle) {
         Destroy(gameObject); return;
      }
      float age = Mathf.Max(0f, (float)(GigantamaxSession.Now - started));
      // The rising leg is never collision-tested; hits are checked only while the shell falls.
      if (age < GigantamaxMortarTimeline.Rise) { return; }
      Vector3 point = GigantamaxMortarTimeline.FlightPoint(origin, axis, target, age);
      if (Physics.Linecast(previous, point, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
         float segment = Vector3.Distance(previous, point);
         // The hit's share of this step's segment sets the impact time. For example, with
         // previousAge .4, age .5 and a hit 4 units into a 10-unit segment, the fraction is .4 and
         // impact falls .44 s after launch.
         float fraction = segment > 1e-5f ? Mathf.Clamp01(Vector3.Distance(previous, hit.point) / segment) : 0f;
         double impact = started + Mathf.Lerp(previousAge, Mathf.Min(age,
            GigantamaxMortarTimeline.Rise + GigantamaxMortarTimeline.Fall), fraction);
         Finish(hit.point, hit.normal, impact);
         return;
      }
      previous = point;
      previousAge = Mathf.Min(age, GigantamaxMortarTimeline.Rise + GigantamaxMortarTimeline.Fall);
      // With no hit by the end of the fall (0.63 s), the shell lands exactly on the target with an
      // upward normal.
      if (age >= GigantamaxMortarTimeline.Rise + GigantamaxMortarTimeline.Fall) {
         Finish(target, Vector3.up, started + GigantamaxMortarTimeline.Rise +
            GigantamaxMortarTimeline.Fall);
      }
   }

   void Finish(Vector3 point, Vector3 normal, double impact) {
      // Setting finished first makes any later FixedUpdate return before the deferred Destroy
      // takes effect.
      finished = true;
      // If no impact surface is found, no effect or zone is spawned and the flight just ends.
      if (GigantamaxMortarGeometry.ImpactSurface(point, normal, out Vector3 ground)) {
         EffectManager.SpawnEffect(GigantamaxAssets.MortarImpact, new EffectData {
            origin = ground, rotation = Quaternion.identity, scale = 1f,
            genericFloat = (float)impact}, true);
         new GameObject("BlastoiseGmaxWhirlpoolZone").AddComponent<GigantamaxWhirlpoolZone>().Begin(
            attacker, master, team, ground, damage, critical, impact);
      }
      Destroy(gameObject);
   }
   CharacterBody attacker;
   CharacterMaster master;
   TeamIndex team;
   Vector3 origin, axis, target, previous;
   /// <summary>
   /// previousAge starts at Rise so that a first-step hit interpolates from the beginning of the
   /// fall.
   /// </summary>
   float damage, previousAge = GigantamaxMortarTimeline.Rise;
   bool critical, finished;
   double started;
   int scene;
}

static class GigantamaxMortarTimeline {
   /// <summary>
   /// Rise plus Fall gives a total flight of .63 s. At Speed 110 the rising leg covers 33 units
   /// before the shell switches to its drop from Ceiling.
   /// </summary>
   internal const float Rise = .3f, Fall = .33f, Speed = 110f, Ceiling = 40f;

   /// <summary>
   /// At age .15 the point is origin + axis * 16.5. At age .465, halfway through the fall, it is
   /// target + up * 20. At Rise the point jumps from the rising path to the top of the drop.
   /// </summary>
   internal static Vector3 FlightPoint(Vector3 origin, Vector3 axis, Vector3 target, float age) =>
      age < Rise ? origin + axis * (Speed * Mathf.Max(0f, age))
         : target + Vector3.up * (Ceiling * (1f - Mathf.Clamp01((age - Rise) / Fall)));

   /// <summary>
   /// The step is 30 units per second times dt, capped so the running total never passes 12. With
   /// dt .02 each step is .6, and after 20 steps the cap returns 0.
   /// </summary>
   internal static float PullStep(float induced, float dt) => Mathf.Max(0f, Mathf.Min(
      30f * Mathf.Max(0f, dt),
      12f - induced));

   /// <summary>
   /// Seven ticks (0 to 6) come due at 0, .1, … .6 s; the epsilon keeps float error from delaying a
   /// tick.
   /// </summary>
   internal static bool TickDue(int tick, float age) => tick < 7 &&
      age + 1e-5f >= tick * .1f;
}

public sealed class GigantamaxWhirlpoolZone : MonoBehaviour {
   internal void Begin(CharacterBody body, CharacterMaster owner, TeamIndex sourceTeam,
      Vector3 ground, float amount, bool crit, double impact) {
      attacker = body;
      master = owner;
      team = sourceTeam;
      center = ground;
      damage = amount;
      critical = crit;
      started = impact;
      scene = gameObject.scene.handle;
      // The zone updates at once because impact may be interpolated into the past, so some ticks
      // can already be due.
      UpdateZone();
   }

   void FixedUpdate() => UpdateZone();

   void UpdateZone() {
      // The guard makes a nested call during a pulse return without repeating ticks or exploding
      // twice.
      if (updating) { return; }
      if (!NetworkServer.active || !Run.instance || scene != SceneManager.GetActiveScene().handle) {
         Destroy(gameObject);
         return;
      }
      updating = true;
      try {
         float age = Mathf.Max(0f, (float)(GigantamaxSession.Now - started));
         // The loop catches up on every tick due since the last update, each dealing .75× damage
         // with a .1 proc coefficient.
         while (GigantamaxMortarTimeline.TickDue(tick, age)) {
            ++tick;
            Pulse(.75f, .1f);
         }
         // Before .7 s the zone pulls. After that it explodes once for 9.45× damage with proc 1,
         // then destroys itself.
         if (age < .7f) {
            Pull(Time.fixedDeltaTime);
            return;
         }
         if (!exploded) {
            exploded = true;
            Pulse(9.45f, 1f);
            UnityEngine.Object.Destroy(gameObject);
         }
      } finally { updating = false; }
   }

   /// <summary>
   /// Candidates must be alive, on an enemy team of the source team, and not the attacker's own
   /// body.
   /// </summary>
   bool Enemy(CharacterBody body) => body && body != attacker && body.healthComponent && body.healthComponent.alive &&
      body.teamComponent && TeamMask.GetEnemyTeams(team).HasTeam(body.teamComponent.teamIndex);

   void Pulse(float coefficient, float proc) {
      // The set limits each HealthComponent to one hit per pulse, even if several bodies share it.
      var hit = new HashSet<HealthComponent>();
      // Iterating over a copy keeps damage that kills or removes bodies from changing the list
      // mid-loop.
      foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray()) {
         if (!Enemy(body) || !GigantamaxMortarGeometry.Contact(body, center, out Vector3 point) ||
            !hit.Add(body.healthComponent)) { continue; }
         var health = body.healthComponent;
         // Credit goes to the original body or, if it is gone, to the master's current body;
         // otherwise there is no attacker.
         var owner = attacker ? attacker.gameObject :
            master && master.GetBody() ? master.GetBody().gameObject : null;
         var info = new DamageInfo {
            attacker = owner, inflictor = gameObject, damage = damage * coefficient,
            crit = critical, procCoefficient = proc, force = Vector3.zero, position = point,
            damageType = DamageType.Generic
         };
         health.TakeDamage(info);
         // Health is checked again because TakeDamage may have destroyed it before the on-hit
         // events are raised.
         if (health && GlobalEventManager.instance) {
            GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
            GlobalEventManager.instance.OnHitAll(info, health.gameObject);
         }
      }
   }

   void Pull(float dt) {
      var hit = new HashSet<HealthComponent>();
      foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray()) {
         if (!Enemy(body) || !GigantamaxMortarGeometry.Contact(body, center, out Vector3 point) ||
            !hit.Add(body.healthComponent) || body.bodyFlags.HasFlag(CharacterBody.BodyFlags.IgnoreKnockback) ||
            body.bodyFlags.HasFlag(CharacterBody.BodyFlags.IgnoreKnockup)) { continue; }
         var delta = center - point;
         delta.y = 0f;
         // Bodies within .75 units of the centre horizontally are left in place.
         if (delta.sqrMagnitude <= .75f * .75f) { continue; }
         var motor = body.GetComponent<IPhysMotor>();
         var rb = body.GetComponent<Rigidbody>();
         // A body needs either a motor or a non-kinematic rigidbody to be pushed; the motor's mass
         // is preferred.
         if (motor == null && !(rb && !rb.isKinematic)) { continue; }
         float mass = motor?.mass ?? rb.mass;
         if (mass <= 0f || !GigantamaxAssets.Finite(mass)) { continue; }
         var health = body.healthComponent;
         // The induced total accumulates per HealthComponent over the whole zone lifetime, so each
         // enemy gets at most 12 units of pull.
         float previous = induced.TryGetValue(health, out float total) ? total : 0f;
         float step = GigantamaxMortarTimeline.PullStep(previous, dt);
         if (step <= 0f) { continue; }
         induced[health] = previous + step;
         var push = PhysForceInfo.Create();
         // The direction is scaled by step times mass, so heavier bodies receive proportionally
         // larger force.
         push.force = delta.normalized * (step * mass);
         push.respectKnockupImmune = true;
         health.TakeDamageForce(push);
      }
   }
   CharacterBody attacker;
   CharacterMaster master;
   TeamIndex team;
   Vector3 center;
   readonly Dictionary<HealthComponent, float> induced = new();
   float damage;
   bool critical, exploded, updating;
   int tick, scene;
   double started;
}

public sealed class GigantamaxMortarFlightPresentation : MonoBehaviour {
   EffectData data;
   GameObject shell;
   Vector3 previous;
   bool descending, stopped;
   int scene;

   void Start() {
      data = GetComponent<EffectComponent>()?.effectData;
      if (data == null) { return; }
      // 1.23 s is the shell's full visible lifetime. An effect that arrives later than that is
      // dropped without creating a shell.
      if (GigantamaxSession.Now - data.genericFloat >= 1.23f) {
         Destroy(gameObject); return;
      }
      scene = gameObject.scene.handle;
      shell = Instantiate(GigantamaxAssets.MortarShell);
      shell.SetActive(true);
      previous = data.start + Vector3.up * GigantamaxMortarTimeline.Ceiling;
      Update();
   }

   void Update() {
      if (data == null || !shell || stopped) { return; }
      if (scene != SceneManager.GetActiveScene().handle) { Destroy(gameObject); return; }
      float age = Mathf.Max(0f, (float)(GigantamaxSession.Now - data.genericFloat));
      Vector3 point = GigantamaxMortarTimeline.FlightPoint(
         data.origin, data.rotation * Vector3.forward, data.start, age);
      bool falling = age >= GigantamaxMortarTimeline.Rise;
      // Only the falling leg is linecast. On the first falling frame, descending is false, so the
      // sweep starts from the top of the drop.
      if (falling && Physics.Linecast(descending ? previous
         : data.start + Vector3.up * GigantamaxMortarTimeline.Ceiling, point,
         out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
         point = hit.point;
         stopped = true;
      }
      shell.transform.position = point;
      shell.transform.rotation = falling ? Quaternion.LookRotation(Vector3.down) : data.rotation;
      previous = point;
      descending = falling;
      if (age >= GigantamaxMortarTimeline.Rise + GigantamaxMortarTimeline.Fall) { stopped = true; }
      if (stopped) {
         foreach (ParticleSystem system in shell.GetComponentsInChildren<ParticleSystem>(true)) {
            system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
         }
         // Particles stop emitting, and the shell lingers until 1.23 s after launch, with a
         // minimum of .01 s. A stop at age .5 leaves .73 s.
         float remaining = Mathf.Max(.01f, 1.23f - age);
         Destroy(shell, remaining);
         // Clearing shell halts further Update work and leaves its removal to the timer.
         shell = null;
         Destroy(gameObject, remaining);
      }
   }

   /// <summary>
   /// This also removes the shell when the component dies early, for example on a scene change.
   /// </summary>
   void OnDestroy() { if (shell) { Destroy(shell); } }
}

public sealed class GigantamaxMortarEffect : MonoBehaviour {
   double started;
   bool shaken;
   [SerializeField] internal bool impact;

   void Start() {
      var data = GetComponent<EffectComponent>()?.effectData;
      if (data == null) { return; }
      started = data.genericFloat;
      float age = Mathf.Max(0f, (float)(GigantamaxSession.Now - started));
      // The launch effect attaches to the firing body's anchor and shakes for .3 s; the impact
      // effect waits for its explosion.
      if (!impact) {
         Transform anchor = GigantamaxMortarGeometry.Anchor(
            data.rootObject ? data.rootObject.GetComponent<CharacterBody>() : null);
         if (anchor) {
            transform.SetParent(anchor, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
         }
         Shake(.3f, age);
         shaken = true;
      }
      foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true)) {
         // Particles and animations are fast-forwarded to the current age, so a late-arriving
         // effect shows the right moment.
         system.Simulate(age, false, true, false);
         system.Play(false);
      }
      foreach (Animation animation in GetComponentsInChildren<Animation>(true)) {
         if (!animation.clip) { continue; }
         animation.Play(animation.clip.name);
         animation[animation.clip.name].time = age;
         animation.Sample();
      }
      // Lifetime counts from launch or impact: 2.3 s for the launch and 2.7 s for the impact, less
      // the age already elapsed.
      Destroy(gameObject, Mathf.Max(.01f,
         (impact ? 2.7f : 2.3f) - age));
   }

   void Update() {
      // A zero start time means Start found no effect data. The impact shake fires once, when the
      // whirlpool explodes .7 s after impact.
      if (!impact || shaken || started == 0.0) { return; }
      float age = (float)(GigantamaxSession.Now - started);
      if (age < .7f) { return; }
      shaken = true;
      Shake(.45f, age - .7f);
   }

   void Shake(float duration, float age) {
      // A shake already over is skipped; otherwise ManualUpdate advances the emitter by the time
      // already elapsed.
      if (age >= duration) { return; }
      var emitter = gameObject.AddComponent<ShakeEmitter>();
      emitter.shakeOnStart = false;
      emitter.shakeOnEnable = false;
      emitter.duration = duration;
      emitter.radius = 40f;
      emitter.wave.amplitude = 1f;
      emitter.wave.frequency = 12f;
      emitter.amplitudeTimeDecay = true;
      emitter.StartShake();
      emitter.ManualUpdate(Mathf.Max(0f, age));
   }
}

public sealed class GigantamaxMessage : MessageBase {
   internal const uint Magic = 0x424C474D;
   internal byte[] Payload = Array.Empty<byte>();
   internal GigantamaxPacket Kind;
   bool directLocalHost;
   internal static GigantamaxMessage Read(NetworkReader reader, bool directLocalHost) {
      // A position of 4 means the HLAPI header (ushort size, short id) was already read. The
      // reader rewinds, checks that header, and accepts 8 envelope header bytes (magic 4, version
      // 1, kind 1, length 2) plus up to 4096 payload bytes.
      if (reader.Position == 4) {
         reader.SeekZero();
         int size = reader.ReadUInt16();
         if (reader.ReadInt16() != GigantamaxNetwork.MessageId || size < 8 || size > 8 + 4096 ||
            size > reader.Length - reader.Position) {
            throw new InvalidDataException("Gmax HLAPI frame bounds");
         }
         var value = new GigantamaxMessage();
         value.Deserialize(new NetworkReader(reader.ReadBytes(size)));
         return value;
      }
      // Otherwise the reader must be at its start, and the envelope is parsed in place.
      if (reader.Position != 0) {
         throw new InvalidDataException("Gmax unexpected reader position");
      }
      // A direct local-host message skips the trailing-bytes check in Deserialize.
      var direct = new GigantamaxMessage { directLocalHost = directLocalHost };
      direct.Deserialize(reader);
      return direct;
   }

   public override void Serialize(NetworkWriter writer) {
      writer.Write(Magic);
      writer.Write((byte)1);
      writer.Write((byte)Kind);
      // The payload length is written as a ushort, and Deserialize rejects anything over 4096.
      writer.Write((ushort)Payload.Length);
      writer.Write(Payload, Payload.Length);
   }

   public override void Deserialize(NetworkReader reader) {
      if (reader.ReadUInt32() != Magic || reader.ReadByte() != 1) {
         throw new InvalidDataException("Gmax protocol mismatch");
      }
      Kind = (GigantamaxPacket)reader.ReadByte();
      int size = reader.ReadUInt16();
      // Kinds outside Capabilities..Presentation, oversize lengths and payloads longer than the
      // remaining bytes are all rejected before reading.
      if (Kind < GigantamaxPacket.Capabilities || Kind > GigantamaxPacket.Presentation ||
         size > 4096 ||
         size > reader.Length - reader.Position) {
         throw new InvalidDataException("Gmax envelope bounds");
      }
      Payload = reader.ReadBytes(size);
      if (!directLocalHost && reader.Position != reader.Length) {
         throw new InvalidDataException("Gmax trailing envelope bytes");
      }
   }
}

sealed class GigantamaxSnapshot {
   internal NetworkInstanceId master, body;
   internal uint generation, sequence;
   internal byte variant;
   internal float charge, required, started, activeStarted;
   internal GigantamaxPhase phase;
   internal Vector3 position;
   internal float yaw;
   internal static GigantamaxSnapshot Read(NetworkReader r) {
      var value = new GigantamaxSnapshot {
         master = r.ReadNetworkId(), body = r.ReadNetworkId(), generation = r.ReadUInt32(),
         sequence = r.ReadUInt32(), variant = r.ReadByte(), charge = GigantamaxNetwork.Float(r),
         required = GigantamaxNetwork.Float(r), phase = (GigantamaxPhase)r.ReadByte(),
         started = GigantamaxNetwork.Float(r), activeStarted = GigantamaxNetwork.Float(r),
         position = GigantamaxNetwork.Vector(r), yaw = GigantamaxNetwork.Float(r)
      };
      // The snapshot must fill the reader exactly, and variant must be 0 or 1. Required must be at
      // least 1, charge must lie in [0, required], and phase can go no higher than Cooldown.
      if (r.Position != r.Length || value.variant > 1 || value.required < 1f ||
         value.charge < 0f || value.charge > value.required ||
         value.phase > GigantamaxPhase.Cooldown) {
         throw new InvalidDataException("Invalid session");
      }
      return value;
   }

   /// <summary>
   /// Generation decides first and sequence breaks ties. An equal pair is not newer, and a null
   /// previous accepts anything.
   /// </summary>
   internal static bool Newer(GigantamaxSnapshot previous, GigantamaxSnapshot state) => previous == null ||
      state.generation > previous.generation || (state.generation == previous.generation &&
         state.sequence > previous.sequence);
}
