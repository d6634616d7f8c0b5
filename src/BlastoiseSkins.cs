/*
 * Builds the default and shiny skins for the survivor's model and keeps the visible materials in
 * line with the chosen skin at run time. LoadAssets fills the materials that Register reads, and
 * it fails fast if a bundle asset or the private mainSkinnedMeshRenderer field is missing.
 * Register creates both SkinDefs, with generated icons and the achievement unlockable, and
 * attaches BlastoiseSkinVisual. That component rebuilds materials from the original renderers
 * whenever a skin is applied, and defers to the Mega appearance while the body is in Mega form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;

namespace BlastoiseSurvivor
{
    internal static class BlastoiseSkins
    {
        /// <summary>
        /// These indices are both positions in the skins array built by Register and the values
        /// CharacterBody.skinIndex takes.
        /// </summary>
        internal const int Default = 0;
        internal const int Shiny = 1;
        /// <summary>
        /// Maps each Mega material's name to its shiny counterpart, for example matMegaBlastoiseEye
        /// to matMegaBlastoiseShinyEye.
        /// </summary>
        private static readonly Dictionary<string, Material> megaShiny = new Dictionary<string, Material>();
        /// <summary>
        /// Reflection handle for a non-public CharacterModel field; it is null when the game lacks
        /// that field, which LoadAssets turns into an error.
        /// </summary>
        private static readonly FieldInfo MainRenderer = typeof(CharacterModel).GetField("mainSkinnedMeshRenderer",
                                                                                          BindingFlags.Instance | BindingFlags.NonPublic);
        internal static RuntimeAnimatorController MenuController;
        internal static Material ShinyBodyA;
        internal static Material ShinyBodyB;

        /// <summary>
        /// Throws instead of returning null, so a missing bundle asset stops loading at startup and
        /// the message names the asset.
        /// </summary>
        internal static T Require<T>(string name) where T : UnityEngine.Object
        {
            T asset = Plugin.AnimationBundle.LoadAsset<T>(name);
            if (!asset)
                throw new InvalidOperationException("Skin integration requires bundle asset: " + name);
            return asset;
        }

        internal static void LoadAssets()
        {
            MenuController = Require<RuntimeAnimatorController>("animBlastoiseMenu");
            ShinyBodyA = Require<Material>("matBlastoiseShinyBodyA");
            ShinyBodyB = Require<Material>("matBlastoiseShinyBodyB");
            foreach (string part in new[] { "BodyA", "BodyB", "Eye" })
                megaShiny["matMegaBlastoise" + part] = Require<Material>("matMegaBlastoiseShiny" + part);
            // Loaded only to prove the asset exists; the result is discarded.
            Require<GameObject>("BlastoiseShellSlide");
            if (MainRenderer == null)
                throw new InvalidOperationException("Installed CharacterModel API has no mainSkinnedMeshRenderer field.");
        }

        /// <summary>
        /// Null or non-shiny requests pass through unchanged; a shiny request for a material
        /// outside the three mapped names throws instead of showing the normal material.
        /// </summary>
        internal static Material MegaMaterial(Material original, bool shiny)
        {
            if (!original || !shiny)
                return original;
            if (megaShiny.TryGetValue(original.name, out Material replacement))
                return replacement;
            throw new InvalidOperationException("No shiny counterpart for Mega material: " + original.name);
        }

        internal static bool IsShiny(CharacterBody body)
        {
            return body && body.skinIndex == Shiny;
        }

        internal static void RefreshModel(CharacterModel model)
        {
            // Points the model's main renderer at the first SkinnedMeshRenderer among its base
            // infos (null if there is none) and forces an update so the renderer changes take
            // effect.
            MainRenderer.SetValue(model, model.baseRendererInfos.Select(info => info.renderer).OfType<SkinnedMeshRenderer>().FirstOrDefault());
            model.forceUpdate = true;
        }

        internal static UnlockableDef Register(GameObject model)
        {
            CharacterModel.RendererInfo[] defaults = model.GetComponent<CharacterModel>().baseRendererInfos;
            // RendererInfo is a struct, so Clone gives independent copies and editing shinyInfos
            // leaves the default array untouched.
            CharacterModel.RendererInfo[] shinyInfos = (CharacterModel.RendererInfo[])defaults.Clone();
            bool foundA = false, foundB = false;
            // Every renderer named body_a or body_b gets its shiny material; each name must appear
            // at least once or registration throws.
            for (int index = 0; index < shinyInfos.Length; index++)
            {
                string rendererName = shinyInfos[index].renderer.name;
                if (rendererName == "body_a")
                {
                    shinyInfos[index].defaultMaterial = BlastoiseMegaModel.ConvertMaterial(ShinyBodyA);
                    foundA = true;
                }
                if (rendererName == "body_b")
                {
                    shinyInfos[index].defaultMaterial = BlastoiseMegaModel.ConvertMaterial(ShinyBodyB);
                    foundB = true;
                }
            }
            if (!foundA || !foundB)
                throw new InvalidOperationException("Base skin requires body_a and body_b renderers.");

            // Triangle colors are top skin, left shell, bottom belly and right rim; the shiny icon
            // changes only the top and bottom colors.
            Sprite defaultIcon = CreateSkinIcon("Default",
                                                new Color32(86, 115, 160, 255),
                                                new Color32(123, 101, 79, 255),
                                                new Color32(171, 158, 133, 255),
                                                new Color32(170, 174, 187, 255));
            Sprite shinyIcon = CreateSkinIcon("Shiny",
                                              new Color32(116, 90, 145, 255),
                                              new Color32(123, 101, 79, 255),
                                              new Color32(188, 164, 136, 255),
                                              new Color32(170, 174, 187, 255));

            SkinDef[] skins = new SkinDef[2];
            string[] tokens = new[] { "Default", "Shiny" };
            for (int index = 0; index < skins.Length; index++)
            {
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "Blastoise" + tokens[index];
                skin.nameToken = "BLASTOISE_SKIN_" + tokens[index].ToUpperInvariant();
                // The display name is the same word in both languages; for example, the token
                // BLASTOISE_SKIN_SHINY shows "Shiny".
                LanguageAPI.Add(skin.nameToken, tokens[index]);
                LanguageAPI.Add(skin.nameToken, tokens[index], "en");
                skin.rootObject = model;
                skin.icon = index == Shiny ? shinyIcon : defaultIcon;
                if (index == Shiny)
                    skin.unlockableDef = BlastoiseShinyAchievement.CreateUnlockable(shinyIcon, skin.nameToken);
                skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skin.skinDefParams.name = skin.name + "Params";
                // The default skin gets its own clone, so neither skin shares an array with the
                // model's baseRendererInfos.
                skin.skinDefParams.rendererInfos = index == Shiny ? shinyInfos : (CharacterModel.RendererInfo[])defaults.Clone();
                // Empty arrays leave the skin with nothing to swap besides renderer materials.
                skin.skinDefParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
                skin.skinDefParams.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
                skin.skinDefParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
                skin.skinDefParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
                skin.skinDefParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
                skins[index] = skin;
            }

            ModelSkinController controller = model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>();
            controller.skins = skins;
            model.AddComponent<BlastoiseSkinVisual>();
            return skins[Shiny].unlockableDef;
        }

        private static Sprite CreateSkinIcon(string name, Color32 skin, Color32 shell,
                                             Color32 belly, Color32 rim)
        {
            const int size = 128;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                // Maps pixel rows 0..127 to odd values from -127 to 127, so no pixel lands on an
                // axis and each one falls on a definite side.
                int cartesianY = y * 2 - (size - 1);
                for (int x = 0; x < size; x++)
                {
                    int cartesianX = x * 2 - (size - 1);
                    // Pixels on a diagonal go to the top or bottom triangle. Example: x 127 and y
                    // 64 give (127, 1), so that pixel gets the rim color. Texture row 0 is the
                    // bottom, so cartesianY > 0 is the upper part.
                    pixels[y * size + x] = Math.Abs(cartesianY) >= Math.Abs(cartesianX) ?
                        (cartesianY > 0 ? skin : belly) : (cartesianX > 0 ? rim : shell);
                }
            }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "texBlastoiseSkin" + name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            texture.SetPixels32(pixels);
            // Builds no mipmaps and releases the CPU copy, since the pixels are never read back.
            texture.Apply(false, true);
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(.5f, .5f));
            sprite.name = texture.name;
            return sprite;
        }
    }

    /// <summary>
    /// Keeps renderer materials and visibility in line with the applied skin. It snapshots the
    /// model's renderers once and rebuilds every skin from that snapshot, so switching skins never
    /// stacks one skin's changes on another.
    /// </summary>
    public sealed class BlastoiseSkinVisual : MonoBehaviour
    {
        /// <summary>
        /// Set by ConfigureDisplay; a display model always takes the base-renderer path, even if
        /// its body reports Mega form.
        /// </summary>
        [SerializeField] private bool isDisplay;
        private ModelSkinController controller;
        private CharacterModel characterModel;
        private CharacterModel.RendererInfo[] baseInfos;
        private Material[][] baseMaterials;
        private bool[] baseActive;
        private bool initialized;
        private bool subscribed;

        internal void ConfigureDisplay()
        {
            isDisplay = true;
        }

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Subscribes only once and reapplies the current skin if one is set (index 0 or above), so
        /// a re-enabled model catches up on a skin applied while it was disabled.
        /// </summary>
        private void OnEnable()
        {
            Initialize();
            if (!subscribed)
            {
                controller.onSkinApplied += OnSkinApplied;
                subscribed = true;
            }
            if (controller.currentSkinIndex >= 0)
                OnSkinApplied(controller.currentSkinIndex);
        }

        private void OnDisable()
        {
            if (subscribed && controller)
                controller.onSkinApplied -= OnSkinApplied;
            subscribed = false;
        }

        private void Initialize()
        {
            if (initialized)
                return;
            controller = GetComponent<ModelSkinController>();
            characterModel = GetComponent<CharacterModel>();
            // Taken only on the first call; later calls return early, so these arrays keep the
            // renderers as they were before this component changed anything.
            baseInfos = (CharacterModel.RendererInfo[])characterModel.baseRendererInfos.Clone();
            baseMaterials = baseInfos.Select(info => info.renderer.sharedMaterials).ToArray();
            baseActive = baseInfos.Select(info => info.renderer.gameObject.activeSelf).ToArray();
            initialized = true;
        }

        private void OnSkinApplied(int index)
        {
            Initialize();
            CharacterBody body = characterModel.body;
            // In Mega form the base renderers are hidden and BlastoiseMegaAppearance, if present,
            // applies the Mega look with the shiny flag; the base materials are left as they are.
            if (!isDisplay && body && BlastoiseForm.IsMegaForm(body.gameObject))
            {
                HideBaseRenderers();
                var appearance = GetComponent<BlastoiseMegaAppearance>();
                if (appearance)
                    appearance.Apply(index == BlastoiseSkins.Shiny);
                return;
            }

            // Restoring the snapshot's active flags undoes any hiding done for Mega form.
            for (int i = 0; i < baseInfos.Length; i++)
                baseInfos[i].renderer.gameObject.SetActive(baseActive[i]);
            var megaMaterials = GetComponent<BlastoiseMegaMaterials>();
            if (megaMaterials)
                megaMaterials.Clear();

            var infos = (CharacterModel.RendererInfo[])baseInfos.Clone();
            for (int i = 0; i < infos.Length; i++)
            {
                // Each renderer needs at least one shared material, because slot 0 is read and
                // becomes the default material; the other slots are kept as they are.
                Material[] materials = (Material[])baseMaterials[i].Clone();
                if (index == BlastoiseSkins.Shiny && infos[i].renderer.name == "body_a")
                    materials[0] = BlastoiseMegaModel.ConvertMaterial(BlastoiseSkins.ShinyBodyA);
                if (index == BlastoiseSkins.Shiny && infos[i].renderer.name == "body_b")
                    materials[0] = BlastoiseMegaModel.ConvertMaterial(BlastoiseSkins.ShinyBodyB);
                infos[i].defaultMaterial = materials[0];
                infos[i].renderer.sharedMaterials = materials;
            }
            characterModel.baseRendererInfos = infos;
            BlastoiseSkins.RefreshModel(characterModel);
        }

        internal void HideBaseRenderers()
        {
            Initialize();
            foreach (CharacterModel.RendererInfo info in baseInfos)
                if (info.renderer)
                    info.renderer.gameObject.SetActive(false);
        }
    }
}
