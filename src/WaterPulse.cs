/*
 * Primary water shot that alternates muzzles. WaterPulseSequence is added to the body on first use
 * and hands out left, right, left and so on. Only the authority draws from it; other peers receive
 * the chosen side through the state's serialization. The shot fires once at 24% of the
 * attack-speed-scaled duration, and Mega form raises both damage coefficient and projectile speed.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor;

public sealed class WaterPulseSequence : MonoBehaviour
{
    private bool nextRight;
    internal bool TakeRight()
    {
        // nextRight starts false, so the first call returns left.
        bool right = nextRight; nextRight = !nextRight; return right;
    }
}

public sealed class WaterPulse : WaterState
{
    private float duration;
    private bool fired, right;
    public override void OnEnter()
    {
        base.OnEnter();
        // At attack speed 2 the state lasts 0.25 s and fires at 0.06 s.
        duration = .5f / attackSpeedStat;
        if (isAuthority)
        {
            var sequence = GetComponent<WaterPulseSequence>() ?? gameObject.AddComponent<WaterPulseSequence>();
            right = sequence.TakeRight();
        }
        PlayCrossfade("Gesture, Override", right ? "FireWaterR" : "FireWaterL", "WaterPulse.playbackRate", duration, .05f);
    }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // The pending-state check keeps a state that is already leaving from firing.
        if (!fired && !outer.HasPendingState() && fixedAge >= duration * .24f)
        {
            bool mega = BlastoiseForm.IsMegaForm(gameObject);
            Fire(mega ? 2.244f : 2.04f, right ? "muzzleR" : "muzzleL", true, mega ? 280.5f : 110f, true);
            fired = true; Util.PlayAttackSpeedSound("Play_Blastoise_WaterPulse_Fire", gameObject, attackSpeedStat);
        }
        if (isAuthority && fixedAge >= duration && !outer.HasPendingState()) outer.SetNextStateToMain();
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(right); }
    public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); right = reader.ReadBoolean(); }
}
