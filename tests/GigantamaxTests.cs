/*
 * Drives the shared host through scripted runs that fill the mega charge with Water Pulse and
 * press G for the Gigantamax form, then checks the session's phases, the swapped body, the HUD,
 * the ways the form ends or is refused, and the form's attacks. Each test hands a space-separated
 * script to the fixture's Run and then plays more script on the same run through Play. The checks
 * read the host's Output lines (sounds, effects and GMAX_ log lines) and the damage reports the
 * fixture collects.
 */
using System.Linq;
using BlastoiseSurvivor;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

/// <summary>
/// Joins the "host" collection, so this class shares the one HostFixture with the other host tests,
/// including its loaded plug-in and its report list.
/// </summary>
[Collection("host")]
public class GigantamaxTests
{
    readonly HostFixture fixture;
    public GigantamaxTests(HostFixture fixture) { this.fixture = fixture; }
    // Gigantamax chosen; Water Pulse fills the charge (half of DamageRequired=300) on two enemies.
    const string Charged = "loadout transformation 1 start tick 150 enemy 0 10 enemy 2 10 aim 0 1 10 hold primary tick 150 release primary";

    /// <summary>
    /// Splits on single spaces only, so a script given here must not hold doubled spaces; it
    /// carries on the run that fixture.Run started.
    /// </summary>
    static void Play(ExampleHost host, string script) => host.Play(script.Split(' '));
    /// <summary>
    /// Reads the newest HUD; skill icon 2 is the third slot, the utility key.
    /// </summary>
    static GameObject UtilityKeyPanel() => HUD.readOnlyInstanceList.Last().skillIcons[2].transform.Find("SkillBackgroundPanel").gameObject;

    [Fact]
    public void MegaKeyWithAFullChargeRunsTheGigantamaxFormForTwentyFiveSecondsAndReturns()
    {
        // 250 ticks after the press (5 s at 0.02 s a tick) the form has passed Entering and is
        // Active.
        fixture.Run(Charged + " press G tick 250", host =>
        {
            var session = host.Player.GetComponent<GigantamaxSession>();
            Assert.Equal(GigantamaxPhase.Active, session.Phase);
            Assert.Equal("BlastoiseGigantamaxBody(Clone)", host.Body.name);
            // The local client got the snapshots and played the evolution; the passive hides the utility key.
            Assert.Equal(GigantamaxPhase.Active, GigantamaxNetwork.Phase(host.Body));
            Assert.Contains("sound Play_Blastoise_Gmax_Evolve", host.Output);
            Assert.False(UtilityKeyPanel().activeSelf);
            // 1400 ticks after the press (28 s) the form is still Active; by 1500 (30 s) it is
            // Returning, and 150 more ticks bring it back to Base.
            Play(host, "tick 1150");
            Assert.Equal(GigantamaxPhase.Active, session.Phase);
            Play(host, "tick 100");
            Assert.Equal(GigantamaxPhase.Returning, session.Phase);
            Play(host, "tick 150");
            Assert.Equal(GigantamaxPhase.Base, session.Phase);
            Assert.Equal("BlastoiseSurvivorBody(Clone)", host.Body.name);
            Assert.True(UtilityKeyPanel().activeSelf);
            // Takes the text after "phase=", which is six characters long, on each GMAX_PHASE
            // line; the exact sequence checked next also means each phase was logged once.
            var phases = host.Output.Where(line => line.Contains("GMAX_PHASE")).Select(line => line.Substring(line.IndexOf("phase=") + 6));
            Assert.Equal(new[] { "Entering", "Active", "Returning", "Base" }, phases);
        });
    }

    [Fact]
    public void FatalDamageWhileActiveReturnsANewStageEndsTheFormAndNoRoomOrNoChargeRefusesIt()
    {
        // A hit of 100000 while Active does not kill: the session turns it into a return, and the
        // base body that comes back is alive.
        fixture.Run(Charged + " press G tick 250 hurt 100000 tick 5", host =>
        {
            Assert.True(host.Body.healthComponent.alive);
            Assert.Equal(GigantamaxPhase.Returning, host.Player.GetComponent<GigantamaxSession>().Phase);
            Play(host, "tick 150");
            Assert.Equal("BlastoiseSurvivorBody(Clone)", host.Body.name);
            Assert.True(host.Body.healthComponent.alive);
        });
        fixture.Run(Charged + " press G tick 250 stage tick 5", host =>
        {
            // The new stage's scene ends the session: the base body is back and a fatal hit kills it.
            Assert.Equal(GigantamaxPhase.Base, host.Player.GetComponent<GigantamaxSession>().Phase);
            Assert.Contains(host.Output, line => line.Contains("GMAX_CLEANUP scene"));
            Play(host, "hurt 100000 tick 5");
            Assert.IsType<BlastoiseDeath>(EntityStateMachine.FindByCustomName(host.Body.gameObject, "Body").state);
        });
        // The script holds a G press with no charge, then a flat world box set above the body as a
        // ceiling (arguments read as centre then size, as the impact range in MegaTests shows),
        // then the enemy, aim and fire part of Charged to fill the charge before the second press.
        fixture.Run("loadout transformation 1 start tick 150 press G tick 5 box 0 6 0 30 1 30" + Charged.Substring(Charged.IndexOf(" enemy")) + " press G tick 5", host =>
        {
            // The first press had no charge and sent nothing; the second found the ceiling in the way.
            Assert.Single(host.Output, line => line.Contains("GMAX_REJECT solid:WorldBox"));
            Assert.DoesNotContain(host.Output, line => line.Contains("GMAX_PHASE"));
            Assert.Equal("BlastoiseSurvivorBody(Clone)", host.Body.name);
            // The refused press does not spend the charge.
            Assert.True(BlastoiseMegaCharge.For(host.Body, false).Full);
            // The refusal shows as a HUD text that holds the localized not-enough-space string.
            var notice = HUD.readOnlyInstanceList.Last().mainContainer.transform.Find("GigantamaxSpaceNotice");
            Assert.Equal(Language.GetString("BLASTOISE_GMAX_NOT_ENOUGH_SPACE"), notice.GetComponent<HGTextMeshProUGUI>().text);
            Assert.Contains("Gigantamax", notice.GetComponent<HGTextMeshProUGUI>().text);
        });
    }

    [Fact]
    public void GigantamaxMortarSlamCannonadeAndTurretsDamageEnemies()
    {
        // Once Active, two more enemies stand at z 25; holding primary aimed at the ground there
        // for 30 ticks leaves the charged mortar fire in the GmaxWeapon machine.
        fixture.Run(Charged + " press G tick 250 enemy 0 25 enemy 3 25 aim 0 0 25 hold primary tick 30", host =>
        {
            // The charged fire reaches another copy through the state's own serialization with its target and charge.
            var fire = Assert.IsType<GigantamaxMortarFire>(EntityStateMachine.FindByCustomName(host.Body.gameObject, "GmaxWeapon").state);
            // Writes the live state out and reads it into a fresh instance, as a network peer
            // would receive it.
            var writer = new UnityEngine.Networking.NetworkWriter();
            fire.OnSerialize(writer);
            var received = new GigantamaxMortarFire();
            received.OnDeserialize(new UnityEngine.Networking.NetworkReader(writer));
            Assert.Equal(fire.Target, received.Target);
            Assert.True(received.FromCharge);
            // Releases the mortar, adds two enemies near the body and presses secondary twice,
            // then adds three enemies around x 20 z 30, aims there and fires special, with 200
            // ticks for every shot to land.
            Play(host, "release primary tick 60 enemy -3 12 enemy 5 5 press secondary tick 20 press secondary tick 60" +
                " enemy 20 30 enemy 23 30 enemy 17 30 aim 20 1 30 press special tick 200");
            // The two secondary presses give a single roar line.
            Assert.Single(host.Output, line => line == "sound Play_Blastoise_Gmax_SlamRoar");
            // The form's hits by inflictor (gone by now, its name kept) and proc, each a multiple of the body's damage of 12.
            string Source(DamageReport report) => report.damageInfo.inflictor == report.attacker ? "turret" : report.damageInfo.inflictor.name switch
            {
                "BlastoiseGmaxWhirlpoolZone" => report.damageInfo.procCoefficient < 1f ? "mortar tick" : "mortar explosion",
                "BlastoiseGmaxSlamWave" => "slam",
                "BlastoiseGmaxCannonadeProjectile(Clone)" => report.damageInfo.procCoefficient < 1f ? "cannonade bullet" : "cannonade core",
                var name => name
            };
            // Keys each hit by the form's body by source: a hit whose inflictor is the body itself
            // counts as turret fire, a proc coefficient below 1 marks the small hits of the
            // whirlpool and the cannonade, and any other inflictor keeps its own name.
            var damage = fixture.Reports.Where(report => report.attackerBody == host.Body).ToLookup(Source, report => report.damageInfo.damage);
            // Exactly six keys; an unexpected inflictor name would add a key and fail here.
            Assert.Equal(6, damage.Count);
            // Each hit must be its coefficient times 12, e.g. slam 24 x 12 = 288 and cannonade
            // core 30 x 12 = 360.
            foreach (var (source, coefficient) in new[] { ("mortar tick", 0.75f), ("mortar explosion", 9.45f), ("slam", 24f),
                ("cannonade bullet", 1.65f), ("cannonade core", 30f), ("turret", 2.2f) })
            {
                Assert.NotEmpty(damage[source]);
                Assert.All(damage[source], hit => Assert.Equal(12f * coefficient, hit, 3));
            }
            // Each enemy added after Charged's two must be dead or have no body left; the && skips
            // the health check when GetBody() returns nothing.
            Assert.All(host.Enemies.Skip(2), enemy => Assert.False(enemy.GetBody() && enemy.GetBody().healthComponent.alive));
        });
    }
}
