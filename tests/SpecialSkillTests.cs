/*
 * Tests the three special skill variants, chosen by loadout index 0 (Water Spout), 1 (Surf) and 2
 * (Rain Dance). The Run helper starts each run on the shared host and hands the check the
 * fixture's live report list, so hits from script played later inside the check show up in it.
 * Damage is compared to exact multiples of the body's damage, which is why crits are turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlastoiseSurvivor;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

[Collection("host")]
public class SpecialSkillTests
{
    readonly HostFixture fixture;
    public SpecialSkillTests(HostFixture fixture) { this.fixture = fixture; }

    /// <summary>Starts a run with the given special variant, lets the spawn intro end and turns off random crits.</summary>
    void Run(int special, string enemies, Action<ExampleHost, List<DamageReport>> check)
    {
        fixture.Run("loadout special " + special + " start " + enemies + " tick 160", host =>
        {
            // RecalculateStats carries the zeroed base crit into the body's crit chance; a random
            // crit would change a hit's damage and break the exact checks.
            host.Body.baseCrit = 0f; host.Body.RecalculateStats();
            check(host, fixture.Reports);
        });
    }

    static void Play(ExampleHost host, string script) => host.Play(script.Split(' '));
    static EntityState State(ExampleHost host, string machine) => EntityStateMachine.FindByCustomName(host.Body.gameObject, machine).state;

    [Fact]
    public void WaterSpoutAimsThenDropsAColumnOnTheAimedGroundThatDamagesAndStuns()
    {
        Run(0, "enemy 0 15 enemy 2 17", (host, reports) =>
        {
            // Holding special aimed at the ground 15 units ahead keeps the Weapon machine aiming
            // and puts the indicator on that point.
            Play(host, "aim 0 0 15 hold special tick 5");
            Assert.IsType<AimWaterSpout>(State(host, "Weapon"));
            var indicator = GameObject.Find("BlastoiseWaterSpoutIndicator");
            Assert.True(indicator && indicator.activeSelf);
            Assert.Equal(new Vector3(0f, 0f, 15f), indicator.transform.position);
            Play(host, "release special tick 2");
            var spout = Assert.IsType<WaterSpout>(State(host, "Weapon"));
            Assert.Equal(new Vector3(0f, 0f, 15f), spout.Target);
            // Enough health to outlast the column's three ticks of 5 x damage, at 0.35, 0.65 and 0.95 s.
            var enemies = host.Enemies.Select(m => m.GetBody()).ToArray();
            // Three hits of 60 come to 180, under 500.
            foreach (var enemy in enemies) { enemy.baseMaxHealth = 500f; enemy.RecalculateStats(); }
            // 50 ticks (1 s) cover the third hit at 0.95 s.
            Play(host, "tick 50");
            foreach (var enemy in enemies)
            {
                Assert.Equal(new[] { 12f * 5f, 12f * 5f, 12f * 5f }, reports.Where(r => r.victimBody == enemy && r.attackerBody == host.Body).Select(r => r.damageInfo.damage));
                Assert.IsType<StunState>(EntityStateMachine.FindByCustomName(enemy.gameObject, "Body").state);
            }
            Assert.Contains("sound Play_Blastoise_WaterSpout_Splash", host.Output);
            Assert.Contains(host.Output, line => line.StartsWith("effect BlastoiseWaterSpoutImpactEffect at (0.00, 0.00, 15.00)"));
        });
    }

    [Fact]
    public void WaterSpoutAimedWhereThereIsNoGroundCastsNothingAndGivesUpAfterItsAimTime()
    {
        Run(0, "enemy 0 15", (host, reports) =>
        {
            // Aimed 50 units up there is no ground, so releasing special does not leave the aiming
            // state.
            Play(host, "aim 0 50 15 hold special tick 5 release special tick 5");
            Assert.IsType<AimWaterSpout>(State(host, "Weapon"));
            Assert.Null(GameObject.Find("BlastoiseWaterSpoutIndicator")); // hidden: Find sees active objects only
            // MaxAimTime in whole ticks of 0.02 s; after it the machine falls back to Idle without
            // casting.
            Play(host, "tick " + (int)(AimWaterSpout.MaxAimTime / 0.02f));
            Assert.IsType<Idle>(State(host, "Weapon"));
            // No damage report exists in the run at all.
            Assert.Empty(reports);
            Assert.DoesNotContain("sound Play_Blastoise_WaterSpout_Splash", host.Output);
        });
    }

    [Fact]
    public void SurfRidesForwardHitsEachEnemyOnceAndBreaksIntoSurfExitForTheFinalHit()
    {
        Run(1, "enemy 0 15 enemy 3 30 enemy 1 110", (host, reports) =>
        {
            // 20 ticks in, the body is riding the wave past z 10, and the first enemy it passed is
            // slowed.
            Play(host, "aim 0 1 40 press special tick 20");
            Assert.IsType<Surf>(State(host, "Body"));
            Assert.True(host.Body.footPosition.z > 10f);
            Assert.True(host.Enemies[0].GetBody().HasBuff(RoR2Content.Buffs.Slow50));
            // The ride turns into SurfExit within 110 more ticks and returns to the main state
            // within 40 after that.
            Play(host, "tick 110");
            Assert.IsType<SurfExit>(State(host, "Body"));
            Play(host, "tick 40");
            Assert.IsType<GenericCharacterMain>(State(host, "Body"));
            var bodies = host.Enemies.Select(m => m.GetBody()).ToArray();
            // The wave touches each enemy once on the way; the break lands an always-crit 8x hit at the end point.
            foreach (var enemy in bodies.Take(2))
                Assert.Equal(host.Body.damage * 4f, Assert.Single(reports, r => r.victimBody == enemy).damageInfo.damage, 3);
            // The farthest enemy takes a wave hit and then the crit break hit that kills it; with
            // base crit at zero, that crit comes from the skill.
            var last = reports.Where(r => r.victimBody == bodies[2]).ToArray();
            Assert.Equal(2, last.Length);
            Assert.True(last[1].damageInfo.crit);
            Assert.Equal(host.Body.damage * 8f, last[1].damageInfo.damage, 3);
            Assert.False(bodies[2].healthComponent.alive);
        });
    }

    [Fact]
    public void RainDanceGivesItsDamageBuffAndHealsOverFiveSecondsWithTheCooldownRunningFromActivation()
    {
        Run(2, "enemy 0 15 enemy 3 20", (host, reports) =>
        {
            float baseDamage = host.Body.damage;
            var special = host.Body.skillLocator.special;
            // Hurt first, so the healing shows as a rise in health.
            Play(host, "hurt 100");
            float health = host.Body.healthComponent.health, full = host.Body.healthComponent.fullHealth;
            Play(host, "press special tick 3");
            Assert.IsType<RainDanceCast>(State(host, "RainDance"));
            // Three ticks after the press the stock is spent and the cooldown is already counting
            // down, so it started at activation.
            Assert.True(special.stock == 0 && special.cooldownRemaining < special.finalRechargeInterval);
            Play(host, "tick 40");
            Assert.True(host.Body.HasBuff(RainDanceAssets.Buff));
            Assert.Equal(baseDamage * 1.15f, host.Body.damage, 3);
            // After 303 ticks in all (6.06 s) the buff is gone and damage is back to its base
            // value.
            Play(host, "tick 260");
            Assert.False(host.Body.HasBuff(RainDanceAssets.Buff));
            Assert.Equal(baseDamage, host.Body.damage, 3);
            // Ten heals of 2.8 % of full health, besides the natural regeneration over the 6.06 s played.
            Assert.InRange(host.Body.healthComponent.health - health, 0.28f * full, 0.28f * full + host.Body.regen * 6.1f);
        });
    }
}
