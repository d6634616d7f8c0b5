/*
 * Hides the key-binding panel on the utility skill icon of any HUD whose tracked body has the
 * Gigantamax passive in its utility slot, and puts that panel back once the condition stops
 * holding. Update is meant to be called repeatedly: it first re-checks HUDs already handled,
 * re-hiding or restoring them, then scans every live HUD for new matches. The dictionary keeps
 * each panel's original active state, so both Update and RestoreAll can return it exactly as it
 * was.
 */
namespace BlastoiseSurvivor;

using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

internal sealed class GmaxPassiveHud
{
    private const int UtilityIconIndex = 2;
    /// <summary>
    /// Per HUD: the icon that matched, the panel that was hidden (the parent of the key text), and
    /// that panel's activeSelf before hiding.
    /// </summary>
    private readonly Dictionary<HUD, (SkillIcon Icon, GameObject Key, bool Active)> hidden = [];
    /// <summary>
    /// Collects HUDs to drop after the first loop, because a Dictionary cannot be modified while it
    /// is enumerated; the list is reused and cleared each call.
    /// </summary>
    private readonly List<HUD> stale = [];

    internal void Update()
    {
        foreach (var row in hidden)
        {
            var hud = row.Key;
            var (icon, key, active) = row.Value;
            // An entry stays only while its panel exists and PassiveIcon still returns the same
            // icon; if anything re-enabled the panel meanwhile, it is hidden again.
            if (key && PassiveIcon(hud) == icon)
            {
                if (key.activeSelf)
                    key.SetActive(false);
                continue;
            }
            // The match is gone, so restore the saved state when the panel still exists, then drop
            // the entry.
            if (key)
                key.SetActive(active);
            stale.Add(hud);
        }
        foreach (var hud in stale)
            hidden.Remove(hud);
        stale.Clear();

        foreach (var hud in HUD.readOnlyInstanceList)
        {
            // The Unity bool check skips destroyed HUDs; HUDs already recorded were handled by the
            // first loop.
            if (!hud || hidden.ContainsKey(hud))
                continue;
            var icon = PassiveIcon(hud);
            if (!icon)
                continue;
            var key = icon.transform.Find("SkillBackgroundPanel/SkillKeyText");
            // Only a key label bound to the "UtilitySkill" action is hidden, so icons whose labels
            // show other actions stay untouched.
            if (key && key.TryGetComponent(out InputBindingDisplayController controller) &&
                controller.actionName == "UtilitySkill")
            {
                var gameObject = key.parent.gameObject;
                // The state is recorded before SetActive(false), or the restore would bring back a
                // hidden panel.
                hidden.Add(hud, (icon, gameObject, gameObject.activeSelf));
                gameObject.SetActive(false);
            }
        }
    }

    internal void RestoreAll()
    {
        foreach (var (_, key, active) in hidden.Values)
        {
            if (key)
                key.SetActive(active);
        }
        hidden.Clear();
    }

    /// <summary>
    /// Returns the third skill icon only when every link holds: the HUD and icon are active, the
    /// icon targets the utility slot, the skill has the Gmax passive description token, it is the
    /// utility skill of the HUD's own target body, and that body has a GigantamaxMotor; otherwise
    /// null.
    /// </summary>
    private static SkillIcon PassiveIcon(HUD hud)
    {
        if (!hud || !hud.isActiveAndEnabled || hud.skillIcons == null ||
            hud.skillIcons.Length <= UtilityIconIndex)
            return null;
        var icon = hud.skillIcons[UtilityIconIndex];
        if (!icon || !icon.isActiveAndEnabled || icon.targetSkillSlot != SkillSlot.Utility)
            return null;
        var skill = icon.targetSkill;
        if (!skill || skill.skillDescriptionToken != "BLASTOISE_GMAX_PASSIVE_DESCRIPTION")
            return null;
        var body = skill.characterBody;
        if (!body || body.gameObject != hud.targetBodyObject || !body.skillLocator ||
            body.skillLocator.utility != skill ||
            !body.TryGetComponent(out GigantamaxMotor _))
            return null;
        return icon;
    }
}
