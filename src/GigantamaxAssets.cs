/*
 * Checks and prepares the Gigantamax visual assets, then uses per-cannon angle tables to decide
 * whether a turret may aim in a given direction. Create compares the bundle file's SHA-256 with a
 * fixed hash and loads the model, the animator controller and a JSON limits asset. It then checks
 * the cannon hierarchy, clip lengths and effect prefabs, and CreateMortar and CreateCannonade do
 * the same for their effects. Any exception thrown inside Create goes to Disable, which leaves
 * Ready false and stores the message in Failure, so callers should check Ready before using these
 * static fields. Visual clones bundle prefabs and rewrites their materials through Convert, and
 * Aim reads the Limits that Create fills.
 */
using Newtonsoft.Json.Linq;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Networking;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor {
    internal static class GigantamaxAssets {
        /// <summary>
        /// Compared in Create against the file's SHA-256 written as uppercase hex with the dashes
        /// removed.
        /// </summary>
        internal const string BundleHash = "A0417937A53D0012B8012A7345BB46C589618B519F6ECB745A8BC440219A29F3";
        /// <summary>
        /// In degrees; the JSON minElevation must equal this value exactly, and ElevationAllowed
        /// converts it to a sine.
        /// </summary>
        internal const float MinElevation = -15f;
        internal static GameObject Model, Cloud, Flash, Impact, Evolve, Return, Slam;
        internal static GameObject MortarCharge, MortarShot, MortarShell, MortarImpact, MortarFlight;
        internal static GameObject CannonadePrime, CannonadeTracer, CannonadeCoreShot, CannonadeOrb, CannonadeBlast, CannonadeProjectile, FlashEffect, ImpactEffect;
        internal static float CannonadeRadius;
        internal static RuntimeAnimatorController Controller;
        internal static bool Ready;
        internal static string Failure;
        /// <summary>
        /// Keyed by cannon letter 'A' to 'O'; each array holds 24 maximum cone angles in degrees,
        /// one for each 15-degree heading bin used by Aim.
        /// </summary>
        internal static readonly Dictionary<char, float[]> Limits = new Dictionary<char, float[]>();

        /// <summary>
        /// Cannons J to O may have table entries up to 150 degrees; every other cannon is capped at
        /// 60.
        /// </summary>
        internal static bool Upper(char id) { return id >= 'J' && id <= 'O'; }
        /// <summary>
        /// The normalized y component is the sine of the elevation, and sin(-15°) is about -0.259,
        /// so a direction 10° below the horizon passes and one 20° below fails; NaN, infinite or
        /// near-zero vectors are rejected first.
        /// </summary>
        internal static bool ElevationAllowed(Vector3 direction) {
            return Finite(direction.x) && Finite(direction.y) && Finite(direction.z) && direction.sqrMagnitude >= 0.000001f && direction.normalized.y >= Mathf.Sin(MinElevation * Mathf.Deg2Rad);
        }

        internal static void Disable(string reason) { Ready = false; Failure = reason; Plugin.Log.LogError("GMAX_DISABLED " + reason); }

        /// <summary>
        /// Searches inactive descendants and the root itself, returns the first match in
        /// GetComponentsInChildren order when names repeat, and returns null when there is no
        /// match.
        /// </summary>
        internal static Transform Find(Transform root, string name) {
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }

        internal static void Create(string bundlePath, Material water) {
            try {
                using (var file = File.OpenRead(bundlePath))
                using (var sha = SHA256.Create()) {
                    // BitConverter gives "AB-CD-..." in uppercase; removing the dashes puts it in
                    // BundleHash's format. The file stream is closed before any asset is loaded.
                    string hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                    if (hash != BundleHash) throw new InvalidDataException("Animation bundle differs from the approved Gigantamax bundle; Mega/base remain available.");
                }
                var bundle = Plugin.AnimationBundle;
                Model = bundle.LoadAsset<GameObject>("GigantamaxBlastoiseMdl");
                Controller = bundle.LoadAsset<RuntimeAnimatorController>("animGigantamaxBlastoise");
                var limitJson = bundle.LoadAsset<TextAsset>("GmaxTurretLimits");
                if (!Model || !Controller || !limitJson) throw new InvalidDataException("Missing model/controller/limits.");
                var data = JObject.Parse(limitJson.text);
                // Aim hardcodes 15-degree bins and 24 entries, so the table must have been
                // authored with that step.
                if ((int)data["headingStep"] != 15) throw new InvalidDataException("headingStep must be 15.");
                // The null checks come first so the float casts are never applied to a missing
                // key; 150 matches the cap that Upper enforces.
                if (data["maxTilt"] == null || data["minElevation"] == null || (float)data["maxTilt"] != 150f || (float)data["minElevation"] != MinElevation) {
                    throw new InvalidDataException("Expected maxTilt=150 and minElevation=-15.");
                }
                var cannons = (JObject)data["cannons"];
                if (cannons.Count != 15) throw new InvalidDataException("Expected exactly 15 cannons.");
                // Without this clear, calling Create again would throw on the duplicate keys
                // passed to Add.
                Limits.Clear();
                for (char id = 'A'; id <= 'O'; id++) {
                    var values = cannons[id.ToString()]?.ToObject<float[]>();
                    // 24 entries cover 360/15 heading bins, and each must be finite and between 0
                    // and its cannon's cap.
                    if (values == null || values.Length != 24 || values.Any(v => !Finite(v) || v < 0f || v > (Upper(id) ? 150f : 60f))) throw new InvalidDataException("Invalid cannon table " + id);
                    Limits.Add(id, values);
                    // The base must be the turret joint's direct parent, and the joint must
                    // contain a Feeler and a GmaxMuzzle for the same letter. If this check fails,
                    // the tables added so far stay in Limits, but Ready remains false.
                    var basis = Find(Model.transform, "GmaxTurretBase" + id); var joint = Find(Model.transform, "GmaxTurret" + id);
                    if (!basis || !joint || joint.parent != basis || !Find(joint, "Feeler" + id) || !Find(joint, "GmaxMuzzle" + id)) throw new InvalidDataException("Invalid cannon hierarchy " + id);
                }
                if (!Find(Model.transform, "GmaxCloudAnchor")) throw new InvalidDataException("Missing GmaxCloudAnchor.");
                Cloud = Visual("BlastoiseGigantamaxCloud", water);
                Flash = Visual("BlastoiseGmaxCannonFlash", water);
                Impact = Visual("BlastoiseGmaxCannonImpact", water);
                Evolve = Visual("BlastoiseGmaxEvolve", water);
                Return = Visual("BlastoiseGmaxReturn", water);
                Slam = Visual("BlastoiseGmaxSlamArms", water);
                var contact = Find(Slam.transform, "Contact");
                // The Contact child must sit at exactly (0,0,5) within 0.0001, and the slam root
                // must have unit scale.
                if (!contact || Vector3.Distance(contact.localPosition, new Vector3(0f, 0f, 5f)) > 0.0001f || Slam.transform.localScale != Vector3.one) {
                    throw new InvalidDataException("Slam requires world scale1 and Contact(0,0,5).");
                }
                if (!Controller.animationClips.Any(c => c.name == "GmaxSlamArms" && Mathf.Abs(c.length - 1.5f) < 0.02f)) {
                    throw new InvalidDataException("Missing 1.5s GmaxSlamArms clip.");
                }
                foreach (string ringName in new[] { "ShockRing", "RedLightningRing" }) {
                    var ring = Find(contact, ringName)?.GetComponent<ParticleSystem>();
                    if (!ring) throw new InvalidDataException("Missing Slam ring " + ringName);
                    var main = ring.main;
                    // Shortens each ring so its delay plus lifetime ends at 0.45 s: a maximum
                    // delay of 0.1 gives a lifetime of 0.35, and a delay of 0.44 or more is
                    // clamped to a lifetime of 0.01.
                    main.startLifetime = Mathf.Max(0.01f, 0.45f - main.startDelay.constantMax);
                }
                // Same setup as RegisterMortarEffect, with the slam impact sound and a 2.7 s
                // lifetime.
                var contactEffect = Slam.AddComponent<EffectComponent>();
                contactEffect.applyScale = false;
                contactEffect.soundName = GigantamaxAudio.SlamImpact;
                var slamAttributes = Slam.AddComponent<VFXAttributes>();
                slamAttributes.vfxPriority = VFXAttributes.VFXPriority.Always;
                slamAttributes.DoNotPool = true;
                var slamTimer = Slam.AddComponent<DestroyOnTimer>();
                slamTimer.duration = 2.7f;
                Slam.AddComponent<GigantamaxSlamEffect>();
                Plugin.Log.LogInfo("GMAX_SLAM_ASSETS_READY clip=1.5 impact=0.6 Contact=(0,0,5) ring=15m/0.45s provisional-icon=True");
                // Exceptions from these two helpers reach the catch below, so a failed mortar or
                // cannonade check disables the whole form.
                CreateMortar(water);
                CreateCannonade(water);

                // This check runs last, so Ready becomes true only after every earlier check has
                // passed.
                var camAnchor = Find(Evolve.transform, "GmaxCamAnchor");
                if (!camAnchor || !camAnchor.GetComponent<Camera>()) throw new InvalidDataException("Missing GmaxCamAnchor/Camera.");
                Ready = true;
                Plugin.Log.LogInfo("GMAX_ASSETS_READY bundle=" + BundleHash + " cannons=15 limits=15x24");
            } catch (Exception e) { Disable("assets: " + e.Message); }
        }

        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        private static void CreateCannonade(Material water) {
            string[] clips = { "GmaxCannonade", "GmaxCannonadeUp10", "GmaxCannonadeUp20", "GmaxCannonadeUp30", "GmaxCannonadeUp40" };
            // Each of the five cannonade clips must last 3.05 s, within 0.01 s.
            foreach (string clipName in clips) if (!Controller.animationClips.Any(c => c.name == clipName && Mathf.Abs(c.length - 3.05f) < 0.01f)) throw new InvalidDataException("Missing Cannonade clip " + clipName);
            CannonadePrime = Visual("BlastoiseGmaxCannonadePrime", water); CannonadeTracer = Visual("BlastoiseGmaxCannonadeTracer", water); CannonadeCoreShot = Visual("BlastoiseGmaxCannonadeCoreShot", water);
            CannonadeOrb = Visual("BlastoiseGmaxCannonadeOrb", water); CannonadeBlast = Visual("BlastoiseGmaxCannonadeBlast", water);
            // CannonadeRadius becomes the greatest distance from the orb's origin to any Water or
            // Foam vertex, measured in orb-local space. For example, a vertex at (0,0,2) under a
            // child scaled by 3 counts as 6. The value is never reset, so it only grows across
            // calls, and if no Water or Foam mesh exists it stays 0 and the check below throws.
            foreach (var mesh in CannonadeOrb.GetComponentsInChildren<MeshFilter>(true).Where(m => m.name == "Water" || m.name == "Foam")) {
                if (!mesh.sharedMesh || !mesh.sharedMesh.isReadable) throw new InvalidDataException("Cannonade physical mesh not readable " + mesh.name);
                var toOrb = CannonadeOrb.transform.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
                foreach (var vertex in mesh.sharedMesh.vertices) CannonadeRadius = Mathf.Max(CannonadeRadius, toOrb.MultiplyPoint3x4(vertex).magnitude);
            }
            if (!Finite(CannonadeRadius) || CannonadeRadius <= 0f) throw new InvalidDataException("Cannonade Water/Foam physical radius missing.");
            RegisterMortarEffect(CannonadeBlast, 2.9f, GigantamaxAudio.CannonadeBlast);
            CannonadeBlast.AddComponent<GigantamaxCannonadeEffect>();
            // These are new clones, separate from Flash and Impact, so the components added here
            // do not change those two.
            FlashEffect = Visual("BlastoiseGmaxCannonFlash", water); RegisterMortarEffect(FlashEffect, 0.4f); FlashEffect.AddComponent<GigantamaxCannonadeFlash>();
            ImpactEffect = Visual("BlastoiseGmaxCannonImpact", water); RegisterMortarEffect(ImpactEffect, 0.8f);
            // The template is kept inactive while its components are added; it is destroyed once
            // cloned, and only the clone is activated.
            var projectileTemplate = new GameObject("BlastoiseGmaxCannonadeProjectileTemplate"); projectileTemplate.SetActive(false);
            projectileTemplate.AddComponent<NetworkIdentity>(); projectileTemplate.AddComponent<GigantamaxCannonadeProjectile>();
            CannonadeProjectile = PrefabAPI.InstantiateClone(projectileTemplate, "BlastoiseGmaxCannonadeProjectile"); UnityEngine.Object.DestroyImmediate(projectileTemplate); CannonadeProjectile.SetActive(true);
            Plugin.Log.LogInfo("GMAX_CANNONADE_ASSETS_READY physical-radius=" + CannonadeRadius + " range=120 blast=14 duration=3.05 provisional-icon=True");
        }

        private static void CreateMortar(Material water) {
            // Each pair is a clip name and its required length in seconds, with a tolerance of
            // 0.02 s.
            foreach (var clip in new[] { ("GmaxCannonCharge", 0.5f), ("GmaxCannonFire", 0.6f) })
                if (!Controller.animationClips.Any(c => c.name == clip.Item1 && Mathf.Abs(c.length - clip.Item2) < 0.02f)) throw new InvalidDataException("Missing mortar clip " + clip.Item1);
            MortarCharge = Visual("BlastoiseGmaxCannonCharge", water);
            MortarShot = Visual("BlastoiseGmaxCannonShot", water);
            MortarShell = Visual("BlastoiseGmaxMortarShell", water);
            MortarImpact = Visual("BlastoiseGmaxMortarImpact", water);
            if (!MortarImpact.GetComponentsInChildren<Animation>(true).Any(a => a.clip && a.clip.legacy && a.clip.name == "animGmaxWhirlpool")) throw new InvalidDataException("Missing legacy animGmaxWhirlpool.");
            foreach (string requested in new[] { "Water", "Foam" }) {
                // Transform.Find takes only the direct children Water and Foam of Whirlpool.
                // Convert copies CloudRemapLite materials unchanged, which keeps this check true
                // after Visual runs.
                var renderer = Find(MortarImpact.transform, "Whirlpool")?.Find(requested)?.GetComponent<Renderer>();
                if (!renderer || !renderer.sharedMaterials.All(m => m && m.shader && m.shader.name == "Blastoise/CloudRemapLite")) throw new InvalidDataException("Whirlpool mesh must preserve CloudRemapLite: " + requested);
            }
            RegisterMortarEffect(MortarShot, 2.3f, GigantamaxAudio.MortarFire);
            MortarShot.AddComponent<GigantamaxMortarEffect>();
            RegisterMortarEffect(MortarImpact, 2.7f, GigantamaxAudio.MortarImpact); MortarImpact.AddComponent<GigantamaxMortarEffect>().impact = true;
            var flightTemplate = new GameObject("BlastoiseGmaxMortarFlightTemplate");
            flightTemplate.SetActive(false);
            RegisterMortarEffect(flightTemplate, 1.3f); flightTemplate.AddComponent<GigantamaxMortarFlightPresentation>();
            // The flight template is handled like the projectile template: it is kept inactive
            // while configured, destroyed after cloning, and only the clone is activated.
            MortarFlight = PrefabAPI.InstantiateClone(flightTemplate, "BlastoiseGmaxMortarFlightRuntime", false); UnityEngine.Object.DestroyImmediate(flightTemplate); MortarFlight.SetActive(true);
            Plugin.Log.LogInfo("GMAX_MORTAR_ASSETS_READY charge=0.5 fire=0.6 flight=0.3+0.33 radius=11 whirlpool=0.7 legacy=preserved provisional-icon=True");
        }

        /// <summary>
        /// Also used for the cannonade effects; an empty sound name is stored when no sound is
        /// given.
        /// </summary>
        private static void RegisterMortarEffect(GameObject effect, float lifetime, string sound = "") {
            var component = effect.AddComponent<EffectComponent>();
            component.applyScale = false;
            component.soundName = sound;
            var attributes = effect.AddComponent<VFXAttributes>();
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
            attributes.DoNotPool = true;
            var timer = effect.AddComponent<DestroyOnTimer>();
            timer.duration = lifetime;
        }

        /// <summary>
        /// Rejects any prefab that carries MonoBehaviours or Colliders, so the clone holds only
        /// visual parts. Particles keep simulating while off screen, and any cameras in the prefab
        /// are disabled.
        /// </summary>
        private static GameObject Visual(string name, Material water) {
            var source = Plugin.AnimationBundle.LoadAsset<GameObject>(name); if (!source) throw new InvalidDataException("Missing " + name);
            if (source.GetComponentsInChildren<MonoBehaviour>(true).Length != 0 || source.GetComponentsInChildren<Collider>(true).Length != 0)
                throw new InvalidDataException("Unexpected script/collider in " + name);
            var clone = PrefabAPI.InstantiateClone(source, name + "Runtime", false);
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
                renderer.sharedMaterials = renderer.sharedMaterials.Select(m => Convert(m, water)).ToArray();
            foreach (var particles in clone.GetComponentsInChildren<ParticleSystem>(true)) {
                var main = particles.main;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            }
            foreach (var camera in clone.GetComponentsInChildren<Camera>(true)) camera.enabled = false;
            clone.SetActive(true);
            return clone;
        }

        internal static Material Convert(Material original, Material water = null) {
            if (!original || !original.shader) throw new InvalidDataException("Gmax material/shader missing.");
            string shaderName = original.shader.name;
            // These two authored shaders are copied unchanged, but only if the current platform
            // supports them.
            if (shaderName == "Blastoise/GmaxSilhouette" || shaderName == "Blastoise/CloudRemapLite") {
                if (!original.shader.isSupported) throw new InvalidDataException("Unsupported authored shader " + shaderName);
                return new Material(original);
            }
            // Shader names containing "Standard" map to HgStandardTemplate; every other shader
            // maps to the water material passed in.
            bool standard = shaderName.Contains("Standard");
            var result = new Material(standard ? BlastoiseContent.HgStandardTemplate : water) { name = original.name };
            result.mainTexture = original.mainTexture;
            result.mainTextureScale = original.mainTextureScale;
            result.mainTextureOffset = original.mainTextureOffset;
            Color color = original.HasProperty("_Color") ? original.GetColor("_Color") : Color.white;
            if (standard) {
                result.SetColor("_Color", color);
                // Only materials with "eye" in their name, in any case, keep emission; all others
                // get black emission at power 0.
                bool eye = original.name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0;
                result.SetColor("_EmColor", eye && original.HasProperty("_EmissionColor") ? original.GetColor("_EmissionColor") : Color.black);
                result.SetFloat("_EmPower", eye ? 1f : 0f);
                result.SetTexture("_EmTex", eye && original.HasProperty("_EmissionMap") ? original.GetTexture("_EmissionMap") : null);
                result.SetTexture("_NormalTex", original.HasProperty("_BumpMap") ? original.GetTexture("_BumpMap") : null);
            } else {
                // The tint comes from the original _TintColor, or from its _Color when it has
                // none, and _Color is then set to white so the tint is not applied twice.
                if (result.HasProperty("_TintColor")) result.SetColor("_TintColor", original.HasProperty("_TintColor") ? original.GetColor("_TintColor") : color);
                if (result.HasProperty("_Color")) result.SetColor("_Color", Color.white);
                result.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                // Shaders with "Alpha Blended" in their name get normal alpha blending; all others
                // get additive blending (SrcAlpha, One).
                result.SetFloat("_DstBlend", shaderName.Contains("Alpha Blended") ? (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha : (float)UnityEngine.Rendering.BlendMode.One);
            }
            return result;
        }

        /// <summary>
        /// The cone angle is measured from local forward, and the heading of the rotation axis in
        /// the XY plane picks a bin. A heading of 37° gives bin 2, so the limit is min(table[2],
        /// table[3]); 350° gives bin 23, which wraps to table[0]. On success the rotation turns
        /// forward onto the requested direction.
        /// </summary>
        internal static bool Aim(char id, Vector3 localDirection, out Quaternion rotation) {
            rotation = Quaternion.identity;
            if (!Finite(localDirection.x) || !Finite(localDirection.y) || !Finite(localDirection.z) || localDirection.sqrMagnitude < 0.000001f) return false;
            var dir = localDirection.normalized;
            float cone = Vector3.Angle(Vector3.forward, dir);
            // A direction straight ahead succeeds before any table lookup, so this result does not
            // depend on the id.
            if (cone < 0.0001f) return true;
            var axis = Vector3.Cross(Vector3.forward, dir);
            // A near-zero cross product here means the direction is almost exactly backward,
            // because straight ahead was handled above.
            if (axis.sqrMagnitude < 0.0000001f || !Limits.TryGetValue(id, out var table)) return false;
            float heading = Mathf.Repeat(Mathf.Atan2(axis.y, axis.x) * Mathf.Rad2Deg, 360f);
            int bin = Mathf.FloorToInt(heading / 15f) % 24;
            float limit = Mathf.Min(table[bin], table[(bin + 1) % 24]);
            if (cone > limit + 0.0001f) return false;
            rotation = Quaternion.AngleAxis(cone, axis.normalized);
            return true;
        }
    }
}
