/*
 * Defines the achievement that unlocks the shiny skin, earned by winning a run as Blastoise.
 * CreateUnlockable builds the UnlockableDef, whose cachedName matches the identifier in the
 * attribute. While installed, the achievement listens for client game-over events and checks the
 * local player's body in the run report.
 */
using RoR2;
using RoR2.Achievements;
using R2API;
using UnityEngine;

namespace BlastoiseSurvivor;

[RegisterAchievement(AchievementIdentifier, UnlockableIdentifier, null, 0)]
public sealed class BlastoiseShinyAchievement : BaseAchievement
{
    private const string AchievementIdentifier = "BlastoiseWinShiny";
    internal const string UnlockableIdentifier = "Skins.Blastoise.Shiny";

    internal static UnlockableDef CreateUnlockable(Sprite icon, string nameToken)
    {
        // The Spanish strings are added with no language argument, and the English ones under
        // "en".
        LanguageAPI.Add("ACHIEVEMENT_BLASTOISEWINSHINY_NAME", "Blastoise: victoria");
        LanguageAPI.Add("ACHIEVEMENT_BLASTOISEWINSHINY_DESCRIPTION", "Gana una partida con Blastoise en cualquier dificultad.");
        LanguageAPI.Add("ACHIEVEMENT_BLASTOISEWINSHINY_NAME", "Blastoise: Victory", "en");
        LanguageAPI.Add("ACHIEVEMENT_BLASTOISEWINSHINY_DESCRIPTION", "Win a run as Blastoise on any difficulty.", "en");
        var unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
        unlockable.cachedName = UnlockableIdentifier;
        unlockable.nameToken = nameToken;
        unlockable.achievementIcon = icon;
        return unlockable;
    }

    public override void OnInstall()
    {
        base.OnInstall();
        Run.onClientGameOverGlobal += OnClientGameOver;
    }

    public override void OnUninstall()
    {
        // Unsubscribing mirrors OnInstall, so an uninstalled achievement no longer reacts to runs
        // ending.
        Run.onClientGameOverGlobal -= OnClientGameOver;
        base.OnUninstall();
    }

    private void OnClientGameOver(Run run, RunReport report)
    {
        if (shouldGrant || report == null || !report.gameEnding || !report.gameEnding.isWin)
            return;
        RunReport.PlayerInfo playerInfo = report.FindPlayerInfo(localUser);
        // Checking originalBodyIndex as well lets a win count for a player who started as
        // Blastoise but ended in another body; IsBlastoiseBody also accepts the Gigantamax prefab.
        if (playerInfo != null &&
            (IsBlastoiseBody(playerInfo.bodyIndex) || IsBlastoiseBody(playerInfo.originalBodyIndex)))
            Grant();
    }

    private static bool IsBlastoiseBody(BodyIndex bodyIndex)
    {
        GameObject prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
        return prefab && (prefab == BlastoiseContent.BodyPrefab || prefab == GigantamaxBody.Prefab);
    }
}
