/*
 * Keeps each master's transformation state in sync across the network by multiplexing several
 * packet kinds through one HLAPI message id registered on both server and client. Clients send
 * transform requests and, about once a second, snapshot requests; the server checks ownership,
 * rate and sequence, starts the session, and sends session snapshots, turret orientations and
 * shots. Clients keep the newest snapshot per master in Cache, drive a visual session from it, and
 * answer phase, expiry and progress queries from it. Handler registration follows the network
 * manager's start and stop events, and scene changes, run end and disconnects invalidate busy
 * sessions and clear client state.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using RoR2.ContentManagement;
using RoR2.UI;
using RoR2.Projectile;
using RoR2.Networking;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine;
using R2API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using EntityStates;
using Mono.Cecil.Cil;
using KinematicCharacterController;
using UnityEngine.Scripting;
using RoR2.Audio;
using System.Reflection.Emit;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BlastoiseSurvivor
{
    public sealed class GigantamaxNetwork : MonoBehaviour
    {
        /// <summary>
        /// Every packet kind shares this id; the real kind travels inside GigantamaxMessage, so
        /// each side dispatches on it after its single handler fires.
        /// </summary>
        internal const short MessageId = 27149;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static handlers reach visuals and nextRequest
        /// through it, so the Session branch of ReceiveClient needs it to be set.
        /// </summary>
        private static GigantamaxNetwork instance;
        private static NetworkClient client;
        private static bool serverRegistered;
        private static bool clientRegistered;
        /// <summary>
        /// Incremented once per Request; the server drops any transform request whose sequence is
        /// not above the last accepted one for that master.
        /// </summary>
        private static uint requestSequence;
        /// <summary>
        /// One counter shared by every body's orientation packets.
        /// </summary>
        private static uint orientationsSequence;
        /// <summary>
        /// Kept in static fields so StopServer and StopClient can compare by reference and
        /// unregister only while the registered delegate is still this one.
        /// </summary>
        private static readonly NetworkMessageDelegate serverHandler = ReceiveServer;
        private static readonly NetworkMessageDelegate clientHandler = ReceiveClient;
        /// <summary>
        /// Client-side newest accepted snapshot per master netId; Update polls for masters missing
        /// from it, and Phase, Expired, StartedInTime and Progress read it.
        /// </summary>
        internal static readonly Dictionary<NetworkInstanceId, GigantamaxSnapshot> Cache =
            new Dictionary<NetworkInstanceId, GigantamaxSnapshot>();
        /// <summary>
        /// Per-connection request budget on the server; cleared on server stop, and an entry is
        /// dropped when its connection disconnects.
        /// </summary>
        private static readonly Dictionary<NetworkConnection, Rate> rates =
            new Dictionary<NetworkConnection, Rate>();
        private readonly Dictionary<NetworkInstanceId, GigantamaxVisualSession> visuals =
            new Dictionary<NetworkInstanceId, GigantamaxVisualSession>();
        /// <summary>
        /// Masters whose object has been found at least once, which lets Update tell a master that
        /// has not spawned yet from one that has despawned.
        /// </summary>
        private readonly HashSet<NetworkInstanceId> observedMasters = new HashSet<NetworkInstanceId>();
        /// <summary>
        /// Earliest time for the next snapshot poll; BodyStarted resets it to zero to force an
        /// immediate poll.
        /// </summary>
        private double nextRequest;
        /// <summary>
        /// Goes false on a message id collision and nothing here sets it back, which stops Request
        /// and makes ReceiveServer ignore packets.
        /// </summary>
        internal static bool Ready = true;

        private void Awake()
        {
            instance = this;
            NetworkManagerSystem.onStartServerGlobal += StartServer;
            NetworkManagerSystem.onStopServerGlobal += StopServer;
            NetworkManagerSystem.onStartClientGlobal += StartClient;
            NetworkManagerSystem.onStopClientGlobal += StopClient;
            NetworkManagerSystem.onServerDisconnectGlobal += Disconnect;
            CharacterBody.onBodyStartGlobal += BodyStarted;
            GlobalEventManager.onCharacterDeathServer += GigantamaxSession.OnDeath;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += SceneChanged;
            Run.onRunDestroyGlobal += RunDestroyed;
            // The global start events will not fire again if the server or client is already
            // running when this component wakes, so registration is done directly here.
            if (NetworkServer.active) StartServer();
            if (NetworkManager.singleton && NetworkManager.singleton.client != null)
                StartClient(NetworkManager.singleton.client);
        }

        private static void Collision(string role)
        {
            // Disables the feature instead of overwriting another handler that already owns the
            // id.
            Ready = false;
            GigantamaxAssets.Disable("HLAPI message " + MessageId + " occupied on " + role);
        }

        private static void StartServer()
        {
            // Repeated start events are no-ops once registered.
            if (serverRegistered) return;
            if (NetworkServer.handlers.ContainsKey(MessageId)) { Collision("server"); return; }
            NetworkServer.RegisterHandler(MessageId, serverHandler);
            serverRegistered = true;
        }

        private static void StartClient(NetworkClient incoming)
        {
            // A different client first has its old registration removed and its visuals cleared by
            // StopClient before the new one is stored.
            if (clientRegistered && client == incoming) return;
            StopClient();
            client = incoming;
            if (client == null) return;
            if (client.handlers.ContainsKey(MessageId)) { Collision("client"); return; }
            client.RegisterHandler(MessageId, clientHandler);
            clientRegistered = true;
        }

        private static void StopServer()
        {
            // Unregisters only when the handler under the id is still this one, so a handler
            // another component registered is left alone.
            if (serverRegistered && NetworkServer.handlers.TryGetValue(MessageId, out NetworkMessageDelegate current) &&
                current == serverHandler) NetworkServer.UnregisterHandler(MessageId);
            serverRegistered = false;
            rates.Clear();
        }

        private static void StopClient()
        {
            if (clientRegistered && client != null && client.handlers.TryGetValue(MessageId, out NetworkMessageDelegate current) &&
                current == clientHandler) client.UnregisterHandler(MessageId);
            clientRegistered = false;
            client = null;
            // Client visuals and the snapshot cache are tied to the connection and are dropped
            // with it.
            ClearVisuals();
        }

        private static void Disconnect(NetworkConnection connection)
        {
            // Busy sessions on masters owned by the dropped connection are invalidated so they
            // cannot keep running without an owner.
            rates.Remove(connection);
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
                if (master && master.networkIdentity.clientAuthorityOwner == connection &&
                    master.GetComponent<GigantamaxSession>() is GigantamaxSession session && session && session.Busy)
                    session.Invalidate("disconnect");
        }

        private static void BodyStarted(CharacterBody body)
        {
            GigantamaxSession.OnBodyStart(body);
            // A new body may belong to a transformed master, so the next Update polls at once
            // instead of waiting up to a second.
            if (instance) instance.nextRequest = 0d;
        }

        private static void SceneChanged(UnityEngine.SceneManagement.Scene oldScene, UnityEngine.SceneManagement.Scene scene)
        {
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
                if (master && master.GetComponent<GigantamaxSession>() is GigantamaxSession session && session && session.Busy)
                    session.Invalidate("scene");
            ClearVisuals();
        }

        private static void RunDestroyed(Run run)
        {
            // The scene arguments are unused by SceneChanged, so defaults suffice to reuse its
            // invalidate-and-clear path.
            SceneChanged(default, default);
        }

        private static void ClearVisuals()
        {
            if (instance)
            {
                // Each visual session is disposed before the dictionary is cleared so its
                // resources are released.
                foreach (GigantamaxVisualSession session in instance.visuals.Values) session.Dispose();
                instance.visuals.Clear();
                instance.observedMasters.Clear();
            }
            Cache.Clear();
        }

        private void OnDestroy()
        {
            // Handlers are unregistered before the events are unsubscribed, and the instance is
            // cleared last.
            StopServer(); StopClient();
            NetworkManagerSystem.onStartServerGlobal -= StartServer;
            NetworkManagerSystem.onStopServerGlobal -= StopServer;
            NetworkManagerSystem.onStartClientGlobal -= StartClient;
            NetworkManagerSystem.onStopClientGlobal -= StopClient;
            NetworkManagerSystem.onServerDisconnectGlobal -= Disconnect;
            CharacterBody.onBodyStartGlobal -= BodyStarted;
            GlobalEventManager.onCharacterDeathServer -= GigantamaxSession.OnDeath;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= SceneChanged;
            Run.onRunDestroyGlobal -= RunDestroyed;
            instance = null;
        }

        private void Update()
        {
            // Polls at most once per second and only on a ready connection.
            if (clientRegistered && ClientScene.readyConnection != null && ClientScene.readyConnection.isReady &&
                GigantamaxSession.Now >= nextRequest)
            {
                nextRequest = GigantamaxSession.Now + 1;
                // A snapshot is requested only when some master has a BlastoiseForm or
                // GigantamaxMotor body and no cached snapshot; the payload is empty, which the
                // server requires.
                if (CharacterMaster.readOnlyInstancesList.Any(m => m && m.GetBody() &&
                    ((m.GetBody().GetComponent<BlastoiseForm>() || m.GetBody().GetComponent<GigantamaxMotor>()))
                    && !Cache.ContainsKey(m.netId)))
                    ClientScene.readyConnection.SendByChannel(MessageId, Message(GigantamaxPacket.RequestSnapshot,
                        delegate(NetworkWriter _) { }), QosChannelIndex.defaultReliable.intVal);
            }
            // A copy is iterated because entries can be removed inside the loop.
            foreach (KeyValuePair<NetworkInstanceId, GigantamaxVisualSession> pair in visuals.ToArray())
            {
                if (!ClientScene.FindLocalObject(pair.Key))
                {
                    // An object that was seen before and is now gone has despawned, so its visual,
                    // cache entry and observed mark go; one never seen yet is kept waiting for its
                    // spawn.
                    if (observedMasters.Contains(pair.Key)) { pair.Value.Dispose(); visuals.Remove(pair.Key); Cache.Remove(pair.Key); observedMasters.Remove(pair.Key); }
                    continue;
                }
                observedMasters.Add(pair.Key);
                pair.Value.Update();
            }
        }

        private static GigantamaxMessage Message(GigantamaxPacket kind, Action<NetworkWriter> write)
        {
            // Runs the caller's writer on a fresh NetworkWriter and wraps the bytes as the payload
            // under the given kind.
            NetworkWriter writer = new NetworkWriter(); write(writer);
            return new GigantamaxMessage { Kind = kind, Payload = writer.ToArray() };
        }

        internal static void Request(CharacterBody body)
        {
            if (!Ready || !body || !body.master || ClientScene.readyConnection == null) return;
            GigantamaxMessage message = Message(GigantamaxPacket.RequestTransform, delegate (NetworkWriter w)
            { w.Write(body.master.netId); w.Write(body.netId); w.Write(++requestSequence); });
            ClientScene.readyConnection.SendByChannel(MessageId, message, QosChannelIndex.defaultReliable.intVal);
        }

        private static Rate GetRate(NetworkConnection connection)
        {
            // Window resets once a second: with start 10.0, Now 10.7 keeps the count, while Now
            // 11.0 sets start to 11.0 and count to 0.
            if (!rates.TryGetValue(connection, out Rate rate)) rates[connection] = rate = new Rate();
            if (GigantamaxSession.Now - rate.start >= 1) { rate.start = GigantamaxSession.Now; rate.count = 0; }
            return rate;
        }

        private static void ReceiveServer(NetworkMessage net)
        {
            try
            {
                GigantamaxMessage message = GigantamaxMessage.Read(net.reader, NetworkServer.localConnections.Contains(net.conn));
                NetworkReader r = new NetworkReader(message.Payload);
                // The payload has already been parsed above, so malformed packets are still
                // rejected and logged even from a connection that is not ready.
                if (net.conn == null || !net.conn.isReady || !Ready) return;
                Rate rate = GetRate(net.conn);
                if (message.Kind == GigantamaxPacket.RequestSnapshot)
                {
                    // A snapshot request must carry no payload, and it has its own one-second
                    // cooldown separate from the transform count.
                    End(r);
                    if (GigantamaxSession.Now < rate.snapshot) return;
                    rate.snapshot = GigantamaxSession.Now + 1;
                    // Every existing session is sent only to the asking connection.
                    foreach (CharacterMaster candidate in CharacterMaster.readOnlyInstancesList)
                        if (candidate && candidate.GetComponent<GigantamaxSession>() is GigantamaxSession session && session)
                            Broadcast(session, net.conn);
                    return;
                }
                if (message.Kind != GigantamaxPacket.RequestTransform) return;
                NetworkInstanceId masterId = r.ReadNetworkId(), bodyId = r.ReadNetworkId();
                uint sequence = r.ReadUInt32(); End(r);
                // The count rises before the sequence check, so a fifth request in one window is
                // dropped and duplicates also spend budget; the sequence must be strictly greater
                // than the last accepted for this master.
                if (++rate.count > 4 ||
                    (rate.sequences.TryGetValue(masterId, out uint last) && sequence <= last)) return;
                GameObject found = NetworkServer.FindLocalObject(masterId);
                CharacterMaster master = found ? found.GetComponent<CharacterMaster>() : null;
                // Only the connection that owns the master may ask, and the body id must match the
                // current body, so requests aimed at an earlier body are dropped.
                if (!master || master.networkIdentity.clientAuthorityOwner != net.conn) return;
                CharacterBody body = master.GetBody();
                if (!body || body.netId != bodyId) return;
                // Stored only after every check passes, so rejected requests do not advance the
                // accepted sequence.
                rate.sequences[masterId] = sequence;
                // The non-short-circuit & calls TryBegin once, then reads started after it is
                // assigned; the notice goes out only when TryBegin returns false with started
                // true.
                if (!GigantamaxSession.For(body, true).TryBegin(body, out bool started) & started) SpaceNotice(master);
            }
            catch (Exception error) { Plugin.Log.LogWarning("GMAX_PACKET_REJECT server " + error.Message); }
        }

        internal static void SpaceNotice(CharacterMaster master)
        {
            // Sent only to the owning connection, with kind byte 1, the only value ReceiveClient
            // accepts.
            if (!NetworkServer.active || !serverRegistered || !master) return;
            NetworkConnection connection = master.networkIdentity.clientAuthorityOwner;
            if (connection == null || !connection.isReady) return;
            GigantamaxMessage message = Message(GigantamaxPacket.Notice, delegate(NetworkWriter w)
            { w.Write(master.netId); w.Write((byte)1); });
            connection.SendByChannel(MessageId, message, QosChannelIndex.defaultReliable.intVal);
        }

        internal static void Broadcast(GigantamaxSession session, NetworkConnection recipient = null)
        {
            if (!NetworkServer.active || !serverRegistered || !session) return;
            // The master is fetched without a null check, so the session must sit on a
            // CharacterMaster.
            CharacterMaster master = session.GetComponent<CharacterMaster>();
            CharacterBody body = master.GetBody();
            BlastoiseMegaCharge charge = body ? BlastoiseMegaCharge.For(body, false) : null;
            // Field order must match GigantamaxSnapshot.Read on the client; Sequence is bumped on
            // each broadcast.
            GigantamaxMessage message = Message(GigantamaxPacket.Session, delegate(NetworkWriter w)
            {
                w.Write(master.netId);
                w.Write(body ? body.netId : NetworkInstanceId.Invalid);
                w.Write(session.Generation);
                w.Write(++session.Sequence);
                float required = BlastoiseMegaCharge.RequiredFor(master);
                // Flag is 0 only when the session is not busy and there is no body or the body is
                // not selected; otherwise 1.
                w.Write((byte)(!session.Busy && (!body || !GigantamaxBody.Selected(body)) ? 0 : 1));
                // Charge is clamped to 0..required, or 0 without a charge component.
                w.Write(charge ? Mathf.Clamp(charge.Damage, 0f, required) : 0f);
                w.Write(required);
                // The double timestamps are narrowed to float on the wire.
                w.Write((byte)session.Phase); w.Write((float)session.PhaseStarted); w.Write((float)session.ActiveStarted);
                w.Write(session.VfxPosition); w.Write(session.VfxYaw);
            });
            // A given recipient gets a unicast reply to its snapshot request; otherwise every
            // ready connection receives it.
            if (recipient != null) recipient.SendByChannel(MessageId, message, QosChannelIndex.defaultReliable.intVal);
            else NetworkServer.SendByChannelToReady(null, MessageId, message, QosChannelIndex.defaultReliable.intVal);
        }

        internal static void Orientations(CharacterBody body, uint generation, Quaternion[] rotations, Vector3[] points)
        {
            if (!serverRegistered) return;
            GigantamaxMessage message = Message(GigantamaxPacket.Turrets, delegate(NetworkWriter w)
            {
                // Exactly 15 entries are written, so both arrays must hold at least 15; the
                // unreliable channel is used for these orientation updates.
                w.Write(body.netId); w.Write(generation); w.Write(++orientationsSequence); w.Write((byte)15);
                for (int i = 0; i < 15; i++) { WriteRotation(w, rotations[i]); w.Write(points[i]); }
            });
            NetworkServer.SendByChannelToReady(null, MessageId, message, QosChannelIndex.defaultUnreliable.intVal);
        }

        internal static void Shot(CharacterBody body, uint generation, char id, uint sequence, float time,
            Vector3 origin, Vector3 direction, bool hit, Vector3 point, Vector3 normal)
        {
            if (!serverRegistered) return;
            // Recoil is applied on the server's own presenter before the packet is sent.
            body.GetComponent<GigantamaxTurretPresenter>()?.Recoil(id, time);
            GigantamaxMessage message = Message(GigantamaxPacket.Shot, delegate(NetworkWriter w)
            { w.Write(body.netId); w.Write(generation); w.Write((byte)(id - 'A')); w.Write(sequence);
              w.Write(time); w.Write(origin); w.Write(direction); w.Write(hit); w.Write(point); w.Write(normal); });
            NetworkServer.SendByChannelToReady(null, MessageId, message, QosChannelIndex.defaultReliable.intVal);
        }

        private static void WriteRotation(NetworkWriter w, Quaternion q)
        { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }

        private static Quaternion ReadRotation(NetworkReader r)
        {
            Quaternion q = new Quaternion(Float(r), Float(r), Float(r), Float(r));
            // Squared length must fall within 0.5 to 1.5 before normalizing: (0,0,0,0.9) gives
            // 0.81 and becomes identity, while an all-zero quaternion throws.
            float sq = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (sq < .5f || sq > 1.5f) throw new System.IO.InvalidDataException("Invalid rotation");
            return Quaternion.Normalize(q);
        }
        /// <summary>
        /// Throws on any value GigantamaxAssets.Finite refuses, which sends the packet to the
        /// reject log.
        /// </summary>
        internal static float Float(NetworkReader r) { float v = r.ReadSingle(); if (!GigantamaxAssets.Finite(v)) throw new System.IO.InvalidDataException("Nonfinite float"); return v; }
        internal static Vector3 Vector(NetworkReader r) { return new Vector3(Float(r), Float(r), Float(r)); }
        /// <summary>
        /// Every packet must be read to its last byte; extra bytes reject it.
        /// </summary>
        private static void End(NetworkReader r) { if (r.Position != r.Length) throw new System.IO.InvalidDataException("Trailing payload bytes"); }

        private static void ReceiveClient(NetworkMessage net)
        {
            try
            {
                GigantamaxMessage message = GigantamaxMessage.Read(net.reader, NetworkServer.active && NetworkServer.localClientActive);
                NetworkReader r = new NetworkReader(message.Payload);
                if (message.Kind == GigantamaxPacket.Notice)
                {
                    NetworkInstanceId masterId = r.ReadNetworkId(); byte kind = r.ReadByte(); End(r);
                    if (kind != 1) throw new System.IO.InvalidDataException("Invalid Gmax notice");
                    GigantamaxNoticeHud.Show(masterId);
                    return;
                }
                if (message.Kind == GigantamaxPacket.Session)
                {
                    GigantamaxSnapshot snapshot = GigantamaxSnapshot.Read(r);
                    // A missing entry yields the default snapshot, which Newer then compares
                    // against.
                    Cache.TryGetValue(snapshot.master, out GigantamaxSnapshot old);
                    if (!GigantamaxSnapshot.Newer(old, snapshot)) return;
                    Cache[snapshot.master] = snapshot;
                    // A visual is created on the first snapshot even before the master object
                    // exists locally, which observedMasters in Update allows for.
                    if (!instance.visuals.TryGetValue(snapshot.master, out GigantamaxVisualSession visual))
                        instance.visuals[snapshot.master] = visual = new GigantamaxVisualSession();
                    visual.Apply(snapshot); return;
                }
                // Turret and shot packets share the body id and generation header.
                NetworkInstanceId bodyId = r.ReadNetworkId();
                uint generation = r.ReadUInt32();
                GameObject found = ClientScene.FindLocalObject(bodyId);
                CharacterBody body = found ? found.GetComponent<CharacterBody>() : null;
                // The presenter is used only when the cached snapshot for that master names this
                // body and generation and is Active; otherwise packets are still fully checked but
                // not applied.
                GigantamaxTurretPresenter presenter = body && body.master && Cache.TryGetValue(body.master.netId, out GigantamaxSnapshot snap) &&
                    snap.body == bodyId && snap.generation == generation && snap.phase == GigantamaxPhase.Active
                    ? body.GetComponent<GigantamaxTurretPresenter>() : null;
                if (message.Kind == GigantamaxPacket.Turrets)
                {
                    uint sequence = r.ReadUInt32(); if (r.ReadByte() != 15) throw new System.IO.InvalidDataException("Turret count");
                    Quaternion[] rotations = new Quaternion[15];
                    // Points are read and checked for finiteness but not used.
                    for (int i = 0; i < 15; i++) { rotations[i] = ReadRotation(r); Vector(r); }
                    End(r);
                    if (presenter) presenter.Orientations(sequence, rotations);
                    return;
                }
                if (message.Kind != GigantamaxPacket.Shot) throw new System.IO.InvalidDataException("Unexpected client message");
                int id = r.ReadByte(); uint shotSequence = r.ReadUInt32();
                float time = Float(r); Vector3 origin = Vector(r), rawDirection = Vector(r);
                bool hit = r.ReadBoolean(); Vector3 point = Vector(r), normal = Vector(r);
                End(r);
                // Direction must be near unit length, and a usable normal is required only on a
                // hit.
                if (id >= 15 || rawDirection.sqrMagnitude < .9f ||
                    rawDirection.sqrMagnitude > 1.1f || (hit && normal.sqrMagnitude < .01f))
                    throw new System.IO.InvalidDataException("Shot bounds");
                // Time must be within half a second of Now: at Now 100, time 100.4 is applied
                // while 100.6 and 99.4 are dropped.
                if (presenter && Math.Abs(GigantamaxSession.Now - time) <= .5 && time <= GigantamaxSession.Now + .5)
                    presenter.Shot((char)('A' + id), shotSequence, time, origin, rawDirection, hit, point, normal);
            }
            catch (Exception error) { Plugin.Log.LogWarning("GMAX_PACKET_REJECT client " + error.Message); }
        }

        /// <summary>
        /// With no cached snapshot the phase is Base.
        /// </summary>
        internal static GigantamaxPhase Phase(CharacterBody body) { return body && body.master && Cache.TryGetValue(body.master.netId, out GigantamaxSnapshot s) ? s.phase : GigantamaxPhase.Base; }
        /// <summary>
        /// True once an Active snapshot is at least 25 seconds old, e.g. activeStarted 40 and Now
        /// 65.
        /// </summary>
        internal static bool Expired(CharacterBody body) { return body && body.master && Cache.TryGetValue(body.master.netId, out GigantamaxSnapshot s) && s.phase == GigantamaxPhase.Active && GigantamaxSession.Now - s.activeStarted >= 25; }
        /// <summary>
        /// Half-open window: started must lie in [activeStarted, activeStarted + 25) of the current
        /// Active snapshot.
        /// </summary>
        internal static bool StartedInTime(CharacterBody body, double started)
        { return body && body.master && Cache.TryGetValue(body.master.netId, out GigantamaxSnapshot s) && s.phase == GigantamaxPhase.Active && started >= s.activeStarted && started < s.activeStarted + 25; }
        /// <summary>
        /// Charge over required clamped to 0..1, or 0 with no snapshot.
        /// </summary>
        internal static float Progress(CharacterBody body) { return body && body.master && Cache.TryGetValue(body.master.netId, out GigantamaxSnapshot s) ? Mathf.Clamp01(s.charge / s.required) : 0; }

        /// <summary>
        /// start and count form the one-second transform window, snapshot is the next allowed
        /// snapshot reply, and sequences holds the last accepted request sequence per master.
        /// </summary>
        private sealed class Rate
        { internal double start, snapshot; internal int count; internal readonly Dictionary<NetworkInstanceId, uint> sequences = new Dictionary<NetworkInstanceId, uint>(); }
    }
}
