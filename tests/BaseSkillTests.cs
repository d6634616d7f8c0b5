using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EntityStates;
using RoR2;
using Xunit;

[Collection("host")]
public class BaseSkillTests
{
    readonly HostFixture fixture;
    public BaseSkillTests(HostFixture fixture) { this.fixture = fixture; }

    // Plays the script and checks it with the damage the player dealt to each enemy (by spawn order), as reported.
    void Run(string script, System.Action<ExampleHost, List<DamageInfo>[]> check)
    {
        fixture.Run(script, host => check(host, host.Enemies.Select(enemy => fixture.Reports
            .Where(r => (object)r.victimMaster == enemy && (object)r.attackerBody == host.Body).Select(r => r.damageInfo).ToList()).ToArray()));
    }

    static EntityState BodyState(ExampleHost host, int enemy) => EntityStateMachine.FindByCustomName(host.Enemies[enemy].GetBody().gameObject, "Body").state;
    static int Count(ExampleHost host, string line) => host.Output.Count(l => l.StartsWith(line));

    [Fact]
    public void WaterPulseAlternatesLeftAndRightShotsThatDamageTheEnemy()
    {
        Run("start enemy 0 10 enemy 5 -5 aim 0 1 10 hold primary tick 100 release primary tick 20", (host, hits) =>
        {
            // Each shot converges from its own cannon on the aimed enemy, so it strikes the side of that cannon.
            var sides = host.Output.Where(l => l.StartsWith("effect BlastoiseWaterPulseImpactEffect at ("))
                .Select(l => float.Parse(l.Split('(', ',')[1], CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(4, sides.Length);
            Assert.True(sides[0] < 0f && sides[1] > 0f && sides[2] < 0f && sides[3] > 0f, string.Join(" ", sides));
            Assert.Equal(4, hits[0].Count);
            Assert.All(hits[0], hit => Assert.Equal(12f * 2.04f, HostFixture.BeforeFalloff(hit), 3));
            Assert.Empty(hits[1]);
        });
    }

    [Fact]
    public void HydroBarrageFiresTenDamagingShotsAndWaitsOutItsCooldown()
    {
        // The second press comes while the skill cools down and does nothing; the third comes after 6 s.
        Run("start enemy 0 10 enemy 1.5 10 tick 160 aim 0 1 10 press secondary tick 100 press secondary tick 5 " +
            "status tick 290 press secondary tick 10", (host, hits) =>
        {
            Assert.Equal(10, Count(host, "effect BlastoiseHydroShotImpactEffect"));
            // Every hit, on the enemy struck and on the one beside it, is 1.5 x damage before falloff.
            Assert.NotEmpty(hits[0]);
            Assert.NotEmpty(hits[1]);
            Assert.All(hits[0].Concat(hits[1]), hit => Assert.Equal(12f * 1.5f, HostFixture.BeforeFalloff(hit), 3));
            Assert.Equal(2, Count(host, "sound Play_Blastoise_HydroBarrage_Start"));
            Assert.Contains(host.Output, l => l.StartsWith("status") && l.Contains("Weapon=Idle") && l.Contains("BLASTOISE_HYDRO_BARRAGE 0 5."));
            Assert.IsType<BlastoiseSurvivor.HydroBarrage>(EntityStateMachine.FindByCustomName(host.Body.gameObject, "Weapon").state);
        });
    }

    [Fact]
    public void IceBeamDamagesEnemiesAtTheAimPointAndFreezesNonBossesAfterSixHits()
    {
        Run("loadout secondary 1 start enemy 0 10 enemy 1.5 10 enemy -1.5 10 boss enemy 8 -8 tick 160 aim 0 1 10 " +
            "press secondary tick 48", (host, hits) =>
        {
            // Ticks at 0.4, 0.5 ... 0.9 s of 0.5 x damage each; the sixth freezes the enemy, not the boss.
            foreach (int enemy in new[] { 0, 1, 2 })
                Assert.Equal(Enumerable.Repeat(6f, 6), hits[enemy].Select(hit => hit.damage));
            Assert.IsType<FrozenState>(BodyState(host, 0));
            Assert.IsType<FrozenState>(BodyState(host, 1));
            Assert.IsNotType<FrozenState>(BodyState(host, 2));
            Assert.Empty(hits[3]);
        });
    }

    [Fact]
    public void ShellDashSlidesTheBodyAndHitsEachEnemyOnPathOnce()
    {
        // The second press comes while the skill cools down and does nothing.
        Run("start enemy 0 10 enemy 1 16 enemy 8 8 tick 160 aim 0 1 10 press utility tick 60 press utility tick 5", (host, hits) =>
        {
            Assert.True(host.Body.footPosition.z > 30f && System.Math.Abs(host.Body.footPosition.x) < 0.1f);
            Assert.Equal(1, Count(host, "sound Play_Blastoise_ShellDash_Spin"));
            Assert.Equal(2, Count(host, "sound Play_Blastoise_ShellDash_Hit"));
            Assert.Equal(36f, Assert.Single(hits[0]).damage);
            Assert.Equal(36f, Assert.Single(hits[1]).damage);
            Assert.Empty(hits[2]);
        });
    }
}
