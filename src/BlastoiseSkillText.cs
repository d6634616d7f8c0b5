/*
 * Registers the localized description of each skill in Spanish (the entry with no language) and in
 * English. It also supplies a SkillDef subtype that swaps its description while the owner is in
 * Mega form. The four Mega tokens are constants so they can be assigned to MegaDescriptionToken;
 * the other tokens appear only as literals in RegisterDescriptions. The text states damage figures
 * but sets none of them.
 */
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace BlastoiseSurvivor
{
    internal static class BlastoiseSkillText
    {
        /// <summary>
        /// Each of these keys is registered below with a Mega variant's text, which a form-aware
        /// skill shows in place of its base description.
        /// </summary>
        internal const string MegaWaterPulse = "BLASTOISE_MEGA_WATER_PULSE_DESCRIPTION";
        internal const string MegaHydroBarrage = "BLASTOISE_MEGA_HYDRO_BARRAGE_DESCRIPTION";
        internal const string MegaShellDash = "BLASTOISE_MEGA_SHELL_DASH_DESCRIPTION";
        internal const string MegaIcePulse = "BLASTOISE_MEGA_ICE_PULSE_DESCRIPTION";

        /// <summary>
        /// Registers spanish with no language argument and english under the "en" code, so one call
        /// gives a token both strings.
        /// </summary>
        internal static void Add(string token, string spanish, string english)
        {
            LanguageAPI.Add(token, spanish);
            LanguageAPI.Add(token, english, "en");
        }

        /// <summary>
        /// Only registers text and does not change how any skill behaves, so a balance change made
        /// elsewhere needs matching edits here in both languages.
        /// </summary>
        internal static void RegisterDescriptions()
        {
            // The Spanish strings write decimals with a comma (224,4) and the English ones with a
            // point (224.4); the style tags wrap the numbers in both.
            Add("BLASTOISE_WATER_PULSE_DESCRIPTION",
                "Dispara un pulso de agua que inflige <style=cIsDamage>204% de daño</style>. Alterna el cañón con cada disparo.",
                "Fire a pulse of water for <style=cIsDamage>204% damage</style>. Alternate cannons with each shot.");
            // The Mega pulse figure is 1.1 times the base 204%: 204 × 1.1 = 224.4.
            Add(MegaWaterPulse,
                "Dispara un pulso de agua que inflige <style=cIsDamage>224,4% de daño</style>. Alterna el cañón con cada disparo.",
                "Fire a pulse of water for <style=cIsDamage>224.4% damage</style>. Alternate cannons with each shot.");
            Add("BLASTOISE_HYDRO_BARRAGE_DESCRIPTION",
                "Dispara diez chorros a presión alternando los cañones. Cada disparo inflige <style=cIsDamage>200% de daño</style>.",
                "Fire ten high-pressure shots from alternating cannons. Each shot deals <style=cIsDamage>200% damage</style>.");
            Add(MegaHydroBarrage,
                "Dispara hasta 18 veces desde el cañón trasero e inflige <style=cIsDamage>210% de daño por disparo</style>. Recibes un <style=cIsUtility>30% menos de daño</style> mientras canalizas.",
                "Fire up to 18 shots from the back cannon for <style=cIsDamage>210% damage per shot</style>. Take <style=cIsUtility>30% less damage</style> while channeling.");
            Add("BLASTOISE_ICE_BEAM_DESCRIPTION",
                "Canaliza un rayo que congela durante 2 s a los enemigos susceptibles que reciben suficiente daño del rayo.",
                "Channel a beam that freezes susceptible enemies for 2 s once they take enough damage from the beam.");
            Add(MegaIcePulse,
                "Ice Pulse (Mega) carga y lanza un cristal que explota y congela a los enemigos susceptibles en el área. Al cargar, obtienes una barrera del 12% de tu salud máxima. El impacto inflige <style=cIsDamage>1200% de daño</style> y la explosión, <style=cIsDamage>900%</style>.",
                "Ice Pulse (Mega) charges and launches a crystal that explodes and freezes susceptible enemies in the area. Charging grants a barrier equal to 12% of your maximum health. Impact deals <style=cIsDamage>1200% damage</style> and the blast deals <style=cIsDamage>900%</style>.");
            // At the base 49 m/s, 0.8 s of spinning covers about 39.2 m (49 × 0.8).
            Add("BLASTOISE_SHELL_DASH_DESCRIPTION",
                "Desplázate girando durante 0,8 s a 49 m/s de base. La velocidad del giro aumenta con tu velocidad de movimiento. El contacto inflige <style=cIsDamage>300% de daño</style>.",
                "Spin forward for 0.8 s at a base speed of 49 m/s. The spin gets faster with your movement speed. Contact deals <style=cIsDamage>300% damage</style>.");
            Add(MegaShellDash,
                "Embiste e inflige <style=cIsDamage>300% de daño</style> al contacto. Luego dispara agua a tu alrededor durante hasta 3 s e inflige <style=cIsDamage>44,8% de daño por pulso</style>.",
                "Dash for <style=cIsDamage>300% contact damage</style>, then spray water around you for up to 3 s, dealing <style=cIsDamage>44.8% damage per pulse</style>.");
            Add("BLASTOISE_WATER_SPOUT_DESCRIPTION",
                "Designa un área para que caiga una columna de agua. Inflige <style=cIsDamage>500% de daño por pulso</style> y aturde a los enemigos susceptibles alcanzados.",
                "Target an area for a column of water to fall. It deals <style=cIsDamage>500% damage per tick</style> and stuns susceptible enemies it hits.");
            // The 800% excludes crit scaling; with a 2× critical multiplier the breaking hit would
            // come to 1600%.
            Add("BLASTOISE_SURF_DESCRIPTION",
                "Surfea una ola que inflige <style=cIsDamage>400% de daño</style> al contacto. Al romperse, asesta un golpe crítico de <style=cIsDamage>800% de daño antes del multiplicador crítico</style>.",
                "Ride a wave that deals <style=cIsDamage>400% damage</style> on contact. When it breaks, it lands a critical hit for <style=cIsDamage>800% damage before the critical multiplier</style>.");
            // 28% over 5 s works out to 5.6% of maximum health per second if the healing is spread
            // evenly.
            Add("BLASTOISE_RAIN_DANCE_DESCRIPTION",
                "Invoca lluvia que cura un <style=cIsHealing>28% de tu salud máxima</style> a lo largo de 5 s. Infliges <style=cIsDamage>15% más de daño</style> mientras llueve.",
                "Summon rain that heals for <style=cIsHealing>28% of your maximum health</style> over 5 s. Deal <style=cIsDamage>15% more damage</style> while it rains.");
            Add("BLASTOISE_TRANSFORMATION_MEGA_DESCRIPTION",
                "Inflige daño para llenar la barra y megaevolucionar. La transformación mejora tu ataque principal y tus habilidades, y dura hasta que mueres.",
                "Deal damage to fill the gauge and Mega Evolve. The transformation upgrades your Primary and other abilities, and lasts until death.");
            Add("BLASTOISE_TRANSFORMATION_GMAX_DESCRIPTION",
                "Inflige daño para llenar la barra y transformarte. Gigantamax cambia tu arsenal y añade cañones automáticos independientes durante un máximo de 25 s de actividad.",
                "Deal damage to fill the gauge and transform. Gigantamax replaces your arsenal and adds independent automatic cannons for up to 25 s of active time.");
            // Fifteen cannons, each on a 2 s recharge, allow up to 7.5 shots per second in total
            // when all of them have targets.
            Add("BLASTOISE_GMAX_PASSIVE_DESCRIPTION",
                "<style=cIsUtility>Pasiva.</style> Quince cañones independientes disparan automáticamente a enemigos a su alcance. Cada cañón se recarga en 2 s e inflige <style=cIsDamage>220% de daño por disparo</style>.",
                "<style=cIsUtility>Passive.</style> Fifteen independent cannons automatically fire at reachable enemies. Each cannon recharges in 2 s and deals <style=cIsDamage>220% damage per shot</style>.");
            // The stated total holds: 7 × 75% = 525%, which is separate from the 945% explosion.
            Add("BLASTOISE_GMAX_MORTAR_DESCRIPTION",
                "Carga y dispara el cañón principal. El proyectil crea un torbellino que atrae a los enemigos e inflige <style=cIsDamage>7 pulsos de 75% de daño (525% en total)</style> antes de explotar e infligir <style=cIsDamage>945% de daño</style>.",
                "Charge and fire the main cannon. The projectile creates a vortex that pulls enemies in and deals <style=cIsDamage>7 ticks of 75% damage (525% total)</style> before exploding for <style=cIsDamage>945% damage</style>.");
            Add("BLASTOISE_GMAX_SLAM_DESCRIPTION",
                "Golpea el suelo e inflige <style=cIsDamage>2400% de daño</style>. Aturde y lanza por los aires a los enemigos susceptibles.",
                "Slam the ground for <style=cIsDamage>2400% damage</style>, stunning and launching susceptible enemies.");
            Add("BLASTOISE_GMAX_CANNONADE_DESCRIPTION",
                "G-Max Cannonade: Blastoise se yergue y canaliza una ráfaga que inflige <style=cIsDamage>165% de daño por impacto</style>. Remata con un gran proyectil que explota e inflige <style=cIsDamage>3000% de daño</style>.",
                "G-Max Cannonade: Blastoise rears up and channels a volley for <style=cIsDamage>165% damage per hit</style>. The attack ends with a large projectile that explodes for <style=cIsDamage>3000% damage</style>.");
        }
    }

    /// <summary>
    /// Skill definition whose description token depends on the owner's current form: Mega form
    /// shows MegaDescriptionToken, and any other form shows the base token.
    /// </summary>
    public sealed class BlastoiseFormDescriptionSkillDef : SkillDef
    {
        /// <summary>
        /// Assigned after the SkillDef is created; it should hold one of the Mega token keys
        /// registered above.
        /// </summary>
        internal string MegaDescriptionToken;

        public override string GetCurrentDescriptionToken(GenericSkill skillSlot)
        {
            // The form is read from the GenericSkill's own GameObject each time the description is
            // requested, so the text changes as soon as BlastoiseForm reports Mega, with nothing
            // registered again.
            return BlastoiseForm.IsMegaForm(skillSlot.gameObject) ? MegaDescriptionToken :
                   base.GetCurrentDescriptionToken(skillSlot);
        }
    }
}
