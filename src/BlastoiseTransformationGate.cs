/*
 * Decides when the player may transform and handles the body's death, its emotes and their
 * keyboard input. Allows checks the body's vitals, grounding and every state machine, current and
 * queued, before a transformation. BlastoiseEmoteInput runs each frame on the authoritative client
 * and either asks for a transformation or queues a BlastoiseEmote on the "Body" machine. The
 * emote's index is sent over the network so that every peer plays the same clip, sound and
 * effects. The death state keeps the corpse for four seconds and then removes it on the server.
 */
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor {
    // Central transformation/input predicate. A primary fire or a different special mid-transformation would resume a stale
    // local/network state on return.
    internal static class BlastoiseTransformationGate {
        /// <summary>
        /// Reads the non-public "nextState" field of EntityStateMachine. If the field is not found,
        /// NextStateField is null and Allows always returns false.
        /// </summary>
        private static readonly System.Reflection.FieldInfo NextStateField = typeof(EntityStateMachine).GetField("nextState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// Returns the state queued on the machine through the reflected field. It gives null when
        /// the machine is gone, when the field could not be found or when nothing is queued.
        /// </summary>
        private static EntityStates.EntityState Next(EntityStateMachine machine) => machine && NextStateField != null ? NextStateField.GetValue(machine) as EntityStates.EntityState : null;
        /// <summary>
        /// Only these two states count as harmless on the "Weapon" machine: idle or the primary
        /// fire that CancelPrimary can drop.
        /// </summary>
        private static bool PrimaryOrIdle(EntityStates.EntityState state) => state is Idle || state is WaterPulse;
        internal static bool Allows(CharacterBody body) {
            // The body must be alive, not frozen and grounded, and the reflected field must exist,
            // before any state machine is checked.
            if (!body || !body.healthComponent || !body.healthComponent.alive || body.healthComponent.isInFrozenState || !body.characterMotor || !body.characterMotor.isGrounded || NextStateField == null) return false;
            EntityStateMachine bodyMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            // The "Body" machine must be in its main state with nothing queued, so a
            // transformation never overrides another body state.
            if (!bodyMachine || !bodyMachine.IsInMainState() || bodyMachine.HasPendingState()) return false;
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>()) {
                if (machine == bodyMachine) continue;
                EntityStates.EntityState pending = Next(machine);
                // The "Weapon" machine may hold Idle or WaterPulse, both now and in its queue.
                // Every other machine must be Idle with nothing queued, so one busy skill machine
                // blocks the transformation.
                if (machine.customName == "Weapon") { if (!PrimaryOrIdle(machine.state) || (pending != null && !PrimaryOrIdle(pending))) return false; }
                else if (!(machine.state is Idle) || pending != null) return false;
            }
            return true;
        }
        internal static void CancelPrimary(CharacterBody body) {
            EntityStateMachine weaponMachine = body ? EntityStateMachine.FindByCustomName(body.gameObject, "Weapon") : null;
            // Drops a running or queued primary fire by forcing Idle. TryMegaEvolve calls this
            // only after Allows has passed, so WaterPulse is the only non-idle weapon state it can
            // find.
            if (weaponMachine && (weaponMachine.state is WaterPulse || Next(weaponMachine) is WaterPulse)) weaponMachine.SetState(new Idle());
        }
        /// <summary>
        /// A main key of None turns the shortcut off.
        /// </summary>
        internal static bool Pressed(KeyboardShortcut shortcut) {
            if (shortcut.MainKey == KeyCode.None) return false;
            // Shortcuts with modifiers go through KeyboardShortcut.IsDown. A bare key must not
            // fire while Alt or Command is held, so Alt+G does not trigger a plain G binding.
            if (shortcut.Modifiers.Any()) return shortcut.IsDown();
            return Input.GetKeyDown(shortcut.MainKey) && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt) && !Input.GetKey(KeyCode.LeftCommand) && !Input.GetKey(KeyCode.RightCommand);
        }
    }
    /// <summary>
    /// A death state that keeps the body in the scene instead of destroying it automatically, so
    /// the death clip can play out.
    /// </summary>
    public sealed class BlastoiseDeath : GenericCharacterDeath {
        protected override bool shouldAutoDestroy => false;
        public override void OnEnter() {
            base.OnEnter();
            Animator animator = GetModelAnimator();
            if (animator) {
                AimAnimator aim = animator.GetComponent<AimAnimator>();
                if (aim) aim.enabled = false;
                // Death is a one-shot Override clip with no parameter-driven exit; center the aim blend.
                animator.SetFloat("aimPitchCycle", 0.5f); animator.SetFloat("aimYawCycle", 0.5f);
                // A missing layer gives -1, so the weight is changed only when the additive idle
                // layer exists.
                int idle = animator.GetLayerIndex("Idle, Additive");
                if (idle >= 0) animator.SetLayerWeight(idle, 0f);
            }
            // Preserve launch/gravity, remove only horizontal speed once.
            if (characterMotor) characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            // Only the server destroys the object, after four seconds of fixed time, and the
            // destruction then reaches the clients.
            if (NetworkServer.active && fixedAge > 4f) Destroy(gameObject);
        }
    }
    /// <summary>
    /// A full-body emote on the "Body" machine. Index picks an entry in Animations: 0 is the roar,
    /// 1 the dance, 2 the rain. The roar ends on its own, while the other two loop until cancelled.
    /// </summary>
    public sealed class BlastoiseEmote : BaseState {
        internal static readonly string[] Animations = { "EmoteRoar", "EmoteDance", "EmoteRains" };
        /// <summary>
        /// Flash times in seconds of fixedAge, paired by position with FlashMuzzles, so the flashes
        /// alternate left and right. The mega tables add a fifth flash at 1.75 s from the back
        /// muzzle.
        /// </summary>
        private static readonly float[] FlashTimes = { 1.05f, 1.2f, 1.35f, 1.5f };
        private static readonly string[] FlashMuzzles = { "muzzleL", "muzzleR", "muzzleL", "muzzleR" };
        private static readonly float[] MegaFlashTimes = { 1.05f, 1.2f, 1.35f, 1.5f, 1.75f };
        private static readonly string[] MegaFlashMuzzles = { "muzzleL", "muzzleR", "muzzleL", "muzzleR", "MegaMuzzleBack" };
        private bool mega;
        internal int Index;
        private bool valid;
        private GameObject rain;
        private bool salvo;
        private int nextFlash;
        public override void OnEnter() {
            base.OnEnter();
            mega = BlastoiseForm.IsMegaForm(gameObject);
            // An invalid index is flagged instead of thrown, and FixedUpdate then returns to the
            // main state on authority.
            valid = Index >= 0 && Index < Animations.Length;
            // This guard only prevents array exceptions on an out-of-range index.
            if (!valid) {
                Plugin.Log.LogWarning($"EMOTE_INVALID_INDEX {Index}");
                return;
            }
            if (isAuthority && characterMotor) characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
            // The rain emote blends in over 0.4 s and the others over 0.2 s.
            PlayCrossfade("FullBody, Override", Animations[Index], Index == 2 ? 0.4f : 0.2f);
            if (Index == 0) Util.PlaySound("Play_Blastoise_Cry", gameObject);
            if (Index == 2 && BlastoiseContent.RainEmote && modelLocator) {
                // The rain effect is parented to the model base so it follows the body until
                // OnExit detaches it.
                rain = Object.Instantiate(BlastoiseContent.RainEmote, modelLocator.modelBaseTransform);
                rain.SetActive(true);
                Util.PlaySound("Play_Blastoise_Emote_Rain", gameObject);
            }
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            if (!valid) {
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            if (Index == 0) {
                // The salvo rides this crossfaded roar, not the attack state machine.
                if (!salvo && fixedAge >= 1.05f) { salvo = true; Util.PlaySound("Play_Blastoise_Emote_Salvo", gameObject); }
                // The mega form is sampled once in OnEnter, so a form change during the roar does
                // not switch tables.
                float[] flashes = mega ? MegaFlashTimes : FlashTimes;
                string[] muzzles = mega ? MegaFlashMuzzles : FlashMuzzles;
                // Missed frames on a burst catch up with fresh flashes; stale strobes are skipped, not dumped at once.
                while (nextFlash < flashes.Length && fixedAge >= flashes[nextFlash]) {
                    // nextFlash moves on even when a flash is skipped, so each time slot fires at
                    // most once.
                    int index = nextFlash++;
                    if (BlastoiseFlash.Fresh(fixedAge, flashes[index])) BlastoiseFlash.Muzzle(GetModelChildLocator()?.FindChild(muzzles[index]), GetModelTransform());
                }
            }
            if (!isAuthority) return;
            // Any movement above 0.1 in magnitude (0.01 squared), a jump or any held skill ends
            // the emote.
            bool cancel = inputBank && (inputBank.moveVector.sqrMagnitude > 0.01f || inputBank.jump.down || inputBank.skill1.down || inputBank.skill2.down || inputBank.skill3.down || inputBank.skill4.down);
            bool airborne = characterMotor && !characterMotor.isGrounded;
            // Only the roar has a fixed length of 2.9 s. The dance and the rain last until
            // cancelled or until the body leaves the ground.
            if (cancel || airborne || (Index == 0 && fixedAge >= 2.9f)) outer.SetNextStateToMain();
        }
        public override void OnExit() {
            if (valid) PlayCrossfade("FullBody, Override", "BufferEmpty", 0.3f);
            if (rain) {
                Util.PlaySound("Stop_Blastoise_Emote_Rain", gameObject);
                // The rain is detached from the model while keeping its world position, so it
                // stays where it fell. Emission stops while live particles finish, and the object
                // is removed after 2.5 s.
                rain.transform.SetParent(null, true);
                foreach (ParticleSystem particleSystem in rain.GetComponentsInChildren<ParticleSystem>()) particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                UnityEngine.Object.Destroy(rain, 2.5f);
            }
            base.OnExit();
        }
        /// <summary>
        /// The index travels as a single byte, so peers that did not pick the emote still choose
        /// the same clip.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write((byte)Index); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Index = reader.ReadByte(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
    public sealed class BlastoiseEmoteInput : MonoBehaviour {
        // Bound in Plugin before any NetworkUser.FixedUpdate can poll an emote.
        private static ConfigEntry<KeyboardShortcut>[] keys;
        private static ConfigEntry<KeyboardShortcut> megaKey;
        /// <summary>
        /// Falls back to G when Bind has not run yet.
        /// </summary>
        internal static KeyboardShortcut MegaShortcut => megaKey == null ? new KeyboardShortcut(KeyCode.G) : megaKey.Value;
        internal static void Bind(ConfigFile config) {
            keys = new[] {
                config.Bind("Emotes", "RoarKey", new KeyboardShortcut(KeyCode.Alpha1), "Rugido con salva de cañones. La misma tecla lo cancela."),
                config.Bind("Emotes", "DanceKey", new KeyboardShortcut(KeyCode.Alpha2), "Baile (bucle). La misma tecla lo cancela."),
                config.Bind("Emotes", "RainsKey", new KeyboardShortcut(KeyCode.Alpha3), "I bless the rains: lluvia a tus pies (bucle). La misma tecla lo cancela.")
            };
            megaKey = config.Bind("MegaEvolution", "Key", new KeyboardShortcut(KeyCode.G), "Mega Evolución: se pulsa con la barra de carga llena (daño a enemigos). La forma dura hasta morir.");
        }
        private CharacterBody body;
        private EntityStateMachine bodyMachine;
        private EntityStateMachine weaponMachine;
        private void Start() {
            body = GetComponent<CharacterBody>();
            EntityStateMachine[] machines = GetComponents<EntityStateMachine>();
            bodyMachine = machines.FirstOrDefault(m => m.customName == "Body");
            weaponMachine = machines.FirstOrDefault(m => m.customName == "Weapon");
        }
        /// <summary>
        /// Returns the position of the first shortcut that is down, which matches an Animations
        /// index, or -1. A key bound to None is skipped.
        /// </summary>
        private int PressedEmote() { for (int i = 0; i < keys.Length; i++) { KeyboardShortcut shortcut = keys[i].Value; if (shortcut.MainKey != KeyCode.None && shortcut.IsDown()) return i; } return -1; }
        private bool PlayerHasControl() {
            if (!Application.isFocused || PauseManager.isPaused) return false;
            // The body must belong to a local user whose interface has no focus and whose camera
            // targets this body with control allowed.
            LocalUser user = Util.LookUpBodyNetworkUser(body)?.localUser;
            if (user == null || user.eventSystem == null || user.isUIFocused) return false;
            CameraRigController rig = user.cameraRigController;
            return rig && rig.isControlAllowed && rig.target == gameObject;
        }
        private void TryMegaEvolve() {
            // A Gigantamax body does not queue a state here. It sends a request once the same
            // control, gate, form and charge checks pass.
            if (GigantamaxBody.Selected(body)) {
                BlastoiseForm gigantamaxForm = body.GetComponent<BlastoiseForm>();
                BlastoiseMegaCharge gigantamaxCharge = BlastoiseMegaCharge.For(body, false);
                // Charge comes from the local charge component when one exists, otherwise from the
                // network progress, which must reach 1. IgnoreCharge skips both.
                if (PlayerHasControl() && BlastoiseTransformationGate.Allows(body) && gigantamaxForm && !gigantamaxForm.IsMega && !gigantamaxForm.MegaUsed && (BlastoiseMegaCharge.IgnoreCharge || (gigantamaxCharge ? gigantamaxCharge.Full : GigantamaxNetwork.Progress(body) >= 1f))) GigantamaxNetwork.Request(body);
                return;
            }
            // The mega path needs its model prefab, so without it the key does nothing.
            if (!BlastoiseContent.MegaModelPrefab || bodyMachine.HasPendingState() || !PlayerHasControl()) return;
            BlastoiseForm form = body.GetComponent<BlastoiseForm>();
            if (!form || form.IsMega || form.MegaUsed) return;
            BlastoiseMegaCharge charge = BlastoiseMegaCharge.For(body, false);
            if ((!BlastoiseMegaCharge.IgnoreCharge && !(charge ? charge.Full : GigantamaxNetwork.Progress(body) >= 1f)) || !BlastoiseTransformationGate.Allows(body)) return;
            // Any primary fire is cleared first, so it cannot resume after the transformation
            // state.
            BlastoiseTransformationGate.CancelPrimary(body);
            bodyMachine.SetNextState(new BlastoiseMegaEvolve());
        }
        private void Update() {
            // Input is read only on the client with authority over a player-controlled body, and
            // only after Bind has filled the key table.
            if (keys == null || !body || !bodyMachine || !body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            // A mega key press uses up the frame, so emote keys pressed in the same frame are
            // ignored.
            if (megaKey != null && BlastoiseTransformationGate.Pressed(megaKey.Value)) { TryMegaEvolve(); return; }
            int pressed = PressedEmote();
            if (pressed < 0 || bodyMachine.HasPendingState() || !PlayerHasControl()) return;
            // Pressing the key of the running emote stops it. Another emote key does nothing until
            // the current one ends.
            if (bodyMachine.state is BlastoiseEmote active) {
                if (active.Index == pressed) bodyMachine.SetNextStateToMain();
                return;
            }
            // A new emote starts only from the main body state, with the weapon idle and the body
            // on the ground.
            if (!bodyMachine.IsInMainState() || (weaponMachine && !(weaponMachine.state is Idle))) return;
            if (!body.characterMotor || !body.characterMotor.isGrounded) return;
            bodyMachine.SetNextState(new BlastoiseEmote { Index = pressed });
        }
    }
}
