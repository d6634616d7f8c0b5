using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BlastoiseSurvivor;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("host")]
public class MegaTests
{
    readonly HostFixture fixture;
    public MegaTests(HostFixture fixture) { this.fixture = fixture; }
    // Fills the 300 damage charge (the fixture's MegaEvolution.DamageRequired) on four Commandos.
    const string Charge = " enemy 0 10 enemy 0 14 enemy 0 18 enemy 0 22 aim 0 1 40 hold primary tick 400 release primary tick 10";

    static GameObject Hud(string name) => HUD.readOnlyInstanceList.Last().mainContainer.GetComponentsInChildren<Transform>(true).Single(t => t.name == name).gameObject;

    // Plays the script and returns the reports of its hits on enemies.
    List<DamageReport> Hits(ExampleHost host, string script)
    {
        int start = fixture.Reports.Count;
        host.Play(script.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return fixture.Reports.Skip(start).Where(report => report.victimTeamIndex == TeamIndex.Monster).ToList();
    }
    static string Inflictor(DamageReport report) => report.damageInfo.inflictor.name; // kept after the inflictor is gone

    [Fact]
    public void DamageDealtFillsTheMegaChargeAndTheHudRingShowsTheKeyWhenReadyAndDeathResetsIt()
    {
        fixture.Run("start enemy 0 10 enemy 0 14 aim 0 1 40 hold primary tick 150", host =>
        {
            // The charge is the damage the reports show dealt to enemies, of the 300 required.
            var charge = host.Player.GetComponent<BlastoiseMegaCharge>();
            float dealt = fixture.Reports.Where(report => report.attackerBody == host.Body).Sum(report => report.damageDealt);
            Assert.InRange(dealt, 1f, 299f);
            Assert.Equal(dealt / 300f, charge.Progress, 4);
            Assert.Equal(dealt / 300f, Hud("ArcFill").GetComponent<Image>().fillAmount, 4);
            Assert.False(Hud("MegaKey").activeSelf);
            host.Play("enemy 0 18 enemy 0 22 tick 300 release primary tick 10".Split(' '));
            Assert.Equal(300f, charge.Damage);
            Assert.Equal(1f, Hud("ArcFill").GetComponent<Image>().fillAmount);
            Assert.True(Hud("MegaKey").activeSelf);
            Assert.Equal("G", Hud("KeyLabel").GetComponent<HGTextMeshProUGUI>().text);
            host.Play("hurt 1000 tick 1".Split(' '));
            Assert.Equal(0f, charge.Damage);
            Assert.Contains(host.Output, line => line.Contains("MEGA_CHARGE_RESET death"));
        });
    }

    [Fact]
    public void MegaKeyWithAFullChargeEvolvesSwapsTheModelRunsTheMegaSkillsAndSurvivesTheNextStage()
    {
        fixture.Run("start" + Charge + " press G tick 5", host =>
        {
            var body = host.Body; var form = body.GetComponent<BlastoiseForm>();
            Assert.IsType<BlastoiseMegaEvolve>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
            Assert.IsType<MegaEvolutionCamera>(host.User.cameraRigController.overrideCamProvider);
            host.Play("tick 250".Split(' '));
            var model = body.modelLocator.modelTransform;
            Assert.True(form.IsMega);
            Assert.Equal(Plugin.MegaController, model.GetComponent<Animator>().runtimeAnimatorController);
            Assert.Equal("MegaMuzzleL", model.GetComponent<ChildLocator>().FindChild("muzzleL").name);
            Assert.Contains(host.Output, line => line.Contains("MEGA_CAMERA"));
            // Mega Water Pulse: 2.244 x damage before falloff; the Mega Hydro Barrage: 2.1 x.
            var pulse = Hits(host, "enemy 0 12 enemy 1 12 aim 0 1 12 press primary tick 30");
            Assert.Contains(pulse, hit => Inflictor(hit) == "BlastoiseMegaWaterPulse(Clone)");
            Assert.All(pulse, hit => Assert.Equal(12f * 2.244f, HostFixture.BeforeFalloff(hit.damageInfo), 3));
            var barrage = Hits(host, "press secondary tick 20 hurt 100 tick 200 hurt 100");
            Assert.Contains(barrage, hit => Inflictor(hit) == "BlastoiseWaterWave(Clone)");
            Assert.All(barrage, hit => Assert.Equal(12f * 2.1f, HostFixture.BeforeFalloff(hit.damageInfo), 3));
            // While the stream lasts the body takes 0.7 of a hurt of 100, after it all of it (less its armor).
            var taken = fixture.Reports.Where(report => report.victimBody == body).Select(report => report.damageDealt * (100f + body.armor) / 100f).ToArray();
            Assert.Equal(2, taken.Length);
            Assert.Equal(70f, taken[0], 3);
            Assert.Equal(100f, taken[1], 3);
            Assert.Equal(18, host.Output.Count(line => line == "sound Play_Blastoise_HydroBarrage_Impact"));
            host.Play("press utility tick 60".Split(' '));
            Assert.Equal(body.baseMoveSpeed * body.sprintingSpeedMultiplier * 1.2f, body.moveSpeed, 3);
            host.Play("tick 100 stage tick 5".Split(' '));
            Assert.NotEqual(body, host.Body);
            Assert.True(host.Body.GetComponent<BlastoiseForm>().IsMega);
            Assert.Contains(host.Output, line => line.Contains("MEGA_RESTORED_ON_SPAWN"));
        });
        fixture.Run("loadout secondary 1 start" + Charge + " press G tick 250", host =>
        {
            // No random crit, which would kill the enemies the blast is to freeze.
            host.Body.baseCrit = 0f; host.Body.RecalculateStats();
            // Ice Pulse gives a barrier of 12 % of full health, less the press frame's decay (1/30 of full a second);
            // the delayed AffixWhite blast deals 9x to each enemy in reach and freezes the two new ones.
            var health = host.Body.healthComponent;
            var hits = Hits(host, "enemy 0 12 enemy 4 12 aim 0 1 12 press secondary");
            Assert.Equal(0.12f * health.fullHealth - health.fullHealth / 30f * 0.02f, health.barrier, 3);
            hits.AddRange(Hits(host, "tick 200"));
            Assert.Contains(host.Output, line => line.StartsWith("effect BlastoiseIcePulseImpactRuntime at"));
            Assert.Contains(host.Output, line => line.StartsWith("effect AffixWhiteExplosion at"));
            Assert.NotEmpty(hits);
            Assert.All(hits, hit => { Assert.Equal("BlastoiseIcePulseDelayedBlast", Inflictor(hit)); Assert.Equal(12f * 9f, hit.damageInfo.damage); });
            Assert.All(host.Enemies.Skip(4), enemy => Assert.IsType<IcePulseFrozenState>(EntityStateMachine.FindByCustomName(enemy.GetBodyObject(), "Body").state));
        });
        fixture.Run("loadout secondary 1 start" + Charge + " press G tick 250 aim 20 3 60 press secondary tick 65 box 15 2.5 35 24 5 50 tick 3", host =>
        {
            // A box set down over the pulse in flight bursts it where the pulse is, inside the box, not at the world origin.
            var impact = host.Output.Single(line => line.StartsWith("effect BlastoiseIcePulseImpactRuntime at (")).Split('(', ',', ')');
            Assert.InRange(float.Parse(impact[1], CultureInfo.InvariantCulture), 3f, 27f);
            Assert.InRange(float.Parse(impact[3], CultureInfo.InvariantCulture), 10f, 60f);
        });
    }

    [Fact]
    public void MegaKeyWithAPartChargeDoesNothing()
    {
        fixture.Run("start enemy 0 10 aim 0 1 10 press primary tick 30 press G tick 10", host =>
        {
            Assert.InRange(host.Player.GetComponent<BlastoiseMegaCharge>().Progress, 0.01f, 0.99f);
            Assert.IsType<EntityStates.GenericCharacterMain>(EntityStateMachine.FindByCustomName(host.Body.gameObject, "Body").state);
            Assert.False(host.Body.GetComponent<BlastoiseForm>().MegaUsed);
        });
    }
}
