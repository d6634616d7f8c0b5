/*
 * Builds Rain Dance's shared assets: a rain visual whose particle systems keep simulating while
 * off-screen, and a non-stacking, non-debuff buff tinted blue. Create throws if the icon sprite
 * cannot be loaded from the animation bundle, so a missing icon fails setup outright.
 */
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor;

internal static class RainDanceAssets
{
    internal static BuffDef Buff;
    internal static GameObject Visual;
    internal static void Create(Shader cloud, Material template)
    {
        Visual = SurfAssets.Visual("BlastoiseRainDance", "BlastoiseRainDanceRuntime", cloud, template);
        foreach (var particle in Visual.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            // AlwaysSimulate keeps the rain progressing while culled, instead of pausing when the
            // camera looks away.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        }
        Buff = ScriptableObject.CreateInstance<BuffDef>();
        Buff.name = "BlastoiseRainDance"; Buff.canStack = false; Buff.isDebuff = false;
        Buff.buffColor = new Color(.2f, .7f, 1f);
        Buff.iconSprite = Plugin.AnimationBundle.LoadAsset<Sprite>("texWaterSpoutIcon");
        if (!Buff.iconSprite) throw new System.InvalidOperationException("Rain Dance requires provisional texWaterSpoutIcon.");
    }
}
