/*
 * Covers the survivor's presence outside its combat skills: the menu model and its sounds in
 * character select, the spawn intro, the animator's combat flag, the death state and the emote
 * keys. Each test plays a script on the shared host, then reads the Body state machine, the
 * model's animator and child objects, and the sound lines in the host's Output.
 */
using System.Linq;
using BlastoiseSurvivor;
using EntityStates;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using Xunit;

[Collection("host")]
public class PresenceTests
{
    readonly HostFixture fixture;
    public PresenceTests(HostFixture fixture) { this.fixture = fixture; }

    static EntityState BodyState(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body").state;
    /// <summary>
    /// Counts muzzle flash objects under the named muzzle child, found by their
    /// BlastoisePrimaryMuzzle name prefix.
    /// </summary>
    static int Flashes(CharacterBody body, string muzzle) => body.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild(muzzle).GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("BlastoisePrimaryMuzzle"));

    [Fact]
    public void CharacterSelectShowsTheMenuModelThatPlaysTheCryThenTheCannons()
    {
        // At 64 ticks the cry has not played; 40 ticks later the cry and then the cannon sound
        // have played, in that order and with no other sounds.
        fixture.Run("select tick 64", host =>
        {
            var display = Object.FindObjectOfType<SurvivorMannequinSlotController>().mannequinInstanceTransform;
            Assert.Equal("animBlastoiseMenu", display.GetComponentInChildren<Animator>().runtimeAnimatorController.name);
            Assert.DoesNotContain("sound Play_Blastoise_Cry", host.Output);
            host.Play(new[] { "tick", "40" });
            Assert.Equal(new[] { "sound Play_Blastoise_Cry", "sound Play_Blastoise_Spawn_Cannons" }, host.Output.Where(l => l.StartsWith("sound")));
        });
    }

    [Fact]
    public void MenuModelInASlotWithoutALocalUserStaysSilent()
    {
        fixture.Run("select", host =>
        {
            // With no local user on the slot, 120 ticks pass with no sound at all.
            Object.FindObjectOfType<SurvivorMannequinSlotController>().networkUser.localUser = null;
            host.Play(new[] { "tick", "120" });
            Assert.DoesNotContain(host.Output, l => l.StartsWith("sound"));
        });
    }

    [Fact]
    public void SpawnIntroThenCombatFlagThenDeathState()
    {
        // At 107 ticks the spawn intro is still running; it has played both intro sounds and shows
        // one flash at each cannon.
        fixture.Run("start enemy 10 0 enemy -10 5 tick 107", host =>
        {
            var body = host.Body;
            Assert.IsType<BlastoiseSpawn>(BodyState(body));
            Assert.Equal(new[] { "sound Play_Blastoise_Cry", "sound Play_Blastoise_Spawn_Cannons" }, host.Output.Where(l => l.StartsWith("sound")));
            Assert.Equal((1, 1), (Flashes(body, "muzzleL"), Flashes(body, "muzzleR")));
            var animator = body.modelLocator.modelTransform.GetComponent<Animator>();
            // Damage after the intro sets inCombat; 260 ticks with no further hits clear it.
            host.Play("tick 50 hurt 20 tick 1".Split(' '));
            Assert.IsType<GenericCharacterMain>(BodyState(body));
            Assert.True(animator.GetBool("inCombat"));
            host.Play("tick 260".Split(' '));
            Assert.False(animator.GetBool("inCombat"));
            host.Play("hurt 1000 tick 1".Split(' '));
            Assert.IsType<BlastoiseDeath>(BodyState(body));
            Assert.Contains("sound Play_Blastoise_Death", host.Output);
            // 200 ticks after death the body object is destroyed, which Unity's bool conversion
            // reports as false.
            host.Play("tick 200".Split(' '));
            Assert.False(body);
        });
    }

    [Fact]
    public void MovingCancelsTheSpawnIntroBeforeTheCry()
    {
        // Two ticks of movement early in the intro return the body to its main state before any
        // Blastoise sound plays.
        fixture.Run("start tick 10 move 1 0 tick 2 move 0 0 tick 100", host =>
        {
            Assert.IsType<GenericCharacterMain>(BodyState(host.Body));
            Assert.DoesNotContain(host.Output, l => l.StartsWith("sound Play_Blastoise"));
        });
    }

    [Fact]
    public void EmoteKeysEnterRoarDanceAndRainsMovingOrASkillCancelsThemAndTheyWorkAfterAStage()
    {
        // Alpha1, Alpha2 and Alpha3 pick emotes 0, 1 and 2; the first ends by itself within 160
        // ticks, moving cancels the second, and pressing primary cancels the third and stops its
        // rain sound.
        fixture.Run("start enemy 10 0 enemy -10 5 tick 160 press Alpha1 tick 2", host =>
        {
            var body = host.Body;
            Assert.Equal(0, Assert.IsType<BlastoiseEmote>(BodyState(body)).Index);
            host.Play("tick 160".Split(' '));
            Assert.Contains("sound Play_Blastoise_Emote_Salvo", host.Output);
            Assert.IsType<GenericCharacterMain>(BodyState(body));
            host.Play("press Alpha2 tick 2".Split(' '));
            Assert.Equal(1, Assert.IsType<BlastoiseEmote>(BodyState(body)).Index);
            host.Play("tick 200 move 1 0 tick 2 move 0 0 tick 2".Split(' '));
            Assert.IsType<GenericCharacterMain>(BodyState(body));
            host.Play("press Alpha3 tick 2".Split(' '));
            Assert.Equal(2, Assert.IsType<BlastoiseEmote>(BodyState(body)).Index);
            Assert.Contains("sound Play_Blastoise_Emote_Rain", host.Output);
            host.Play("press primary tick 2".Split(' '));
            Assert.IsType<GenericCharacterMain>(BodyState(body));
            Assert.Contains("sound Stop_Blastoise_Emote_Rain", host.Output);
            // On the next stage the keys act on the respawned body.
            host.Play("stage tick 160 press Alpha1 tick 2".Split(' '));
            Assert.NotEqual(body, host.Body);
            Assert.Equal(0, Assert.IsType<BlastoiseEmote>(BodyState(host.Body)).Index);
        });
    }
}
