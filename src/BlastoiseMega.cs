/*
 * Tracks, on the server, the real damage a Blastoise deals to other teams and turns it into charge
 * toward Mega Evolution or Gigantamax. OnDamageDealt adds each qualifying hit up to the current
 * threshold, and OnDeath clears the charge. Mega uses the DamageRequired setting. Gigantamax uses
 * its override or half the Mega figure, raised per stage once Gigantamax has been activated with
 * no override. Whenever the threshold changes, the stored damage is rescaled so the bar keeps the
 * same fill fraction.
 */
using System;
using R2API;
using BepInEx;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor
{
    internal static class GigantamaxChargeRules
    {
        /// <summary>
        /// Stages 1 and 2 are unchanged, and each later stage adds half of normal: stage 4 with
        /// normal 15000 gives 15000 * (1 + 0.5 * 2) = 30000.
        /// </summary>
        internal static float Requirement(float normal, int stage, bool activated)
        {
            if (!activated) return normal;
            return normal * (1f + 0.5f * Math.Max(0, stage - 2));
        }
        /// <summary>
        /// Keeps the fill fraction: 7500 of 15000 becomes 15000 of 30000, with the ratio clamped to
        /// [0, 1]. With no usable previous threshold (zero, negative or NaN), damage is only
        /// clamped into [0, current].
        /// </summary>
        internal static float Normalize(float damage, float previous, float current)
        {
            if (!(previous > 0f)) return Math.Min(current, Math.Max(0f, damage));
            return Math.Min(1f, Math.Max(0f, damage / previous)) * current;
        }
        /// <summary>
        /// NaN, infinite and non-positive hits leave damage unchanged, and the sum is capped at
        /// required, so charge never overshoots the bar.
        /// </summary>
        internal static float Advance(float damage, float incoming, float required)
        {
            if (float.IsNaN(incoming) || float.IsInfinity(incoming) || incoming <= 0f) return damage;
            return Math.Min(required, damage + incoming);
        }
    }

    public sealed class BlastoiseMegaCharge : MonoBehaviour
    {
        public float Damage;                   // daño real acumulado a enemigos
        public bool Mega;                      // ¿megaevolucionado?
        static BepInEx.Configuration.ConfigEntry<float> required;
        static BepInEx.Configuration.ConfigEntry<float> gigantamaxOverride;
        bool gigantamaxActivated;
        /// <summary>
        /// The threshold Damage was last scaled against. It starts at 0, so the first normalization
        /// only clamps.
        /// </summary>
        float appliedThreshold;
        internal static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            required = config.Bind("MegaEvolution", "DamageRequired", 30000f, "Daño real a enemigos que hay que hacer para cargar la Mega Evolución (se pulsa G con la barra llena).");
            gigantamaxOverride = config.Bind("Gigantamax", "DamageRequiredOverride", 0f, "Gigantamax charge requirement. Zero uses half the Mega Evolution requirement; a positive value overrides it.");
        }
        internal static float Required => Mathf.Max(1f, required != null ? required.Value : 30000f);
        internal static float GigantamaxRequirement(float mega, float explicitValue)
        {
            // A Mega requirement of 30000 gives 15000, and a non-finite one falls back to 15000. A
            // finite positive override replaces either, floored at 1.
            float normal = GigantamaxAssets.Finite(mega) ? Mathf.Max(1f, mega * 0.5f) : 15000f;
            return GigantamaxAssets.Finite(explicitValue) && explicitValue > 0f ? Mathf.Max(1f, explicitValue) : normal;
        }
        internal static float RequiredFor(CharacterMaster master)
        {
            if (!master) return Required;
            var body = master.GetBody();
            var session = master.GetComponent<GigantamaxSession>();
            // Gigantamax rules apply while a session is busy, or while the body has a
            // GigantamaxMotor or is selected for Gigantamax.
            bool gigantamax = (session && session.Busy) || (body && (body.GetComponent<GigantamaxMotor>() || GigantamaxBody.Selected(body)));
            var charge = master.GetComponent<BlastoiseMegaCharge>();
            float threshold = gigantamax ? GigantamaxRequirement(Required, GigantamaxOverride) : Required;
            if (gigantamax && charge && charge.gigantamaxActivated && GigantamaxOverride <= 0f)
                threshold = GigantamaxChargeRules.Requirement(threshold, CurrentStage, true);
            // A non-finite threshold becomes float.MaxValue, so the bar can never fill.
            if (!GigantamaxAssets.Finite(threshold)) threshold = float.MaxValue;
            // Reading the threshold through a charge rescales its Damage as a side effect, so
            // Threshold, Progress and Full can all change Damage.
            return charge ? charge.NormalizeThreshold(threshold) : threshold;
        }
        static float GigantamaxOverride
        {
            get { return gigantamaxOverride != null && GigantamaxAssets.Finite(gigantamaxOverride.Value) ? gigantamaxOverride.Value : 0f; }
        }
        /// <summary>
        /// Stage is 1 before any stage is cleared.
        /// </summary>
        static int CurrentStage { get { return Run.instance ? 1 + Run.instance.stageClearCount : 1; } }
        float NormalizeThreshold(float threshold)
        {
            if (appliedThreshold != threshold)
            {
                Damage = GigantamaxChargeRules.Normalize(Damage, appliedThreshold, threshold);
                appliedThreshold = threshold;
            }
            return threshold;
        }
        /// <summary>
        /// Reading Threshold right after setting the flag rescales stored damage to the raised
        /// requirement at once.
        /// </summary>
        internal void GigantamaxActivated() { gigantamaxActivated = true; _ = Threshold; }
        internal static bool IgnoreCharge => false;
        public float Threshold => RequiredFor(GetComponent<CharacterMaster>());
        public float Progress => Mathf.Clamp01(Damage / Threshold);
        public bool Full => Damage >= Threshold;
        internal void ResetAll() { Damage = 0; Mega = false; }

        internal static BlastoiseMegaCharge For(CharacterBody body, bool create)
        {
            var master = body ? body.master : null;
            if (!master) return null;
            var c = master.GetComponent<BlastoiseMegaCharge>();
            // Only the server adds the component, so clients get null when it is absent.
            if (!c && create && NetworkServer.active) c = master.gameObject.AddComponent<BlastoiseMegaCharge>();
            return c;
        }

        // Solo suma el daño real hecho a enemigos de otro equipo; el daño propio no cuenta.
        internal static void OnDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report == null || !report.attackerBody || !report.victimBody
                || report.attackerBody == report.victimBody) return;
            if (report.attackerTeamIndex == report.victimTeamIndex || report.damageDealt <= 0f) return;
            if (!report.attackerBody.GetComponent<BlastoiseForm>()) return;      // solo cuenta el Blastoise activado.
            BlastoiseMegaCharge charge = For(report.attackerBody, true);
            if (!charge || charge.Mega) return;                                  // ya megaevolucionado: no acumular más.
            GigantamaxSession session = GigantamaxSession.For(report.attackerBody, false);
            // No charge builds while a Gigantamax session is busy.
            if (session && session.Busy) return;
            // Threshold is read before Advance, so Damage is rescaled to the current threshold
            // before the hit is added.
            float required = charge.Threshold;
            charge.Damage = GigantamaxChargeRules.Advance(charge.Damage, report.damageDealt, required);
        }

        // El daño acumulado se pierde cuando el Blastoise muere.
        internal static void OnDeath(DamageReport report)
        {
            if (report == null || !report.victimBody || !report.victimBody.GetComponent<BlastoiseForm>()) return;
            BlastoiseMegaCharge charge = For(report.victimBody, false);
            // Clears Mega as well as Damage. gigantamaxActivated and appliedThreshold are kept.
            if (charge) { charge.ResetAll(); Plugin.Log.LogInfo("MEGA_CHARGE_RESET death"); }
        }
    }

}
