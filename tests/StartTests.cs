/*
 * Checks what the plugin's start and content load left behind, inside one host shared by the
 * "host" collection. The first test reads the written config file, components on the plugin
 * object, a static ready flag, the loaded content packs and the host's start log. The second
 * inspects the survivor and body catalogs and the plugin's content pack, then gives the animation
 * loader an altered bundle. Neither test starts anything itself; both rely on the fixture having
 * already run startup.
 */
using System.IO;
using System.Linq;
using BlastoiseSurvivor;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Xunit;

[Collection("host")]
public class StartTests
{
    readonly HostFixture fixture;
    public StartTests(HostFixture fixture) { this.fixture = fixture; }

    [Fact]
    public void PluginStartWritesItsConfigInstallsItsHooksAndRegistersItsContent()
    {
        string config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));
        foreach (string key in new[] { "[Assets]", "AnimationBundle", "SoundBank", "[Emotes]", "RoarKey", "DanceKey", "RainsKey", "[MegaEvolution]", "DamageRequired = 300", "[Gigantamax]", "DamageRequiredOverride" })
            Assert.Contains(key, config);
        var plugin = Object.FindObjectOfType<Plugin>();
        Assert.True(plugin.GetComponent<GigantamaxNetwork>() && plugin.GetComponent<BlastoiseMegaHud>() && plugin.GetComponent<GigantamaxNoticeHud>());
        Assert.True(GigantamaxHealth.Ready);
        Assert.Contains(ContentManager.allLoadedContentPacks, pack => pack.identifier == Plugin.Guid);
        Assert.Contains(fixture.Host.StartLog, line => line.Contains("GMAX_HEALTH_READY"));
        // In this host, startup is expected to log both the health-ready marker and the
        // missing-soundbank marker.
        Assert.Contains(fixture.Host.StartLog, line => line.Contains("SOUNDBANK_MISSING"));
    }

    [Fact]
    public void ContentLoadRegistersTheSurvivorItsSkillsAndTheGigantamaxBody()
    {
        var survivor = SurvivorCatalog.allSurvivorDefs.Single(s => s.cachedName == "BlastoiseSurvivor");
        Assert.Equal("BlastoiseSurvivorBody", survivor.bodyPrefab.name);
        Assert.Equal("BlastoiseSurvivorDisplay", survivor.displayPrefab.name);
        var variants = survivor.bodyPrefab.GetComponents<GenericSkill>().Select(s => s.skillFamily.variants.Length).ToArray();
        // Variant counts are compared in the order GetComponents returns the body's GenericSkills,
        // so the fourth skill slot must have three variants.
        Assert.Equal(new[] { 1, 2, 1, 3, 2 }, variants);
        var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == Plugin.Guid);
        Assert.Equal(22, pack.entityStateTypes.Count());
        Assert.Contains(pack.buffDefs, buff => buff.name == "BlastoiseRainDance");
        Assert.Contains(pack.unlockableDefs, unlockable => unlockable.cachedName == "Skins.Blastoise.Shiny");
        Assert.NotEqual(BodyIndex.None, BodyCatalog.FindBodyIndex("BlastoiseGigantamaxBody"));
        Assert.NotEmpty(pack.projectilePrefabs);
        Assert.NotEmpty(pack.effectDefs);
        Assert.Equal(2, survivor.bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins.Length);

        string changed = Path.Combine(HostFixture.Folder, "blastoiseanimation");
        // Adding one zero byte changes the file's hash and leaves the rest of its bytes intact, so
        // the error message must name the hash check.
        File.WriteAllBytes(changed, File.ReadAllBytes(Plugin.LoadedAnimationPath).Append((byte)0).ToArray());
        var error = Assert.Throws<InvalidDataException>(() => IceBeamAnimationCompatibility.Load(changed));
        Assert.StartsWith("Unexpected animation bundle hash", error.Message);
    }
}
