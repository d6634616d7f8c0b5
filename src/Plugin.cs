/*
 * Registers the mod with BepInEx, requiring every player to run the same version, and wires its
 * systems together at startup: config entries, event handlers, helper components, the content pack
 * provider and a sound bank load once the game has loaded. It also detours
 * CharacterBody.RecalculateStats so that, after the normal calculation, the body's damage, speed
 * and acceleration can be adjusted through their non-public setters. LoadAssets reads the base
 * asset bundle embedded in the DLL and then the animation bundle from disk.
 */
using BepInEx;
using BepInEx.Logging;
using HG;
using MonoMod.RuntimeDetour;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace BlastoiseSurvivor
{
    [BepInPlugin(Guid, "Blastoise Survivor", Version)] [BepInDependency(R2API.PrefabAPI.PluginGUID)] [BepInDependency(R2API.LanguageAPI.PluginGUID)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welneria.pokemon.blastoise", Version = "0.5.16";
        private const string BaseBundleResource = "BlastoiseSurvivor.Assets.blastoisebase";
        internal static ManualLogSource Log;
        internal static AssetBundle Assets;
        internal static AssetBundle AnimationBundle;
        internal static RuntimeAnimatorController AnimationController;
        internal static RuntimeAnimatorController MegaController;
        /// <summary>
        /// Read from config in Awake; an empty value means the file next to the plugin DLL.
        /// </summary>
        private static string animationPath;
        private static string soundBankPath;
        internal static string LoadedAnimationPath;
        private MonoMod.RuntimeDetour.Hook rainStatsHook;
        /// <summary>
        /// Open delegates to CharacterBody's property setters, built once in InstallRainDanceStats
        /// and called with the body as first argument.
        /// </summary>
        private static Action<CharacterBody, float> setDamage, setMoveSpeed, setAcceleration;

        private void Awake()
        {
            // The stats hook is installed first; if the required members are missing it throws,
            // and Awake stops before anything else registers.
            Log = Logger; InstallRainDanceStats();
            animationPath = Config.Bind("Assets", "AnimationBundle", "", "Private animation bundle. Empty loads blastoiseanimation next to this plugin DLL.").Value;
            soundBankPath = Config.Bind("Assets", "SoundBank", "", "Private Blastoise.bnk. Empty loads it next to this plugin DLL.").Value;
            BlastoiseEmoteInput.Bind(Config); BlastoiseMegaCharge.Bind(Config); GigantamaxHealth.Install(); gameObject.AddComponent<GigantamaxNetwork>();
            GlobalEventManager.onServerDamageDealt += BlastoiseMegaCharge.OnDamageDealt; GlobalEventManager.onCharacterDeathGlobal += BlastoiseMegaCharge.OnDeath; gameObject.AddComponent<BlastoiseMegaHud>(); gameObject.AddComponent<GigantamaxNoticeHud>();
            RoR2Application.onLoad += LoadSoundBank;
            ContentManager.collectContentPackProviders += add => add(new BlastoiseContent());
            Logger.LogInfo("Blastoise " + Version + "; Unity " + Application.unityVersion + "; content provider registered.");
        }
        private void OnDestroy()
        {
            rainStatsHook?.Dispose(); rainStatsHook = null;
            GigantamaxHealth.Dispose(); IceBeamAnimationCompatibility.Dispose();
        }
        private void InstallRainDanceStats()
        {
            // Setters are fetched even when non-public, while RecalculateStats must be a public
            // instance method.
            MethodInfo damage = typeof(CharacterBody).GetProperty("damage")?.GetSetMethod(true), speed = typeof(CharacterBody).GetProperty("moveSpeed")?.GetSetMethod(true), acceleration = typeof(CharacterBody).GetProperty("acceleration")?.GetSetMethod(true), recalculate = typeof(CharacterBody).GetMethod("RecalculateStats", BindingFlags.Instance| BindingFlags.Public);
            if (damage == null || speed == null || acceleration == null || recalculate == null) throw new InvalidOperationException("Blastoise requires installed CharacterBody damage/moveSpeed setters and RecalculateStats API.");
            setDamage = (Action<CharacterBody,float>)damage.CreateDelegate(typeof(Action<CharacterBody,float>)); setMoveSpeed = (Action<CharacterBody,float>)speed.CreateDelegate(typeof(Action<CharacterBody,float>)); setAcceleration = (Action<CharacterBody,float>)acceleration.CreateDelegate(typeof(Action<CharacterBody,float>));
            // From here every RecalculateStats call goes through RainDanceStats until OnDestroy
            // disposes the hook.
            rainStatsHook = new Hook(recalculate, (Action<Action<CharacterBody>, CharacterBody>)RainDanceStats);
        }
        /// <summary>
        /// Adjusts the freshly computed stats in a fixed order, and only during a run:
        /// GigantamaxMotor bodies are capped at 6 speed and 8 acceleration, the rain buff
        /// multiplies damage by 1.15, and an active mega ShellDash on the Body machine multiplies
        /// speed by 1.2. A Gigantamax body with BlastoiseForm at speed 10 and the dash boost ends
        /// at 7.2.
        /// </summary>
        private static void RainDanceStats(Action<CharacterBody> original, CharacterBody body)
        {
            original(body); if (!Run.instance) return;
            if (body.GetComponent<GigantamaxMotor>()) { setMoveSpeed(body, Mathf.Min(6f, body.moveSpeed)); setAcceleration(body, Mathf.Min(8f, body.acceleration)); }
            if (RainDanceAssets.Buff && body.HasBuff(RainDanceAssets.Buff)) setDamage(body, body.damage * 1.15f);
            // Only the first Body machine with a boosting ShellDash applies the boost; the return
            // stops any further multiplication.
            if (body.GetComponent<BlastoiseForm>())
                foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
                    if (machine.customName == "Body" && machine.state is ShellDash dash && dash.MegaMovementBoostActive) { setMoveSpeed(body, body.moveSpeed * 1.2f); return; }
        }

        internal static void LoadAssets()
        {
            // The embedded bundle is copied into a byte array so it can be loaded from memory; a
            // missing resource or unreadable bundle throws InvalidDataException.
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(BaseBundleResource))
            {
                if (stream == null) throw new InvalidDataException("The embedded Blastoise base bundle is missing: " + BaseBundleResource);
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    try { Assets = AssetBundle.LoadFromMemory(buffer.ToArray()); }
                    catch (Exception exception) { throw new InvalidDataException("Cannot load the embedded Blastoise base bundle; rebuild or reinstall the complete mod DLL.", exception); }
                }
            }

            // A bundle without the BlastoiseMdl prefab is treated as unusable.
            if (!Assets || !Assets.LoadAsset<GameObject>("BlastoiseMdl")) throw new InvalidDataException("The embedded Blastoise base bundle is invalid or does not contain BlastoiseMdl.");
            Log.LogInfo("BLASTOISE_BASE_BUNDLE_READY source=embedded resource=" + BaseBundleResource);
            // An empty or blank config value resolves to blastoiseanimation beside the DLL.
            string path = string.IsNullOrWhiteSpace(animationPath) ? Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "blastoiseanimation") : animationPath;
            IceBeamAnimationCompatibility.Load(path);
            LoadedAnimationPath = path;
            BlastoiseSkins.LoadAssets();
            // AnimationController has to be set by the loads above by now, since its name and clip
            // count are read here.
            Log.LogInfo("ANIMATION_BUNDLE_READY controller=" + AnimationController.name + " clips=" + AnimationController.animationClips.Length + " file=" + path);
        }
        private static void LoadSoundBank()
        {
            // A missing file only logs a warning and the mod carries on without the bank.
            string file = string.IsNullOrWhiteSpace(soundBankPath) ? Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Blastoise.bnk") : soundBankPath;
            if (!File.Exists(file)) { Log.LogWarning("SOUNDBANK_MISSING " + file); return; }
            // The array is pinned so its address stays fixed while Wwise copies it, and unpinned
            // right after the call; the result is logged, not checked.
            byte[] bytes = File.ReadAllBytes(file); GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            AKRESULT result = AkSoundEngine.LoadBankMemoryCopy(pin.AddrOfPinnedObject(), (uint)bytes.Length, out uint bank); pin.Free();
            Log.LogInfo("SOUNDBANK_READY result=" + result + " id=" + bank + " initialized=" + AkSoundEngine.IsInitialized() + " file=" + file);
        }
    }
}
