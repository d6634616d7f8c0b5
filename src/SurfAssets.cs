using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace BlastoiseSurvivor;

/// <summary>
/// Surf's visuals: the local wave that follows the rider, and the two networked break effects
/// (Break for a normal end or a cancel, BreakWall for a wall ahead). Also builds any particle
/// visual from the animation bundle on the shared water material (Visual).
/// </summary>
internal static class SurfAssets
{
    internal const string WaveAsset = "BlastoiseSurfWave", BreakAsset = "BlastoiseSurfBreak", BreakWallAsset = "BlastoiseSurfBreakWall";
    /// <summary>
    /// How long a stopped wave keeps fading before it is destroyed.
    /// </summary>
    internal const float FadeTime = 1.5f;
    internal static GameObject Wave, Break, BreakWall;

    internal static void Create(Shader cloud, Material template)
    {
        Wave = Visual(WaveAsset, "BlastoiseSurfWaveVisual", cloud, template);
        Wave.AddComponent<SurfWaveVisual>();
        Break = BreakEffect(BreakAsset, "BlastoiseSurfBreakEffect", cloud, template);
        BreakWall = BreakEffect(BreakWallAsset, "BlastoiseSurfBreakWallEffect", cloud, template);
        Plugin.Log.LogInfo($"SURF_ASSETS_READY wave={WaveAsset} break={BreakAsset} breakWall={BreakWallAsset}");
    }

    private static GameObject BreakEffect(string assetName, string runtimeName, Shader cloud, Material template)
    {
        var effect = Visual(assetName, runtimeName, cloud, template);
        // Spawned with scale 1; the height fraction arrives in genericFloat (SurfBreakVisual).
        effect.AddComponent<EffectComponent>().applyScale = false;
        var attributes = effect.AddComponent<VFXAttributes>();
        attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
        attributes.DoNotPool = true;
        foreach (var particle in effect.GetComponentsInChildren<ParticleSystem>(true)) { var main = particle.main; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate; }
        effect.AddComponent<DestroyOnTimer>().duration = 3f;
        effect.AddComponent<SurfBreakVisual>();
        return effect;
    }

    /// <summary>
    /// Times a freshly instantiated wave to the surf: its growth restarts and runs over
    /// Surf.Duration, following the same SurfCurves as the server's contact box.
    /// </summary>
    internal static void ScaleWaveTime(GameObject wave)
    {
        if (!wave) return;
        var visual = wave.GetComponent<SurfWaveVisual>();
        if (visual) visual.Begin(Surf.Duration);
    }

    /// <summary>
    /// Detaches the wave, stops its growth and emission, and destroys it once the tail has faded.
    /// Accepts null, since StopVisual can run twice.
    /// </summary>
    internal static void StopWave(GameObject wave)
    {
        if (!wave) return;
        wave.transform.SetParent(null, true);
        var visual = wave.GetComponent<SurfWaveVisual>();
        if (visual) visual.enabled = false;
        foreach (var particle in wave.GetComponentsInChildren<ParticleSystem>(true)) particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        UnityEngine.Object.Destroy(wave, FadeTime);
    }

    /// <summary>
    /// Loads assetName from the animation bundle and returns an active, non-networked clone whose
    /// particle renderers use copies of the water template and whose other renderers keep their
    /// textures on the given shader. Adds no effect components: callers add what they need.
    /// </summary>
    internal static GameObject Visual(string assetName, string runtimeName, Shader shader, Material template)
    {
        var source = Plugin.AnimationBundle ? Plugin.AnimationBundle.LoadAsset<GameObject>(assetName) : null;
        if (!source) throw new InvalidOperationException("Required water visual missing from bundle: " + assetName);
        // A visual must not block the raycasts and sweeps that run through it.
        if (source.GetComponentsInChildren<Collider>(true).Length != 0) throw new InvalidOperationException("Water visual must not contain colliders: " + assetName);
        var clone = R2API.PrefabAPI.InstantiateClone(source, runtimeName, false);
        // Each original material is rebuilt once per clone and shared by the renderers that used it.
        var cache = new Dictionary<Material, Material>();
        foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            bool particle = renderer is ParticleSystemRenderer;
            renderer.sharedMaterials = renderer.sharedMaterials.Select(original =>
            {
                if (original && cache.TryGetValue(original, out var cached)) return cached;
                var material = Rebuild(original, particle, runtimeName, shader, template);
                if (original) cache.Add(original, material);
                return material;
            }).ToArray();
        }
        // Bundle prefabs may be stored inactive; the clone must be active to show when spawned.
        clone.SetActive(true);
        return clone;
    }

    private static Material Rebuild(Material original, bool particle, string runtimeName, Shader shader, Material template)
    {
        Material material;
        if (particle || !original) material = new Material(template);
        else material = new Material(original) { shader = shader };
        material.name = runtimeName + "_" + (original ? original.name : "Default");
        material.SetTexture("_MainTex", original && original.mainTexture ? original.mainTexture : Texture2D.whiteTexture);
        if (original)
        {
            material.mainTextureScale = original.mainTextureScale;
            material.mainTextureOffset = original.mainTextureOffset;
        }
        if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", original && original.HasProperty("_TintColor") ? original.GetColor("_TintColor") : Color.white);
        // Alpha-blended sources keep SrcAlpha/OneMinusSrcAlpha; everything else is additive.
        bool alphaBlended = original && original.shader && original.shader.name.Contains("Alpha Blended");
        material.SetOverrideTag("RenderType", "Transparent");
        material.renderQueue = 3000;
        if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", 5f);
        if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", alphaBlended ? 10f : 1f);
        if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
        return material;
    }
}

/// <summary>
/// Size of the Surf wave as it grows, over the wave fraction (0 at the start, 0.8 when contact
/// ends, 1 at Surf.Duration). Each curve reaches 1, full size, at 0.8 and holds there, so the
/// capped wave is exactly the box described at SurfSession.Shape.
/// </summary>
internal static class SurfCurves
{
    internal const float FullSize = 0.8f;
    internal static readonly AnimationCurve Depth = Grow(0.5f);
    internal static readonly AnimationCurve Height = Grow(0.35f);
    internal static readonly AnimationCurve Spread = Grow(0.6f);

    /// <summary>
    /// The wave's height relative to full size, 0 to 1: the break's collapse height multiplier and
    /// the break effect's genericFloat.
    /// </summary>
    internal static float HeightFraction(float fraction) => Mathf.Clamp01(Height.Evaluate(Mathf.Clamp01(fraction)));

    private static AnimationCurve Grow(float start) =>
        new AnimationCurve(new Keyframe(0f, start, 0f, 0f), new Keyframe(FullSize, 1f, 0f, 0f), new Keyframe(1f, 1f, 0f, 0f));
}

/// <summary>
/// Grows the local wave with SurfCurves over the surf. SurfSession places and turns it each
/// LateUpdate; this sets only its scale.
/// </summary>
public sealed class SurfWaveVisual : MonoBehaviour
{
    private float age, duration = Surf.Duration;

    internal void Begin(float seconds)
    {
        duration = Mathf.Max(0.01f, seconds);
        age = 0f;
        Resize();
        foreach (var particle in GetComponentsInChildren<ParticleSystem>(true)) particle.Play(false);
    }

    private void LateUpdate()
    {
        age += Time.deltaTime;
        Resize();
    }

    private void Resize()
    {
        // The visual stops growing at the same cap the contact box stops at.
        float fraction = Mathf.Min(age / duration, SurfCurves.FullSize);
        transform.localScale = new Vector3(SurfCurves.Spread.Evaluate(fraction), SurfCurves.Height.Evaluate(fraction), SurfCurves.Depth.Evaluate(fraction));
    }
}

/// <summary>
/// Sizes a Surf break effect to the wave that broke: genericFloat carries the height fraction.
/// </summary>
public sealed class SurfBreakVisual : MonoBehaviour
{
    private void Start()
    {
        var data = GetComponent<EffectComponent>()?.effectData;
        float height = data != null ? Mathf.Clamp(data.genericFloat, 0.1f, 1f) : 1f;
        var scale = transform.localScale;
        transform.localScale = new Vector3(scale.x, scale.y * height, scale.z);
    }
}
