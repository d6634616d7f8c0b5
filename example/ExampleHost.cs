/*
 * Runs the plug-in without the game's front end. Load, which sets up only once per process, routes
 * the log, sound, effect and achievement events into Output. It then writes the config file,
 * starts a network host, adds the plug-in, loads all content and the application, and hooks
 * PushInput ahead of each fixed update. Play walks one flat word list in which each command takes
 * its own arguments from the same index. The commands build the run, the enemies, the input and
 * the reports. The held buttons, aim point, movement and loadout are shared by Play, Press and
 * PushInput, so input set by a command takes effect at the next EngineLoop.Step. Reset clears that
 * state and the Player, so StartRun must run again before any command that uses Body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BlastoiseSurvivor;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// Does the game's part for the plug-in: loads it as the loader does, loads the content, starts a run on a flat
/// stage with the Blastoise as the local player, spawns enemies and plays commands.
/// </summary>
public sealed class ExampleHost
{
    /// <summary>
    /// Skill slot names in loadout order, so Array.IndexOf gives the slot index for the loadout
    /// command (primary 0, transformation 4). SetKey also uses this list: these names are virtual
    /// buttons and never reach Input.
    /// </summary>
    static readonly string[] Slots = { "primary", "secondary", "utility", "special", "transformation" };
    public static ExampleHost Instance { get; private set; }
    public readonly List<string> Output = new List<string>();
    public string[] StartLog { get; private set; }
    public LocalUser User { get; private set; }
    public CharacterMaster Player { get; private set; }
    public CharacterBody Body => Player ? Player.GetBody() : null;
    public readonly List<CharacterMaster> Enemies = new List<CharacterMaster>();
    /// <summary>
    /// Names of the buttons currently down. PushInput copies primary, secondary, utility, special
    /// and jump from this set into the body's input bank on every fixed step.
    /// </summary>
    readonly HashSet<string> held = new HashSet<string>();
    Loadout loadout = new Loadout();
    /// <summary>
    /// While null, PushInput leaves the input bank's aim direction as it is.
    /// </summary>
    Vector3? aimPoint;
    Vector3 move;
    GameObject characterSelect;

    /// <summary>Loads the plug-in and its content once per process; config lines are "Section.Key=Value".</summary>
    public static ExampleHost Load(string folder, IEnumerable<string> config)
    {
        // A second call returns the first host and ignores its folder and config, because the
        // event hooks, the plug-in and the content are set up only once.
        if (Instance != null) return Instance;
        var host = Instance = new ExampleHost();
        // The hooks capture host, so from here on every log line, posted sound, spawned effect and
        // granted achievement is added to Output.
        ManualLogSource.onLog += (level, source, text) => host.Output.Add("[" + level + ":" + source + "] " + text);
        AkSoundEngine.onPost += (sound, target) => host.Print("sound " + sound);
        EffectManager.onSpawn += (effect, data) => host.Print("effect " + effect.name.Replace("(Clone)", "") + " at " + data.origin);
        AchievementManager.onAchievementGranted += (user, def) => host.Print("achievement " + def.identifier + " unlocks " + def.unlockableRewardIdentifier);
        BepInEx.Paths.ConfigPath = Path.Combine(folder, "config");
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        // The file is written before the plug-in component is added, so it is in place when the
        // plug-in starts.
        File.WriteAllLines(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"), config.SelectMany(line =>
        {
            // Each argument becomes a section header and an assignment: "Section.Key=3" gives
            // "[Section]" and "Key = 3". Every line needs a dot before its '='; with no dot,
            // Substring(0, -1) throws.
            int dot = line.IndexOf('.'), eq = line.IndexOf('=');
            return new[] { "[" + line.Substring(0, dot) + "]", line.Substring(dot + 1, eq - dot - 1) + " = " + line.Substring(eq + 1) };
        }));
        new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>().StartHost();
        var loader = new GameObject("BepInEx_Manager");
        // Keeps the plug-in's object alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();
        // LoadAll only gathers providers from handlers subscribed when it runs, so it comes after
        // the plug-in is added.
        ContentManager.LoadAll();
        RoR2Application.Load();
        host.User = LocalUserManager.AddUser("Player");
        EngineLoop.beforeFixedUpdate += host.PushInput;
        // Skips the game's own pack and prints one summary line for each pack the plug-in added.
        foreach (var pack in ContentManager.allLoadedContentPacks.Where(p => p.identifier != "RoR2.BaseContent"))
            host.Print("content " + pack.identifier + ": survivors " + string.Join(",", pack.survivorDefs.Select(s => s.cachedName)) +
                "; bodies " + string.Join(",", pack.bodyPrefabs.Select(b => b.name)) + "; skills " + pack.skillDefs.Count() +
                "; states " + pack.entityStateTypes.Count() + "; projectiles " + pack.projectilePrefabs.Count() + "; effects " + pack.effectDefs.Count() +
                "; buffs " + string.Join(",", pack.buffDefs.Select(b => b.name)) + "; unlockables " + string.Join(",", pack.unlockableDefs.Select(u => u.cachedName)));
        // A snapshot of everything logged during loading; Output keeps growing afterwards.
        host.StartLog = host.Output.ToArray();
        return host;
    }

    /// <summary>Removes the HUD and the camera, lets go of every button and forgets the aim, the movement and the loadout.</summary>
    public void Reset()
    {
        // Collected into an array first because destroying these objects can change the instance
        // lists while they are being walked.
        foreach (var ui in HUD.readOnlyInstanceList.Select(h => h.gameObject).Concat(CameraRigController.readOnlyInstancesList.Select(r => r.gameObject)).ToArray()) UnityEngine.Object.DestroyImmediate(ui);
        // A new Loadout drops the skill and skin choices made with the loadout and skin commands.
        UnityEngine.Object.DestroyImmediate(characterSelect); held.Clear(); aimPoint = null; move = Vector3.zero; loadout = new Loadout(); Player = null; Enemies.Clear();
    }

    /// <summary>Starts a run with the local player as the Blastoise survivor, the HUD and the camera.</summary>
    public void StartRun()
    {
        UnityEngine.Object.DestroyImmediate(characterSelect);
        // Ends any earlier run so that only one run exists when Run.Begin creates the next.
        if (Run.instance) Run.instance.End();
        var run = Run.Begin();
        GameObject prefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("BlastoiseSurvivorBody"));
        // The body spawns with the loadout built by earlier loadout and skin commands.
        Player = run.SpawnPlayer(User, prefab, Vector3.zero, Quaternion.identity, loadout);
        User.cameraRigController = new GameObject("CameraRig").AddComponent<CameraRigController>();
        new GameObject("HUD", typeof(RectTransform)).AddComponent<HUD>().localUserViewer = User;
        EngineLoop.Step();
        Print("run started: " + Body.name + " at " + Body.footPosition);
    }

    /// <summary>Plays the commands in order; see README for the list.</summary>
    public void Play(IList<string> words)
    {
        // Next advances the loop index i, so each command consumes its own arguments. For example,
        // "enemy 5 10 boss" reads 5 and 10, also takes "boss", and the loop resumes after it.
        for (int i = 0; i < words.Count; i++)
        {
            string word = words[i];
            // Running past the end of the list throws ArgumentOutOfRangeException, so a command
            // missing an argument stops Play.
            string Next() => words[++i];
            float Number() => float.Parse(Next(), CultureInfo.InvariantCulture);
            switch (word)
            {
                case "loadout":
                    string slot = Next();
                    loadout.bodyLoadoutManager.SetSkillVariant(BodyCatalog.FindBodyIndex("BlastoiseSurvivorBody"), Array.IndexOf(Slots, slot), uint.Parse(Next())); break;
                case "skin": loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("BlastoiseSurvivorBody"), uint.Parse(Next())); break;
                case "select": Select(); break;
                case "start": StartRun(); break;
                case "enemy":
                    var position = new Vector3(Number(), 0f, Number());
                    // "boss" is optional. The "++i > 0" part consumes the word and is always true
                    // once it is reached, so boss becomes true only when the next word is "boss".
                    bool boss = i + 1 < words.Count && words[i + 1] == "boss" && ++i > 0;
                    // Every enemy is spawned from the Commando body prefab.
                    var donor = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
                    Enemies.Add(Run.instance.SpawnMonster(donor, position, Quaternion.identity, TeamIndex.Monster, boss)); break;
                case "press": Press(Next()); break;
                // words[i] is the button name that Next just read, because Next moved i onto it.
                case "hold": held.Add(Next()); SetKey(words[i], true); break;
                case "release": held.Remove(Next()); SetKey(words[i], false); break;
                case "aim": aimPoint = new Vector3(Number(), Number(), Number()); break;
                case "move": move = new Vector3(Number(), 0f, Number()); break;
                // The count is truncated: "tick 2.7" steps twice.
                case "tick": EngineLoop.Step((int)Number()); break;
                // The damage has no attacker and a proc coefficient of 0, so only the hit itself
                // reaches the body.
                case "hurt": Body.healthComponent.TakeDamage(new DamageInfo { damage = Number(), position = Body.corePosition, procCoefficient = 0f }); break;
                // One step lets the stage change settle before the next command.
                case "stage": Run.instance.AdvanceStage(); EngineLoop.Step(); break;
                case "win": Run.instance.Win(); EngineLoop.Step(); break;
                case "status": Status(); break;
                case "box": // a world box on the stage: center x y z, size x y z
                    var box = new GameObject("WorldBox") { layer = LayerIndex.world.intVal };
                    box.transform.SetParent(Stage.instance.transform, false);
                    box.transform.position = new Vector3(Number(), Number(), Number());
                    box.AddComponent<BoxCollider>().size = new Vector3(Number(), Number(), Number()); break;
                case "language": Language.currentLanguageName = Next(); break;
                case "skills": foreach (var skill in Body.GetComponents<GenericSkill>().Where(g => g.skillDef))
                        Print("skill " + Language.GetString(skill.skillNameToken) + " icon " + (skill.icon ? skill.icon.name : "none") + ": " + Language.GetString(skill.skillDescriptionToken)); break;
                default: throw new ArgumentException("Unknown command " + word);
            }
        }
    }

    /// <summary>Shows the Blastoise display in the local user's slot of the character select.</summary>
    void Select()
    {
        characterSelect = new GameObject("CharacterSelect");
        var user = new GameObject("NetworkUser", typeof(UnityEngine.Networking.NetworkIdentity)).AddComponent<NetworkUser>();
        user.localUser = User; user.transform.SetParent(characterSelect.transform);
        var slot = new GameObject("SurvivorMannequinSlot").AddComponent<RoR2.SurvivorMannequins.SurvivorMannequinSlotController>();
        slot.transform.SetParent(characterSelect.transform); slot.networkUser = user; slot.currentLoadout = loadout;
        slot.currentSurvivorDef = SurvivorCatalog.FindSurvivorDef("BlastoiseSurvivor");
        // Setting currentSurvivorDef gives the slot a mannequin instance, which is read here for
        // its animator and textures.
        var animator = slot.mannequinInstanceTransform.GetComponentInChildren<Animator>();
        Print("selected " + slot.mannequinInstanceTransform.name + " animator " + animator.runtimeAnimatorController.name + " textures " + Textures(slot.mannequinInstanceTransform));
    }

    void Press(string button)
    {
        // The button stays down for exactly one engine step, so PushInput sees it pressed in one
        // fixed update and released after.
        held.Add(button); SetKey(button, true);
        EngineLoop.Step();
        held.Remove(button); SetKey(button, false);
    }

    static void SetKey(string button, bool down)
    {
        // Slot names and "jump" exist only in the held set. Any other name is parsed as a KeyCode
        // without regard to case: "e" gives KeyCode.E, and a name that is not a KeyCode makes
        // Enum.Parse throw.
        if (Array.IndexOf(Slots, button) < 0 && button != "jump") Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), button, true), down);
    }

    void PushInput()
    {
        var body = Body;
        // With no body, for example after Reset and before StartRun, no input is pushed.
        if (!body || !body.inputBank) return;
        User.cameraRigController.target = body.gameObject; // the camera follows the player's current body
        var bank = body.inputBank;
        bank.skill1.PushState(held.Contains("primary")); bank.skill2.PushState(held.Contains("secondary"));
        bank.skill3.PushState(held.Contains("utility")); bank.skill4.PushState(held.Contains("special"));
        bank.jump.PushState(held.Contains("jump"));
        bank.moveVector = move;
        // Recomputed every step from the bank's current aim origin, so the aim stays on the point
        // while the body moves. With the origin at (0,1.6,0) and the aim point at (0,1.6,10), the
        // direction is (0,0,1).
        if (aimPoint.HasValue) bank.aimDirection = (aimPoint.Value - bank.aimOrigin).normalized;
    }

    public void Status()
    {
        var body = Body;
        if (!body) { Print("status: no body"); return; }
        // Checks every buff index in BuffCatalog and lists the names of the buffs the body has.
        Print("status " + body.name + " at " + body.footPosition + " health " + body.healthComponent.health.ToString("0.#") + "/" + body.healthComponent.fullHealth.ToString("0.#") +
            " buffs [" + string.Join(",", Enumerable.Range(0, BuffCatalog.buffCount).Select(b => BuffCatalog.GetBuffDef((BuffIndex)b)).Where(b => body.HasBuff(b)).Select(b => b.name)) + "]" +
            " states [" + string.Join(",", body.GetComponents<EntityStateMachine>().Select(m => m.customName + "=" + (m.state == null ? "-" : m.state.GetType().Name))) + "]" +
            " skills [" + string.Join(",", body.GetComponents<GenericSkill>().Where(s => s.skillDef).Select(s => s.skillDef.skillName + " " + s.stock + " " + s.cooldownRemaining.ToString("0.##"))) + "]");
        Print("textures " + Textures(body.modelLocator.modelTransform));
        foreach (var hud in HUD.readOnlyInstanceList) // what the HUD shows: filled images and labels
            Print("hud [" + string.Join(",", hud.mainContainer.GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.type == UnityEngine.UI.Image.Type.Filled).Select(i => i.name + " " + i.fillAmount.ToString("0.##"))) +
                "] labels [" + string.Join(",", hud.mainContainer.GetComponentsInChildren<HGTextMeshProUGUI>().Select(t => t.text).Where(t => !string.IsNullOrEmpty(t))) + "]");
        foreach (var enemy in Enemies)
        {
            // A master that has been destroyed, or that has no body, is reported as "dead".
            var enemyBody = enemy ? enemy.GetBody() : null;
            Print("enemy " + (enemyBody ? enemyBody.footPosition + " health " + enemyBody.healthComponent.health.ToString("0.#") + " states [" +
                string.Join(",", enemyBody.GetComponents<EntityStateMachine>().Select(m => m.customName + "=" + (m.state == null ? "-" : m.state.GetType().Name))) + "]" : "dead"));
        }
    }

    /// <summary>The main texture of each visible renderer of a model, as "renderer=texture".</summary>
    public static string Textures(Transform model) => string.Join(" ", model.GetComponentsInChildren<Renderer>()
        .Where(r => r.enabled && r.gameObject.activeInHierarchy).Select(r => r.name + "=" + r.sharedMaterial.mainTexture.name));

    /// <summary>
    /// Every report goes both to Output and to the console.
    /// </summary>
    void Print(string line) { Output.Add(line); Console.WriteLine(line); }
}
