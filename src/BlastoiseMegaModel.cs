/*
 * Swaps a body's model for the mega model at runtime. Apply instantiates the mega prefab and moves
 * its top-level children under the existing model, scaled to match. It then hides the old
 * renderers, switches the animator's controller and avatar, and points child locator names at
 * bones of the new skeleton. BlastoiseMegaAppearance gives the mega meshes converted materials,
 * cached per source name and shiny flag, and makes them the CharacterModel's base renderers.
 * BlastoiseMegaMaterials then corrects the material arrays of multi-material meshes each frame.
 */
using RoR2;
using R2API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BlastoiseSurvivor
{
    public static class BlastoiseMegaModel
    {
        /// <summary>
        /// Keyed by the source material's name; if a cached material has been destroyed, it fails
        /// the `&amp;&amp; m` check and is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Material> converted = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Material> convertedShiny = new Dictionary<string, Material>();
        internal static Material ConvertMaterial(Material original) => ConvertMegaMaterial(original, false);

        /// <summary>
        /// The input first passes through BlastoiseSkins.MegaMaterial, and a null result is
        /// returned unchanged. Otherwise a copy of the HgStandard template gets the main texture
        /// and the _BumpMap normal map, with a white tint and emission turned off.
        /// </summary>
        internal static Material ConvertMegaMaterial(Material original, bool shiny)
        {
            original = BlastoiseSkins.MegaMaterial(original, shiny);
            if (!original) return original;
            Dictionary<string, Material> cache = shiny ? convertedShiny : converted;
            if (cache.TryGetValue(original.name, out Material m) && m) return m;
            m = new Material(BlastoiseContent.HgStandardTemplate) { name = "Mega_" + original.name };
            m.SetTexture("_MainTex", original.mainTexture); m.SetColor("_Color", Color.white); m.SetColor("_EmColor", Color.black); m.SetFloat("_EmPower", 0); m.SetTexture("_EmTex", null);
            m.SetTexture("_NormalTex", original.HasProperty("_BumpMap") ? original.GetTexture("_BumpMap") : null);
            cache[original.name] = m; return m;
        }
        /// <summary>
        /// The true argument includes inactive children, so hidden parts also get the layer.
        /// </summary>
        private static void SetLayer(GameObject root, int layer) { foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer; }
        /// <summary>
        /// ChildLocator keeps its pairs in a private array, which is replaced through reflection.
        /// Any pair with the name is removed before one is appended, so each name maps to a single
        /// transform.
        /// </summary>
        private static void SetChild(ChildLocator locator, string name, Transform transform)
        {
            FieldInfo field = typeof(ChildLocator).GetField("transformPairs", BindingFlags.NonPublic | BindingFlags.Instance);
            List<ChildLocator.NameTransformPair> pairs = ((ChildLocator.NameTransformPair[])field.GetValue(locator)).ToList(); pairs.RemoveAll(p => p.name == name);
            pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = transform }); field.SetValue(locator, pairs.ToArray());
        }
        internal static void Apply(CharacterBody body, CharacterModel characterModel)
        {
            GameObject prefab = BlastoiseContent.MegaModelPrefab;
            if (!prefab || !Plugin.MegaController || !BlastoiseContent.HgStandardTemplate) throw new InvalidOperationException("Mega assets are not loaded.");
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) throw new InvalidOperationException("Body without model.");
            // A form that is already mega makes this return early, so a second call does not add a
            // second model.
            BlastoiseForm form = body.GetComponent<BlastoiseForm>(); if (form && form.IsMega) return;
            Transform host = body.modelLocator.modelTransform; Animator animator = host.GetComponent<Animator>(); ChildLocator childLocator = host.GetComponent<ChildLocator>();
            GameObject source = UnityEngine.Object.Instantiate(prefab); source.name = "MegaBlastoiseSource";
            Avatar avatar = source.GetComponent<Animator>() ? source.GetComponent<Animator>().avatar : null;
            // This is the ratio of world scales. For example, a prefab at 2 and a host at 0.5 give
            // 4, and because SetParent(host, false) keeps local values, local position and scale
            // are multiplied by 4.
            float scale = source.transform.lossyScale.x / host.lossyScale.x;
            CharacterModel.RendererInfo[] baseRenderers = characterModel ? characterModel.baseRendererInfos : new CharacterModel.RendererInfo[0];
            // The new meshes take the first old renderer's layer, or the host's layer if there is
            // none.
            int layer = baseRenderers.Length != 0 && baseRenderers[0].renderer ? baseRenderers[0].renderer.gameObject.layer : host.gameObject.layer;
            List<SkinnedMeshRenderer> renderers = new List<SkinnedMeshRenderer>(); Transform skeleton = null;
            // ToList snapshots the children, because reparenting removes them from source during
            // the loop.
            foreach (Transform child in source.transform.Cast<Transform>().ToList())
            {
                child.SetParent(host, false); child.localPosition *= scale; child.localScale *= scale; SetLayer(child.gameObject, layer);
                SkinnedMeshRenderer r = child.GetComponent<SkinnedMeshRenderer>(); if (r) renderers.Add(r);
                else if (child.name == "pm0009_51_00") skeleton = child;
            }
            // Only the emptied root is destroyed here, since its children have already moved to
            // the host.
            UnityEngine.Object.Destroy(source);
            if (!skeleton) throw new InvalidOperationException("Mega skeleton not found.");
            // Only active meshes get converted materials and become base renderers.
            List<SkinnedMeshRenderer> megaRenderers = renderers.Where(r => r.gameObject.activeSelf).ToList();
            // First throws when a bone name is missing, so Apply fails and the state logs the
            // error.
            Transform Find(string by) => skeleton.GetComponentsInChildren<Transform>(true).First(t => t.name == by);
            foreach (CharacterModel.RendererInfo info in baseRenderers) if (info.renderer) info.renderer.gameObject.SetActive(false);
            if (characterModel) { host.GetComponent<BlastoiseSkinVisual>()?.HideBaseRenderers(); var mega = host.GetComponent<BlastoiseMegaAppearance>() ?? host.gameObject.AddComponent<BlastoiseMegaAppearance>(); mega.Init(characterModel, megaRenderers); mega.Apply(BlastoiseSkins.IsShiny(body)); }
            animator.runtimeAnimatorController = Plugin.MegaController;
            if (avatar) animator.avatar = avatar;
            // Rebind binds the animator to the new bones, and Update(0) poses it at once.
            animator.Rebind(); animator.Update(0);
            if (childLocator)
            {
                SetChild(childLocator, "muzzleL", Find("MegaMuzzleL")); SetChild(childLocator, "muzzleR", Find("MegaMuzzleR"));
                SetChild(childLocator, "MegaMuzzleBack", Find("MegaMuzzleBack"));
                SetChild(childLocator, "FootL", Find("left_foot")); SetChild(childLocator, "FootR", Find("right_foot"));
            }
            if (form) form.IsMega = true; IceBeamSkillDef.RefreshForFormChange(body);
        }
    }

    /// <summary>
    /// Keeps the mega meshes' original shared materials from Init, so Apply can convert them again,
    /// shiny or not, any number of times from the same sources. Apply converts every slot, replaces
    /// the base renderer infos with one per mesh using slot 0 as the default material,
    /// reinitializes BlastoiseMegaMaterials and refreshes the model.
    /// </summary>
    public sealed class BlastoiseMegaAppearance : MonoBehaviour
    {
        private CharacterModel characterModel;
        private List<SkinnedMeshRenderer> renderers;
        private Material[][] sourceMaterials;
        internal void Init(CharacterModel model, List<SkinnedMeshRenderer> meshes)
        {
            characterModel = model;
            renderers = meshes; sourceMaterials = meshes.Select(mesh => mesh.sharedMaterials).ToArray();
        }
        internal void Apply(bool shiny)
        {
            if (renderers == null) return;
            for (int i = 0; i < renderers.Count; i++)
            {
                renderers[i].sharedMaterials = sourceMaterials[i].Select(material => BlastoiseMegaModel.ConvertMegaMaterial(material, shiny)).ToArray();
                renderers[i].updateWhenOffscreen = true;
            }
            characterModel.baseRendererInfos = renderers.Select(renderer => new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterials[0], defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On }).ToArray();
            (GetComponent<BlastoiseMegaMaterials>() ?? gameObject.AddComponent<BlastoiseMegaMaterials>()).Init(characterModel, renderers);
            BlastoiseSkins.RefreshModel(characterModel);
        }
    }

    /// <summary>
    /// Order 500 runs this LateUpdate after default-order scripts, so it sees materials they set in
    /// the same frame.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class BlastoiseMegaMaterials : MonoBehaviour
    {
        /// <summary>
        /// originals holds the slots captured at Init and primary is originals[0]. last is the
        /// array this component last saw or wrote.
        /// </summary>
        private sealed class Entry { public Renderer renderer; public Material[] originals; public Material primary; public Material[] last; }
        private readonly List<Entry> entries = new List<Entry>();
        private readonly List<Material> current = new List<Material>(), wanted = new List<Material>();
        internal void Init(CharacterModel characterModel, List<SkinnedMeshRenderer> renderers)
        {
            Clear();
            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                // Meshes with one material are not tracked.
                Material[] materials = renderer.sharedMaterials; if (materials.Length <= 1) continue;
                entries.Add(new Entry { renderer = renderer, originals = materials, primary = materials[0], last = (Material[])materials.Clone() });
            }
        }
        internal void Clear()
        { entries.Clear(); current.Clear(); wanted.Clear(); }
        private void LateUpdate()
        {
            foreach (Entry entry in entries)
            {
                Renderer renderer = entry.renderer;
                if (!renderer || !renderer.enabled) continue;
                renderer.GetSharedMaterials(current);
                if (current.Count == 0 || !current[0]) continue;
                // If the renderer still holds exactly `last`, nothing has changed and the entry is
                // skipped.
                if (entry.last != null && entry.last.Length == current.Count)
                {
                    bool same = true;
                    for (int i = 0; same && i < current.Count; i++) same = entry.last[i] == current[i];
                    if (same) continue;
                }
                // With originals [A,B,C]: current [X] becomes [X,X,X], current [A] becomes
                // [A,B,C], and current [X,Y] becomes [X,X,X,Y]. A new first material fills every
                // original slot, and any slots past the first are appended.
                Material source = current[0]; bool changed = source != entry.primary;
                wanted.Clear();
                for (int i = 0; i < entry.originals.Length; i++) wanted.Add(changed ? source : entry.originals[i]);
                for (int i = 1; i < current.Count; i++) wanted.Add(current[i]);
                bool matches = wanted.Count == current.Count;
                for (int i = 0; matches && i < wanted.Count; i++) matches = wanted[i] == current[i];
                // The renderer is written only when the result differs, and last is updated with
                // it.
                if (!matches) { entry.last = wanted.ToArray(); renderer.sharedMaterials = entry.last; }
            }
        }
    }
}
