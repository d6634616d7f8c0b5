using System;
using System.Collections.Generic;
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

    // Records each enemy hit's inflictor while the script plays.
    static List<string> Hits(ExampleHost host, string script)
    {
        var hits = new List<string>();
        Action<DamageReport> hit = report => { if (report.victimBody != host.Body) hits.Add(report.damageInfo.inflictor ? report.damageInfo.inflictor.name : "-"); };
        GlobalEventManager.onServerDamageDealt += hit;
        try { host.Play(script.Split(' ', StringSplitOptions.RemoveEmptyEntries)); } finally { GlobalEventManager.onServerDamageDealt -= hit; }
        return hits;
    }

    [Fact]
    public void DamageDealtFillsTheMegaChargeAndTheHudRingShowsTheKeyWhenReadyAndDeathResetsIt()
    {
        fixture.Run("start enemy 0 10 enemy 0 14 aim 0 1 40 hold primary tick 150", host =>
        {
            var charge = host.Player.GetComponent<BlastoiseMegaCharge>();
            Assert.InRange(charge.Damage, 1f, 299f);
            Assert.Equal(charge.Progress, Hud("ArcFill").GetComponent<Image>().fillAmount, 2);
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
            Assert.Contains("BlastoiseMegaWaterPulse(Clone)", Hits(host, "enemy 0 12 enemy 1 12 aim 0 1 12 press primary tick 30"));
            var barrage = Hits(host, "press secondary tick 20");
            Assert.Equal(0.7f, form.DamageTakenMultiplier);
            barrage.AddRange(Hits(host, "tick 200"));
            Assert.Equal(1f, form.DamageTakenMultiplier);
            Assert.Contains("BlastoiseWaterWave(Clone)", barrage);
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
            // The projectile bursts on the first enemy (12x), the delayed AffixWhite blast (9x) freezes both.
            var hits = Hits(host, "enemy 0 12 enemy 4 12 aim 0 1 12 press secondary tick 200");
            Assert.Contains(host.Output, line => line.StartsWith("effect BlastoiseIcePulseImpactRuntime at"));
            Assert.Contains(host.Output, line => line.StartsWith("effect AffixWhiteExplosion at"));
            Assert.Contains("BlastoiseIcePulseDelayedBlast", hits);
            Assert.All(host.Enemies.Skip(4), enemy => Assert.IsType<IcePulseFrozenState>(EntityStateMachine.FindByCustomName(enemy.GetBodyObject(), "Body").state));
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
