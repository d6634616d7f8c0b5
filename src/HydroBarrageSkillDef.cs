/*
 * Utility skill definition whose description token and recharge interval depend on mega form: 6 s
 * normally, 10 s in mega form. Each slot's instance data caches the last interval, and a
 * fixed-update check calls RecalculateValues when the form changes, so the cooldown follows a form
 * switch.
 */
namespace BlastoiseSurvivor;

using RoR2;
using RoR2.Skills;
using UnityEngine;

public sealed class HydroBarrageSkillDef : SkillDef
{
    /// <summary>
    /// Returned in place of the base description token while the owner is in mega form.
    /// </summary>
    internal string MegaDescriptionToken;

    public override string GetCurrentDescriptionToken(GenericSkill slot)
    {
        if (!BlastoiseForm.IsMegaForm(slot.gameObject))
            return base.GetCurrentDescriptionToken(slot);

        return MegaDescriptionToken;
    }

    private sealed class RechargeData : BaseSkillInstanceData
    {
        internal float Interval;
    }

    public override float GetRechargeInterval(GenericSkill slot)
    {
        if (!BlastoiseForm.IsMegaForm(slot.gameObject))
            return 6f;

        return 10f;
    }

    /// <summary>
    /// Seeds the cache with the current interval, so the first fixed update recalculates only if
    /// the form changed after assignment.
    /// </summary>
    public override BaseSkillInstanceData OnAssigned(GenericSkill slot) =>
        new RechargeData { Interval = GetRechargeInterval(slot) };

    public override void OnFixedUpdate(GenericSkill slot, float deltaTime)
    {
        // Example: entering mega form makes the cached 6 differ from 10, so the cache becomes 10
        // and the slot recalculates once; later ticks compare equal and skip it.
        if (slot.skillInstanceData is RechargeData data &&
            data.Interval != GetRechargeInterval(slot))
        {
            data.Interval = GetRechargeInterval(slot);
            slot.RecalculateValues();
        }
        base.OnFixedUpdate(slot, deltaTime);
    }
}
