/*
 * Checks how the survivor looks and reads: the shiny skin's lock and textures in character select
 * and in a run, the achievement that unlocks it on a won run, and the localized skill text and
 * icons. The tests edit the host user's profile lists directly, so later runs see those changes.
 */
using System.Linq;
using BlastoiseSurvivor;
using RoR2;
using UnityEngine;
using Xunit;

[Collection("host")]
public class LooksTests
{
    readonly HostFixture fixture;
    public LooksTests(HostFixture fixture) { this.fixture = fixture; }
    /// <summary>
    /// Fills the mega charge on four enemies in a line over 400 ticks, then presses G and waits 200
    /// ticks for the Mega form.
    /// </summary>
    const string Mega = " enemy 0 10 enemy 0 14 enemy 0 18 enemy 0 22 aim 0 1 40 hold primary tick 400 release primary press G tick 200";

    static string Materials(ExampleHost host) => ExampleHost.Textures(host.Body.modelLocator.modelTransform);
    /// <summary>
    /// The single "selected" line lists the display model's textures after " textures ".
    /// </summary>
    static string Display(ExampleHost host) => host.Output.Single(line => line.StartsWith("selected ")).Split(" textures ")[1];

    [Fact]
    public void ALockedShinySkinIsWornAsDefaultAndAnUnlockedOneAppliesShinyAndShinyMegaMaterials()
    {
        var profile = fixture.Host.User.userProfile;
        // Removed first, so skin 1 is locked in the first run.
        profile.unlockablesList.Remove("Skins.Blastoise.Shiny");
        fixture.Run("skin 1 select start tick 5", host =>
        {
            // A locked skin falls back to the default textures on both the display and the spawned
            // model.
            Assert.Equal("body_a=texBlastoiseBodyA body_b=texBlastoiseBodyB", Display(host));
            Assert.Equal("body_a=texBlastoiseBodyA body_b=texBlastoiseBodyB", Materials(host));
        });
        profile.unlockablesList.Add("Skins.Blastoise.Shiny");
        fixture.Run("skin 1 select start tick 5", host =>
        {
            Assert.Equal("body_a=texBlastoiseShinyBodyA body_b=texBlastoiseShinyBodyB", Display(host));
            Assert.Equal("body_a=texBlastoiseShinyBodyA body_b=texBlastoiseShinyBodyB", Materials(host));
        });
        // With the shiny skin unlocked, the Mega model also takes shiny materials, eye included.
        fixture.Run("skin 1 start" + Mega, host => Assert.Equal("mega_body_a=texMegaBlastoiseShinyBodyA mega_body_b=texMegaBlastoiseShinyBodyB mega_eye=texMegaBlastoiseShinyEye", Materials(host)));
    }

    [Fact]
    public void WinningARunAsBlastoiseUnlocksTheShinySkinAndLosingDoesNot()
    {
        var profile = fixture.Host.User.userProfile;
        profile.achievementsList.Remove("BlastoiseWinShiny"); profile.unlockablesList.Remove("Skins.Blastoise.Shiny");
        AchievementManager.CollectAchievementDefs();
        // Passes only when the loss ended the run and the shiny skin stayed locked.
        fixture.Run("start tick 5 hurt 100000 tick 10", host => Assert.False(!Run.instance.isGameOverServer || profile.HasUnlockable("Skins.Blastoise.Shiny")));
        fixture.Run("start tick 5 win", host => Assert.Contains("achievement BlastoiseWinShiny unlocks Skins.Blastoise.Shiny", host.Output));
        Assert.True(profile.HasAchievement("BlastoiseWinShiny") && profile.HasUnlockable("Skins.Blastoise.Shiny"));
    }

    [Fact]
    public void TextIsSpanishByDefaultEnglishUnderEnFollowsTheFormAndIconsComeFromThePngs()
    {
        fixture.Run("start language es skills language en skills" + Mega + " skills", host =>
        {
            var skills = host.Output.Where(line => line.StartsWith("skill ")).ToList();
            Assert.StartsWith("skill Hidropulso icon BlastoiseIconWaterPulse: Dispara un pulso de agua que inflige <style=cIsDamage>204% de daño", skills[0]);
            Assert.StartsWith("skill Water Pulse icon BlastoiseIconWaterPulse: Fire a pulse of water for <style=cIsDamage>204% damage", skills[5]);
            Assert.StartsWith("skill Water Pulse icon BlastoiseIconWaterPulse: Fire a pulse of water for <style=cIsDamage>224.4% damage", skills[10]);
            Assert.Equal(64, host.Body.skillLocator.primary.icon.texture.width);
        });
        var bundleSprite = Plugin.AnimationBundle.LoadAsset<Sprite>("texWaterPulseIcon");
        // An unknown icon name gives back the passed fallback sprite itself.
        Assert.Same(bundleSprite, BlastoiseSkillIcons.Get("NoSuchIcon", bundleSprite));
    }
}
