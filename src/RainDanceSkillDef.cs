/*
 * Holds two skill definitions. ShellDashSkillDef watches the weapon machine through its next-state
 * modifier. While a HydroBarrage, IceBeam or IcePulse state is active or about to be entered, the
 * utility is neither ready nor executable, and a held utility press is claimed. ShellDashSkillDef
 * also swaps its icon and description in Mega form. RainDanceSkillDef gates the special on
 * BodyAllows, the same test the cast state and controller use, plus an idle skill machine with
 * nothing queued.
 */
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace BlastoiseSurvivor;

public sealed class ShellDashSkillDef : SkillDef
{
    private sealed class InstanceData : BaseSkillInstanceData
    {
        internal EntityStateMachine Weapon;
        internal InputBankTest Input;
        private bool pendingChannel;
        private static bool IsChannel(EntityState state) => state is HydroBarrage or IceBeam or IcePulse;
        /// <summary>
        /// pendingChannel blocks only while the weapon machine still has a queued state. Once that
        /// state is entered, the IsChannel check on the current state takes over.
        /// </summary>
        internal bool ChannelBlocks => Weapon && (IsChannel(Weapon.state) || (pendingChannel && Weapon.HasPendingState()));
        /// <summary>
        /// Runs on every next state set on the weapon machine. It discards the press when entering
        /// a channel and also when leaving one, so a utility held through the channel is claimed.
        /// </summary>
        internal void ObserveNextState(EntityStateMachine machine, ref EntityState nextState)
        {
            pendingChannel = IsChannel(nextState);
            if (pendingChannel || IsChannel(machine.state)) DiscardUtilityPress();
        }
        internal void DiscardUtilityPress()
        {
            // Only the peer with effective authority over the weapon machine claims the press.
            if (Weapon && Util.HasEffectiveAuthority(Weapon.networkIdentity)
                && Input && Input.skill3.down) Input.skill3.hasPressBeenClaimed = true;
        }
    }
    public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
    {
        base.OnAssigned(skillSlot);
        var data = new InstanceData
        {
            Weapon = EntityStateMachine.FindByCustomName(skillSlot.gameObject, "Weapon"),
            Input = skillSlot.GetComponent<InputBankTest>()
        };
        // The handler added here is removed in OnUnassigned, so it does not outlive the slot
        // assignment.
        if (data.Weapon) data.Weapon.nextStateModifier += data.ObserveNextState;
        return data;
    }
    public override void OnUnassigned(GenericSkill skillSlot)
    {
        if (skillSlot.skillInstanceData is InstanceData data && data.Weapon)
            data.Weapon.nextStateModifier -= data.ObserveNextState;
        base.OnUnassigned(skillSlot);
    }
    public override Sprite GetCurrentIcon(GenericSkill skillSlot)
        => !BlastoiseForm.IsMegaForm(skillSlot.gameObject) ? icon : BlastoiseSkillIcons.Get("MegaShellDash", icon);
    public override string GetCurrentDescriptionToken(GenericSkill skillSlot)
        => !BlastoiseForm.IsMegaForm(skillSlot.gameObject)
            ? base.GetCurrentDescriptionToken(skillSlot) : BlastoiseSkillText.MegaShellDash;
    public override bool IsReady(GenericSkill skillSlot)
        => (skillSlot.skillInstanceData is not InstanceData data
                || !data.ChannelBlocks) && base.IsReady(skillSlot);
    public override bool CanExecute(GenericSkill skillSlot)
        => (skillSlot.skillInstanceData is not InstanceData data
                || !data.ChannelBlocks) && base.CanExecute(skillSlot);
    public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
    {
        base.OnFixedUpdate(skillSlot, deltaTime);
        if (skillSlot.skillInstanceData is InstanceData data && data.ChannelBlocks)
            data.DiscardUtilityPress();
    }
}

public sealed class RainDanceSkillDef : SkillDef
{
    /// <summary>
    /// Returns false for a missing or dead body, suspended equipment input, a missing body or
    /// weapon machine, a pending body state, or the spawn or Mega-evolve states. It also returns
    /// false when the body state is neither GenericCharacterMain nor ShellDash, or when the weapon
    /// state is null or has interrupt priority Death or higher.
    /// </summary>
    internal static bool BodyAllows(CharacterBody body)
    {
        if (!body || !body.healthComponent || !body.healthComponent.alive || body.suspendEquipmentInputCount > 0)
            return false;
        var bodyMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
        var weaponMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
        if (!bodyMachine || !weaponMachine || bodyMachine.HasPendingState()
            || bodyMachine.state is BlastoiseSpawn || bodyMachine.state is BlastoiseMegaEvolve) return false;
        if (bodyMachine.state is not GenericCharacterMain && bodyMachine.state is not ShellDash) return false;
        return weaponMachine.state != null && weaponMachine.state.GetMinimumInterruptPriority() < InterruptPriority.Death;
    }

    /// <summary>
    /// Adds that the skill's own machine must be in Idle with nothing queued.
    /// </summary>
    private static bool EntryAllowed(GenericSkill slot)
        => BodyAllows(slot.characterBody) && slot.stateMachine && slot.stateMachine.state is Idle && !slot.stateMachine.HasPendingState();
    public override bool IsReady(GenericSkill slot) => EntryAllowed(slot) && base.IsReady(slot);
    public override bool CanExecute(GenericSkill slot) => EntryAllowed(slot) && base.CanExecute(slot);
    public override void OnExecute(GenericSkill slot)
    {
        // Rechecks at execution time. If the check fails, base.OnExecute, which sets the skill
        // state, is skipped.
        if (EntryAllowed(slot)) base.OnExecute(slot);
    }
}
