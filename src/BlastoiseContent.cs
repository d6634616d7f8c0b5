/*
 * Builds the whole custom survivor for the game's content manager and fills one private
 * ContentPack with it. LoadStaticContentAsync loads base-game donor assets through Addressables
 * and makes one shared water particle material from a loaded shader. It then clones and rewrites
 * prefabs for effects, projectiles, the body, its skills and the character-select display, and
 * adds each one to the pack. The order of steps matters: the materials must exist before any
 * effect or material conversion, waterImpact before CreateProjectile, WaveProjectile before
 * PulseProjectile and the Mega projectiles, and BodyPrefab before RegisterSkills and
 * RegisterSurvivor. The static fields hand the finished prefabs and sound defs to other classes,
 * and GenerateContentPackAsync copies the filled pack out. A missing required asset throws
 * InvalidOperationException and stops the load.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BlastoiseSurvivor
{
    /// <summary>
    /// All building happens in LoadStaticContentAsync. GenerateContentPackAsync only copies the
    /// finished pack, and FinalizeAsync only reports progress. Instance fields hold working assets
    /// used while loading, and static fields expose the results to other classes.
    /// </summary>
    public sealed class BlastoiseContent : IContentPackProvider
    {
        /// <summary>
        /// Collects every def and prefab made during loading. GenerateContentPackAsync copies it
        /// into the output pack with ContentPack.Copy rather than handing this object over.
        /// </summary>
        readonly ContentPack pack = new ContentPack();
        internal static GameObject BodyPrefab;
        /// <summary>
        /// Set step by step inside LoadStaticContentAsync, so each one is null until the coroutine
        /// reaches its step. The two Mega projectiles are set by CreateMegaProjectiles.
        /// </summary>
        internal static GameObject WaveProjectile, WaterMuzzle, SpoutMuzzle, SpoutImpact, PulseMuzzle, PulseProjectile, MegaPulseProjectile, MegaSpinProjectile;
        /// <summary>
        /// An absolute radius in world units, written onto every sphere collider of the spin bolt.
        /// It replaces the doubled Mega pulse radius rather than scaling it.
        /// </summary>
        const float SpinBoltRadius = 2f;
        /// <summary>
        /// Forward speed of the Mega spin bolt. With its 1 s lifetime the bolt travels about 160
        /// units.
        /// </summary>
        internal const float SpinBoltSpeed = 160f;
        /// <summary>
        /// When CreateMegaAssets finds no Mega assets, MegaModelPrefab is set back to null and the
        /// other Mega fields are never assigned, so readers must test for null.
        /// </summary>
        internal static GameObject HydroJet, HydroImpact, RainEmote, ShellSlide, MegaSphere, MegaHydroJet, MegaHydroImpact, MegaModelPrefab;
        /// <summary>
        /// Holds the same donor Commando material object as bodyMaterial, and other classes use it
        /// as their material base.
        /// </summary>
        internal static Material HgStandardTemplate;
        /// <summary>
        /// Each is made by NetworkSound, so each is also registered in the pack's network sound
        /// list.
        /// </summary>
        internal static NetworkSoundEventDef ShellHitSound, SpoutSplashSound, SurfImpactSound;
        /// <summary>
        /// Template for particle materials: the conversions in this class clone it per renderer and
        /// never assign it directly.
        /// </summary>
        Material waterMaterial;
        /// <summary>
        /// sourceBody is the donor body that CreateBody clones. waterImpact is the impact effect
        /// that CreateProjectile first puts on WaveProjectile.
        /// </summary>
        GameObject waterImpact, sourceBody;
        /// <summary>
        /// Donor material cloned for every body renderer, and for the Standard-shader surfaces of
        /// the Mega sphere.
        /// </summary>
        Material bodyMaterial;
        /// <summary>
        /// MenuDisplayScale multiplies the display model's existing scale, so a model at scale 1
        /// shows at 0.6.
        /// </summary>
        const float MenuDisplayScale = 0.6f, MenuDisplayVerticalOffset = 0f;

        /// <summary>
        /// The plugin GUID. It is also forced onto the pack's identifier at the start of loading.
        /// </summary>
        public string identifier => Plugin.Guid;

        /// <summary>
        /// Each `yield return` waits for an Addressables handle to complete, and its Result is read
        /// only after that. Progress is reported only once, at the very end.
        /// </summary>
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // ContentPack.identifier is { get; internal set; }.
            typeof(ContentPack).GetProperty("identifier").SetValue(pack, identifier);
            // Runs before any bundle lookups below, which read Plugin.Assets and
            // Plugin.AnimationBundle.
            Plugin.LoadAssets();
            // Donor body: CreateBody clones it, keeps its components and replaces only the model.
            var bodyOp = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            yield return bodyOp;
            sourceBody = bodyOp.Result;
            // Donor projectile passed straight to CreateProjectile. Only the handle is kept,
            // because nothing else needs the prefab.
            var projectileOp = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageFireboltBasic.prefab");
            yield return projectileOp;
            var materialOp = Addressables.LoadAssetAsync<Material>("RoR2/Base/Commando/matCommandoDualies.mat");
            yield return materialOp;
            bodyMaterial = materialOp.Result;
            // One material object serves as both bodyMaterial and the shared HgStandardTemplate.
            HgStandardTemplate = bodyMaterial;
            // All three donors are checked together after loading. Unity's bool conversion treats
            // a null or destroyed object as false, so a failed load throws here and not later on
            // first use.
            if (!sourceBody || !projectileOp.Result || !bodyMaterial) throw new InvalidOperationException("Required base-game assets failed to load.");
            // Loaded by addressable key. The shader must both load and report isSupported on the
            // running platform, or loading stops.
            var waterShader = Addressables.LoadAssetAsync<Shader>("bbffe49749c91724d819563daf91445d");
            yield return waterShader;
            if (!waterShader.Result || !waterShader.Result.isSupported) throw new InvalidOperationException("Water particle shader unavailable.");
            waterMaterial = new Material(waterShader.Result);
            // Each shader keyword is set together with its matching float property, so the chosen
            // variant and the stored value agree.
            waterMaterial.EnableKeyword("DISABLEREMAP");
            waterMaterial.SetFloat("_DisableRemapOn", 1f);
            waterMaterial.EnableKeyword("VERTEXCOLOR");
            waterMaterial.EnableKeyword("VERTEXALPHA");
            waterMaterial.SetFloat("_VertexColorOn", 1f);
            waterMaterial.SetFloat("_VertexAlphaOn", 1f);
            waterMaterial.SetFloat("_AlphaBoost", 1f);
            waterMaterial.SetFloat("_Boost", 1f); // Normal intensity, not overexposure.
            waterMaterial.SetFloat("_InvFade", 0f);
            waterMaterial.SetOverrideTag("RenderType", "Transparent");
            // 3000 is Unity's Transparent queue, which matches the RenderType override tag just
            // above.
            waterMaterial.renderQueue = 3000;
            // SrcAlpha and One blend water particles additively. Cull 0 draws both faces and
            // ZWrite 0 keeps them out of the depth buffer. HasProperty skips any of these the
            // shader lacks.
            foreach (var property in new[] { ("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha), ("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One), ("_ZWrite", 0f), ("_Cull", 0f) })
                if (waterMaterial.HasProperty(property.Item1)) waterMaterial.SetFloat(property.Item1, property.Item2);
            // These four builders receive the finished water material, so they must run after its
            // setup. Three of them also get the shader itself.
            IceBeamAssets.Create(waterShader.Result, waterMaterial);
            IcePulseAssets.Create(waterMaterial);
            SurfAssets.Create(waterShader.Result, waterMaterial);
            RainDanceAssets.Create(waterShader.Result, waterMaterial);
            // The Rain Dance buff and the Surf and Ice Pulse effects come from their own builder
            // classes, but they are added to the pack here because this class owns it.
            pack.buffDefs.Add(new[] { RainDanceAssets.Buff });
            pack.effectDefs.Add(new[] { new EffectDef(SurfAssets.Break), new EffectDef(SurfAssets.BreakWall) });
            pack.effectDefs.Add(new[] { new EffectDef(IcePulseAssets.Impact) });

            // No bundle is passed, so CreateWaterEffect looks these two assets up in
            // Plugin.Assets, and a missing one throws.
            WaterMuzzle = CreateWaterEffect("WaterCannon", "BlastoiseWaterMuzzle");
            waterImpact = CreateWaterEffect("WaterCannonHit", "BlastoiseWaterImpact");
            // The two components are added only when the bundle prefab lacks them, so the impact
            // ends up with exactly one of each.
            if (!waterImpact.GetComponent<EffectComponent>()) waterImpact.AddComponent<EffectComponent>();
            if (!waterImpact.GetComponent<VFXAttributes>()) waterImpact.AddComponent<VFXAttributes>();
            // Each spawned impact instance removes itself after 2 s.
            waterImpact.AddComponent<DestroyOnTimer>().duration = 2f;
            waterImpact.AddComponent<WaterImpactVisual>();
            waterImpact.transform.localScale = Vector3.one * 1.5f; // +50%
            // Registered before CreateProjectile puts it on WaveProjectile, so the projectile's
            // first impact and explosion effects refer to a registered EffectDef.
            pack.effectDefs.Add(new[] { new EffectDef(waterImpact) });
            // The muzzle keeps its authored size (applyScale false). The impact is built through
            // SurfAssets.Visual and takes its scale from the effect data.
            SpoutMuzzle = RegisterSpoutEffect("BlastoiseWaterSpoutMuzzle", false);
            SpoutImpact = RegisterSpoutEffect("BlastoiseWaterSpoutImpact", true);
            // Needs both waterImpact and waterMaterial, which are ready by this point.
            CreateProjectile(projectileOp.Result);
            // preserveTint true keeps each particle's authored _TintColor instead of forcing
            // white.
            PulseMuzzle = CreateWaterEffect("BlastoiseWaterPulseMuzzle", "BlastoisePrimaryMuzzle", Plugin.AnimationBundle, true);
            // The same bundle asset is registered twice under different names: this one becomes
            // the Water Pulse impact, and the copy below becomes the Hydro Barrage impact. Each
            // has its own sound and a 1.2 s life instead of the default 3 s.
            var shotImpactEffect = RegisterSpoutEffect("BlastoiseWaterPulseImpact", false);
            // RegisterSpoutEffect already added a 3 s DestroyOnTimer. This shortens that same
            // component rather than adding a second one.
            shotImpactEffect.GetComponent<DestroyOnTimer>().duration = 1.2f;
            HydroJet = CreateWaterEffect("BlastoiseHydroJet", "BlastoiseHydroJetVisual", Plugin.AnimationBundle, true);
            HydroImpact = CreateWaterEffect("BlastoiseHydroJetImpact", "BlastoiseHydroImpactVisual", Plugin.AnimationBundle, true);
            RainEmote = CreateWaterEffect("BlastoiseRainEmote", "BlastoiseRainEmoteVisual", Plugin.AnimationBundle, true);
            ShellSlide = CreateWaterEffect("BlastoiseShellSlide", "BlastoiseShellSlideVisual", Plugin.AnimationBundle, true);
            // The slide visual gets VFXAttributes here but no EffectComponent.
            ShellSlide.AddComponent<VFXAttributes>();
            // Runs here so the Mega jet, impact and sphere exist before the body is built. It may
            // return early and leave the Mega fields unset.
            CreateMegaAssets();
            // The sound plays from the EffectComponent each time this impact is spawned.
            shotImpactEffect.GetComponent<EffectComponent>().soundName = "Play_Blastoise_WaterPulse_Impact";
            // Same bundle asset as the Water Pulse impact, but under a different clone name, so it
            // becomes a separate EffectDef with its own sound and timer.
            var pulseImpact = RegisterSpoutEffect("BlastoiseWaterPulseImpact", false, "BlastoiseHydroShotImpactEffect");
            pulseImpact.GetComponent<DestroyOnTimer>().duration = 1.2f;
            pulseImpact.GetComponent<EffectComponent>().soundName = "Play_Blastoise_HydroBarrage_Impact";
            // Replaces the waterImpact that CreateProjectile set, for both the hit and the
            // explosion. PulseProjectile is cloned after this line, so it inherits these before
            // its own effects replace them.
            WaveProjectile.GetComponent<ProjectileImpactExplosion>().impactEffect = pulseImpact;
            WaveProjectile.GetComponent<ProjectileImpactExplosion>().explosionEffect = pulseImpact;
            // Each call makes and registers one NetworkSoundEventDef, whose name is "nse" followed
            // by the event.
            ShellHitSound = NetworkSound("Play_Blastoise_ShellDash_Hit");
            SpoutSplashSound = NetworkSound("Play_Blastoise_WaterSpout_Splash");
            SurfImpactSound = NetworkSound("Play_Blastoise_Surf_Impact");
            // Cloned after WaveProjectile is complete, so settings such as the 2.5 s lifetime,
            // proc 1 and collision mode carry over. The ghost, speed and impacts are then
            // replaced.
            PulseProjectile = PrefabAPI.InstantiateClone(WaveProjectile, "BlastoisePrimaryWaterPulse");
            var pulseGhost = CreateWaterEffect("BlastoiseWaterPulseGhost", "BlastoisePrimaryGhost", Plugin.AnimationBundle, true);
            // The ghost controller lets the ghost follow its projectile. Without it the visual
            // would stay where it spawned.
            pulseGhost.AddComponent<ProjectileGhostController>();
            PulseProjectile.GetComponent<ProjectileController>().ghostPrefab = pulseGhost;
            // 110 units per second, against the wave's 65. Over the inherited 2.5 s lifetime that
            // is a range of about 275 units.
            PulseProjectile.GetComponent<ProjectileSimple>().desiredForwardSpeed = 110f;
            PulseProjectile.GetComponent<ProjectileImpactExplosion>().impactEffect = shotImpactEffect;
            PulseProjectile.GetComponent<ProjectileImpactExplosion>().explosionEffect = shotImpactEffect;
            // Must come after PulseProjectile, because the Mega pulse is cloned from it.
            CreateMegaProjectiles();
            // CreateBody sets BodyPrefab, which RegisterSkills and RegisterSurvivor both read.
            CreateBody(); BlastoiseSkillText.RegisterDescriptions();
            RegisterSkills();
            // The Gigantamax pieces are registered below only when they exist, so any of them may
            // be null.
            GigantamaxAssets.Create(Plugin.LoadedAnimationPath, waterMaterial);
            GigantamaxBody.RegisterSelection(pack);
            GigantamaxBody.Create(pack);
            // The Cannonade projectile and its three effects are registered together, and only if
            // the projectile was built.
            if (GigantamaxAssets.CannonadeProjectile)
            {
                pack.networkedObjectPrefabs.Add(new[] { GigantamaxAssets.CannonadeProjectile });
                pack.effectDefs.Add(new[] { new EffectDef(GigantamaxAssets.CannonadeBlast), new EffectDef(GigantamaxAssets.FlashEffect), new EffectDef(GigantamaxAssets.ImpactEffect) });
            }
            if (GigantamaxAssets.Slam) pack.effectDefs.Add(new[] { new EffectDef(GigantamaxAssets.Slam) });
            // The three mortar effects are registered all together or not at all.
            if (GigantamaxAssets.MortarFlight && GigantamaxAssets.MortarShot && GigantamaxAssets.MortarImpact)
            {
                pack.effectDefs.Add(new[] { new EffectDef(GigantamaxAssets.MortarFlight), new EffectDef(GigantamaxAssets.MortarShot), new EffectDef(GigantamaxAssets.MortarImpact) });
            }
            // Runs after the body and skills exist, because the display is cloned from the
            // finished model and the SurvivorDef points at BodyPrefab.
            RegisterSurvivor();
            // Lists all 22 state types that the skills, state machines and death behaviour name,
            // so the game's state catalog knows them.
            pack.entityStateTypes.Add(new[] { typeof(WaterPulse), typeof(AimWaterSpout), typeof(WaterSpout), typeof(ShellDash), typeof(HydroBarrage), typeof(IceBeam), typeof(IcePulse), typeof(IcePulseFrozenState), typeof(Surf), typeof(SurfExit), typeof(SurfWeaponLock), typeof(RainDanceCast), typeof(BlastoiseSpawn), typeof(BlastoiseDeath), typeof(BlastoiseEmote), typeof(BlastoiseMegaEvolve), typeof(GigantamaxMain), typeof(GigantamaxTransitionState), typeof(GigantamaxSlam), typeof(GigantamaxMortar), typeof(GigantamaxMortarFire), typeof(GigantamaxCannonade) });
            pack.bodyPrefabs.Add(new[] { BodyPrefab });
            // Projectile prefabs must be in the pack to be spawned over the network.
            // IcePulseAssets.Projectile is registered here as well.
            pack.projectilePrefabs.Add(new[] { WaveProjectile, PulseProjectile, IcePulseAssets.Projectile });
            // Both Mega projectiles are registered together, since the spin bolt is cloned from
            // the Mega pulse.
            if (MegaPulseProjectile)
            {
                pack.projectilePrefabs.Add(new[] { MegaPulseProjectile, MegaSpinProjectile });
            }
            args.ReportProgress(1f);
            Plugin.Log.LogInfo("BLASTOISE_CONTENT_READY: body, survivor, four skills and network water projectile registered.");
        }
        /// <summary>
        /// Copies the pack built during the static load into the manager's output and finishes in
        /// one step.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }

        /// <summary>
        /// Builds the survivor from the cloned Commando body. It swaps the model, rewires the
        /// animator, converts the materials and builds hurtboxes, sets the stats, adds the
        /// RainDance state machine and registers the skin unlock. The donor's footstep settings are
        /// read first, because they live on the model that is destroyed.
        /// </summary>
        void CreateBody()
        {
            BodyPrefab = PrefabAPI.InstantiateClone(sourceBody, "BlastoiseSurvivorBody");
            var body = BodyPrefab.GetComponent<CharacterBody>();
            var locator = BodyPrefab.GetComponent<ModelLocator>();
            // Read now because the donor model is destroyed a few lines down. Without a handler
            // the code falls back to a generic footstep sound with no sprint override and no dust.
            var sourceFootstep = locator.modelTransform.GetComponent<FootstepHandler>();
            var footstepString = sourceFootstep ? sourceFootstep.baseFootstepString : "Play_player_footstep";
            var sprintFootstep = sourceFootstep ? sourceFootstep.sprintFootstepOverrideString : null;
            var footstepDust = sourceFootstep && sourceFootstep.enableFootstepDust;
            var footstepDustPrefab = sourceFootstep ? sourceFootstep.footstepDustPrefab : null;
            // Removed immediately, so the new model becomes the only child that later lookups and
            // component searches see.
            UnityEngine.Object.DestroyImmediate(locator.modelTransform.gameObject);
            // Parented under the donor's model base, so the ModelLocator hierarchy stays the same
            // and only the model is new.
            var model = UnityEngine.Object.Instantiate(Plugin.Assets.LoadAsset<GameObject>("BlastoiseMdl"), locator.modelBaseTransform);
            model.name = "mdlBlastoise"; model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            locator.modelTransform = model.transform;
            locator.dontDetatchFromParent = true;
            // Shifts the whole model base 0.94 units down relative to the body root.
            locator.modelBaseTransform.localPosition = new Vector3(0, -0.94f, 0);
            var animator = model.GetComponent<Animator>();
            animator.runtimeAnimatorController = Plugin.AnimationController;
            // The AimAnimator reads aim from the body's InputBankTest and turns with its
            // CharacterDirection.
            var aim = model.AddComponent<AimAnimator>(); aim.inputBank = BodyPrefab.GetComponent<InputBankTest>(); aim.directionComponent = BodyPrefab.GetComponent<CharacterDirection>();
            // Aim pitch is limited to −60..60 degrees and yaw to −90..90. Yaw is not full, so
            // turning beyond that range relies on the body's rotation.
            aim.pitchRangeMin = -60; aim.pitchRangeMax = 60; aim.yawRangeMin = -90; aim.yawRangeMax = 90; aim.pitchGiveupRange = 30; aim.yawGiveupRange = 10; aim.giveupDuration = 3;
            aim.raisedApproachSpeed = 720; aim.loweredApproachSpeed = 360; aim.smoothTime = .1f; aim.fullYaw = false; aim.aimType = AimAnimator.AimType.Direct; aim.enableAimWeight = true;
            // Animation never moves the body, so only the character motor controls position.
            animator.applyRootMotion = false;
            var characterDirection = BodyPrefab.GetComponent<CharacterDirection>();
            // CharacterDirection now drives the new animator and rotates the model base.
            characterDirection.modelAnimator = animator;
            characterDirection.targetTransform = locator.modelBaseTransform;
            var childLocator = model.GetComponent<ChildLocator>();
            // Throws if the model has no ChildLocator or the two cannons cannot be found, which
            // stops the whole load.
            RepairMuzzles(model.transform, childLocator);
            // Maps the locator names FootL and FootR to the rig's foot bones. Each bone name must
            // occur exactly once in the model.
            AddChildren(model.transform, childLocator, ("FootL", "left_foot"), ("FootR", "right_foot"));
            // The new handler takes the donor values captured before the old model was destroyed.
            var footstepHandler = model.AddComponent<FootstepHandler>();
            footstepHandler.baseFootstepString = footstepString;
            footstepHandler.sprintFootstepOverrideString = sprintFootstep;
            footstepHandler.enableFootstepDust = footstepDust;
            footstepHandler.footstepDustPrefab = footstepDustPrefab;
            // The crown child is hidden only if the locator has one.
            if (childLocator && childLocator.FindChild("crown")) childLocator.FindChild("crown").gameObject.SetActive(false);
            // Includes inactive renderers, so hidden parts also get converted materials and
            // renderer infos.
            var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var renderer in renderers)
            {
                renderer.updateWhenOffscreen = true;
                // Each original material becomes a clone of the Commando material that keeps only
                // the original main texture. Colour is white, and emission, emission texture and
                // normal map are cleared so none of the donor's own maps show through.
                renderer.sharedMaterials = renderer.sharedMaterials.Select(original =>
                {
                    var material = new Material(bodyMaterial) { name = "Blastoise_" + original.name };
                    material.SetTexture("_MainTex", original.mainTexture);
                    material.SetColor("_Color", Color.white);
                    material.SetColor("_EmColor", Color.black);
                    material.SetFloat("_EmPower", 0f);
                    material.SetTexture("_EmTex", null);
                    material.SetTexture("_NormalTex", null);
                    return material;
                }).ToArray();
            }
            // sharedMaterial is read after the conversion, so each renderer's default is its
            // converted first material. Every renderer casts shadows.
            var characterModel = model.AddComponent<CharacterModel>(); characterModel.body = body; characterModel.baseRendererInfos = renderers.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On }).ToArray(); characterModel.temporaryOverlays = new List<TemporaryOverlayInstance>(); characterModel.autoPopulateLightInfos = true;
            var health = BodyPrefab.GetComponent<HealthComponent>();
            var hurtboxGroup = model.AddComponent<HurtBoxGroup>();
            var colliders = model.GetComponentsInChildren<Collider>();
            // If the model has no colliders, one capsule is made: height 2.6 and radius 0.85,
            // centred 1.3 up, so it spans from 0 to 2.6 above the model base.
            if (colliders.Length == 0)
            {
                var hurtbox = new GameObject("BlastoiseHurtbox");
                hurtbox.transform.SetParent(locator.modelBaseTransform, false);
                hurtbox.transform.localPosition = new Vector3(0f, 1.3f, 0f);
                var capsule = hurtbox.AddComponent<CapsuleCollider>();
                capsule.height = 2.6f; capsule.radius = .85f; colliders = new Collider[] { capsule };
            }
            var hurtBoxes = new List<HurtBox>();
            foreach (var collider in colliders)
            {
                // Each collider is moved to the entityPrecise layer, and a HurtBox on the same
                // GameObject links it to the body's health.
                collider.gameObject.layer = LayerIndex.entityPrecise.intVal;
                var hurtBox = collider.gameObject.AddComponent<HurtBox>();
                hurtBox.healthComponent = health; hurtBox.hurtBoxGroup = hurtboxGroup;
                // Indices run 0, 1, 2… in collider order. Every hurtbox is a bullseye.
                hurtBox.isBullseye = true; hurtBox.indexInGroup = (short)hurtBoxes.Count; hurtBoxes.Add(hurtBox);
            }
            // The first hurtbox becomes the main one. bullseyeCount equals the total because every
            // hurtbox is flagged.
            hurtboxGroup.hurtBoxes = hurtBoxes.ToArray(); hurtboxGroup.mainHurtBox = hurtBoxes[0]; hurtboxGroup.bullseyeCount = hurtBoxes.Count;
            body.baseNameToken = "BLASTOISE_NAME"; body.subtitleNameToken = "BLASTOISE_SUBTITLE";
            // Per-level gains are added for each level past the first: at level 5, health is 180 +
            // 54 × 4 = 396 and damage is 12 + 2.4 × 4 = 21.6. Armour stays at 15.
            body.baseMaxHealth = 180; body.levelMaxHealth = 54; body.baseRegen = 1.5f; body.levelRegen = 0.3f;
            body.baseDamage = 12; body.levelDamage = 2.4f; body.baseArmor = 15; body.levelArmor = 0;
            body.baseMoveSpeed = 7;
            body.baseJumpCount = 1;
            // Clears any flags copied from the donor and removes the donor's preferred pod.
            body.bodyFlags = CharacterBody.BodyFlags.None; body.preferredPodPrefab = null;
            body.portraitIcon = Plugin.AnimationBundle.LoadAsset<Texture2D>("texBlastoiseIcon");
            // The bundle must supply its own portrait; Commando's icon is no longer used automatically.
            if (!body.portraitIcon) throw new InvalidOperationException("Animation bundle is missing required portrait Texture2D texBlastoiseIcon; donor icon fallback is disabled.");
            // The same blue as the SurvivorDef primaryColor.
            body.bodyColor = new Color(.1f, .65f, 1f);
            // Mass 180 is set on both the CharacterMotor and the Rigidbody, so the two agree.
            var motor = BodyPrefab.GetComponent<CharacterMotor>(); motor.mass = 180; BodyPrefab.GetComponent<Rigidbody>().mass = 180;
            BodyPrefab.GetComponent<KinematicCharacterController.KinematicCharacterMotor>().playerCharacter = true;
            // Only the machine named "Body" is changed. It starts in BlastoiseSpawn and returns to
            // GenericCharacterMain.
            foreach (var machine in BodyPrefab.GetComponents<EntityStateMachine>())
            {
                if (machine.customName != "Body") continue;
                machine.initialStateType = new SerializableEntityStateType(typeof(BlastoiseSpawn));
                machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            }
            // The death behaviour enters BlastoiseDeath when the body dies.
            BodyPrefab.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(BlastoiseDeath));
            var sfx = BodyPrefab.GetComponent<SfxLocator>();
            // Deliberately omit footstepSoundString: the donor's Commando footstep event must not replace Blastoise's splashes in any phase.
            if (sfx) { sfx.deathSound = "Play_Blastoise_Death"; sfx.landingSound = "Play_char_land"; }

            // A separate state machine lets Rain Dance run alongside the Weapon/Body skill states.
            var rainMachine = BodyPrefab.AddComponent<EntityStateMachine>();
            // Idle as both the initial and main state means the machine rests in Idle between
            // casts.
            rainMachine.customName = "RainDance"; rainMachine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle)); rainMachine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            var networkStates = BodyPrefab.GetComponent<NetworkStateMachine>();
            // The private stateMachines array is read by reflection. The new machine must be
            // appended so it is networked like the donor's machines.
            var stateMachinesField = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.NonPublic | BindingFlags.Instance);
            if (!networkStates || stateMachinesField == null) throw new InvalidOperationException("Rain Dance requires the installed NetworkStateMachine.stateMachines API.");
            var existingMachines = stateMachinesField.GetValue(networkStates) as EntityStateMachine[];
            // Stops with an error instead of appending when the array is missing or holds any null
            // machine.
            if (existingMachines == null || existingMachines.Any(machine => !machine)) throw new InvalidOperationException("Rain Dance cannot append to invalid native state machines.");
            // Concat builds a new array in the original order with RainDance last, and that array
            // is written back.
            stateMachinesField.SetValue(networkStates, existingMachines.Concat(new[] { rainMachine }).ToArray());
            BodyPrefab.AddComponent<RainDanceController>();
            BodyPrefab.AddComponent<BlastoiseEmoteInput>();
            BodyPrefab.AddComponent<BlastoiseForm>();
            BodyPrefab.AddComponent<BlastoisePresentation>();
            BodyPrefab.AddComponent<BlastoiseAnimationEvents>();
            // BlastoiseAnimationEvents is added to both the body root and the model.
            model.AddComponent<BlastoiseAnimationEvents>();
            // Register returns the skin's unlockable, which has to be put into the pack.
            var skinUnlock = BlastoiseSkins.Register(model);
            pack.unlockableDefs.Add(new[] { skinUnlock });
            Plugin.Log.LogInfo("BLASTOISE_SKINS_READY Default=0 Shiny=1 unlockable=" + skinUnlock.cachedName);
            Plugin.Log.LogInfo($"Model: {renderers.Length} skinned renderers, {hurtBoxes.Count} hurtboxes, scale {model.transform.localScale}.");
        }

        /// <summary>
        /// Replaces the skill family behind each of the donor's four GenericSkill slots, then adds
        /// extra variants. The variant adders check family sizes, so each must follow the MakeSkill
        /// call for its slot, and Surf must come before Rain Dance.
        /// </summary>
        void RegisterSkills()
        {
            var locator = BodyPrefab.GetComponent<SkillLocator>();
            // Water Pulse has no cooldown and mustKeyPress false, so holding the key keeps firing.
            locator.primary = MakeSkill(locator.primary, "WATER_PULSE", "texWaterPulseIcon", "Hidropulso", "Water Pulse", typeof(WaterPulse), "Weapon", 0, false, BlastoiseSkillText.MegaWaterPulse);
            locator.secondary = MakeSkill(locator.secondary, "HYDRO_BARRAGE", "texHydroBarrageIcon", "Hidrobomba", "Hydro Pump", typeof(HydroBarrage), "Weapon", 6, true, BlastoiseSkillText.MegaHydroBarrage);
            // Needs the secondary family to have exactly one variant, so it must follow the
            // MakeSkill call just above.
            AddIceBeamVariant(locator.secondary);
            locator.utility = MakeSkill(locator.utility, "SHELL_DASH", "texShellDashIcon", "Giro Rápido", "Rapid Spin", typeof(ShellDash), "Body", 6, true);
            locator.special = MakeSkill(locator.special, "WATER_SPOUT", "texWaterSpoutIcon", "Columna de Agua", "Water Spout", typeof(AimWaterSpout), "Weapon", 12, true);
            // Surf becomes special variant 1. Rain Dance then checks for exactly two variants and
            // becomes variant 2.
            AddSurfVariant(locator.special);
            AddRainDanceVariant(locator.special);
            // The donor's passive skill slot is switched off.
            locator.passiveSkill.enabled = false;
        }

        /// <summary>
        /// Makes one SkillDef and a new one-variant SkillFamily, writes that family into the slot's
        /// private _skillFamily field by reflection, and returns the same slot. The subtype follows
        /// the id: HYDRO_BARRAGE always gets HydroBarrageSkillDef, any other id with a Mega
        /// description gets BlastoiseFormDescriptionSkillDef, SHELL_DASH without one gets
        /// ShellDashSkillDef, and anything else a plain SkillDef.
        /// </summary>
        GenericSkill MakeSkill(GenericSkill slot, string id, string icon, string title, string titleEn, Type state, string machine, float cooldown, bool press, string megaDescription = null)
        {
            SkillDef skill;
            if (id == "HYDRO_BARRAGE")
            {
                var hydroSkill = ScriptableObject.CreateInstance<HydroBarrageSkillDef>();
                hydroSkill.MegaDescriptionToken = megaDescription;
                skill = hydroSkill;
            }
            else if (megaDescription != null)
            {
                var formSkill = ScriptableObject.CreateInstance<BlastoiseFormDescriptionSkillDef>();
                formSkill.MegaDescriptionToken = megaDescription;
                skill = formSkill;
            }
            else skill = id == "SHELL_DASH" ? ScriptableObject.CreateInstance<ShellDashSkillDef>() : ScriptableObject.CreateInstance<SkillDef>();
            // For example, id WATER_PULSE gives BLASTOISE_WATER_PULSE, with name token
            // BLASTOISE_WATER_PULSE_NAME and description token BLASTOISE_WATER_PULSE_DESCRIPTION.
            string skillToken = "BLASTOISE_" + id;
            skill.name = skillToken;
            skill.skillName = skillToken;
            skill.skillNameToken = skillToken + "_NAME";
            skill.skillDescriptionToken = skillToken + "_DESCRIPTION";
            BlastoiseSkillText.Add(skill.skillNameToken, title, titleEn);
            // The icon key drops "tex" and "Icon", so texWaterPulseIcon becomes WaterPulse. The
            // bundle sprite is passed in as well.
            skill.icon = BlastoiseSkillIcons.Get(icon.Replace("tex", "").Replace("Icon", ""), Plugin.AnimationBundle.LoadAsset<Sprite>(icon));
            if (!skill.icon) throw new InvalidOperationException("Animation bundle is missing required skill Sprite " + icon + "; donor icon fallback is disabled.");
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = machine;
            // One charge: each use takes the only stock, and each recharge restores it.
            skill.baseMaxStock = skill.rechargeStock = skill.requiredStock = skill.stockToConsume = 1;
            skill.baseRechargeInterval = cooldown;
            // The cooldown starts when the skill state ends, not when it is used.
            skill.beginSkillCooldownOnSkillEnd = true; skill.fullRestockOnAssign = true;
            // Water Pulse can be interrupted by anything, Hydro Barrage at Skill priority, and the
            // others only by PrioritySkill or higher.
            skill.mustKeyPress = press; skill.interruptPriority = id == "WATER_PULSE" ? InterruptPriority.Any : id == "HYDRO_BARRAGE" ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;
            skill.isCombatSkill = true; skill.cancelSprintingOnActivation = true;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = skillToken + "_FAMILY";
            // The family has only this skill. The extra variants are added later by the
            // Add…Variant methods.
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false) } };
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slot, family);
            // Both the skill and its family are registered, unlike the variant adders, which
            // register only their skill.
            pack.skillDefs.Add(new[] { skill });
            pack.skillFamilies.Add(new[] { family });
            return slot;
        }
        /// <summary>
        /// Adds Surf as special variant 1, on the Body machine, with an 11 s cooldown and without
        /// cancelling sprint. The length check requires it to run exactly once, right after Water
        /// Spout.
        /// </summary>
        void AddSurfVariant(GenericSkill slot) {
            var skill = ScriptableObject.CreateInstance<SurfSkillDef>();
            skill.name = "BLASTOISE_SURF"; skill.skillName = "BLASTOISE_SURF"; skill.skillNameToken = "BLASTOISE_SURF_NAME"; skill.skillDescriptionToken = "BLASTOISE_SURF_DESCRIPTION";
            // The two-argument call sets the general text and the "en" call sets the English text.
            LanguageAPI.Add(skill.skillNameToken, "Surf"); LanguageAPI.Add(skill.skillNameToken, "Surf", "en");
            // Uses the Water Spout sprite from the bundle as its base under the icon key Surf.
            skill.icon = BlastoiseSkillIcons.Get("Surf", Plugin.AnimationBundle.LoadAsset<Sprite>("texWaterSpoutIcon"));
            if (!skill.icon) throw new InvalidOperationException("Surf requires provisional texWaterSpoutIcon.");
            skill.activationState = new SerializableEntityStateType(typeof(Surf));
            skill.activationStateMachineName = "Body";
            skill.baseMaxStock = skill.rechargeStock = skill.requiredStock = skill.stockToConsume = 1;
            skill.baseRechargeInterval = 11;
            skill.beginSkillCooldownOnSkillEnd = true; skill.fullRestockOnAssign = true;
            skill.mustKeyPress = true; skill.interruptPriority = InterruptPriority.Skill;
            skill.isCombatSkill = true; skill.cancelSprintingOnActivation = false;
            var family = slot.skillFamily; // locator's existing per-character family already owns variant 0
            if (family.variants.Length != 1) throw new InvalidOperationException("Surf expects Water Spout at special variant 0.");
            // Replaces the variants array, keeping Water Spout first, so the default loadout does
            // not change.
            family.variants = new[] { family.variants[0], new SkillFamily.Variant { skillDef = skill, unlockableDef = null, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false) } };
            // Only the SkillDef is registered. The family is the one MakeSkill already added to
            // the pack.
            pack.skillDefs.Add(new SkillDef[] { skill });
        }
        /// <summary>
        /// Adds Rain Dance as special variant 2, on its own RainDance machine, so it can run while
        /// the Body and Weapon machines are busy.
        /// </summary>
        void AddRainDanceVariant(GenericSkill slot) {
            var skill = ScriptableObject.CreateInstance<RainDanceSkillDef>();
            skill.name = "BLASTOISE_RAIN_DANCE"; skill.skillName = "BLASTOISE_RAIN_DANCE"; skill.skillNameToken = "BLASTOISE_RAIN_DANCE_NAME"; skill.skillDescriptionToken = "BLASTOISE_RAIN_DANCE_DESCRIPTION";
            LanguageAPI.Add(skill.skillNameToken, "Rain Dance"); LanguageAPI.Add(skill.skillNameToken, "Rain Dance", "en");
            skill.icon = BlastoiseSkillIcons.Get("RainDance", Plugin.AnimationBundle.LoadAsset<Sprite>("texWaterSpoutIcon"));
            if (!skill.icon) throw new InvalidOperationException("Rain Dance requires provisional texWaterSpoutIcon.");
            skill.activationState = new SerializableEntityStateType(typeof(RainDanceCast));
            skill.activationStateMachineName = "RainDance";
            skill.baseMaxStock = skill.rechargeStock = skill.requiredStock = skill.stockToConsume = 1;
            skill.baseRechargeInterval = 20;
            // With this false, the 20 s cooldown starts when the skill is used, even while the
            // RainDance state is still running.
            skill.beginSkillCooldownOnSkillEnd = false; skill.fullRestockOnAssign = true;
            skill.mustKeyPress = true; skill.interruptPriority = InterruptPriority.Skill;
            skill.isCombatSkill = true; skill.cancelSprintingOnActivation = false;
            var family = slot.skillFamily;
            // Needs Water Spout and Surf already in place, so it must follow AddSurfVariant.
            if (family.variants.Length != 2) throw new InvalidOperationException("Rain Dance expects Water Spout and Surf at special variants 0 and 1.");
            family.variants = new[] { family.variants[0], family.variants[1], new SkillFamily.Variant { skillDef = skill, unlockableDef = null, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false) } };
            pack.skillDefs.Add(new SkillDef[] { skill });
        }
        /// <summary>
        /// Adds Ice Beam as secondary variant 1, on the Weapon machine, with a 10 s cooldown. It
        /// must run right after Hydro Barrage's family is made.
        /// </summary>
        void AddIceBeamVariant(GenericSkill slot)
        {
            var skill = ScriptableObject.CreateInstance<IceBeamSkillDef>();
            skill.name = "BLASTOISE_ICE_BEAM"; skill.skillName = "BLASTOISE_ICE_BEAM"; skill.skillNameToken = "BLASTOISE_ICE_BEAM_NAME"; skill.skillDescriptionToken = "BLASTOISE_ICE_BEAM_DESCRIPTION";
            LanguageAPI.Add(skill.skillNameToken, "Ice Beam"); LanguageAPI.Add(skill.skillNameToken, "Ice Beam", "en");
            skill.icon = BlastoiseSkillIcons.Get("IceBeam", Plugin.AnimationBundle.LoadAsset<Sprite>("texHydroBarrageIcon"));
            if (!skill.icon) throw new InvalidOperationException("Ice Beam requires provisional Sprite texHydroBarrageIcon.");
            skill.activationState = new SerializableEntityStateType(typeof(IceBeam));
            skill.activationStateMachineName = "Weapon";
            skill.baseMaxStock = skill.rechargeStock = skill.requiredStock = skill.stockToConsume = 1;
            skill.baseRechargeInterval = 10;
            skill.beginSkillCooldownOnSkillEnd = true; skill.fullRestockOnAssign = true;
            skill.mustKeyPress = true; skill.interruptPriority = InterruptPriority.Skill;
            skill.isCombatSkill = true; skill.cancelSprintingOnActivation = true;
            var family = slot.skillFamily;
            if (family.variants.Length != 1) throw new InvalidOperationException("Ice Beam expects HydroBarrage at secondary variant 0.");
            family.variants = new[] { family.variants[0], new SkillFamily.Variant { skillDef = skill, unlockableDef = null, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false) } };
            pack.skillDefs.Add(new SkillDef[] { skill });
        }
        /// <summary>
        /// Adds the name, subtitle, description and outro tokens, then builds the select-screen
        /// display from a copy of the body's model stripped to a visual only, and registers the
        /// SurvivorDef.
        /// </summary>
        void RegisterSurvivor() {
            // The two-argument calls give the general (Spanish) text. The calls ending in "en"
            // give English its own text, and the name has only the general entry.
            LanguageAPI.Add("BLASTOISE_NAME", "Blastoise");
            LanguageAPI.Add("BLASTOISE_SUBTITLE", "El Pokémon Armazón");
            LanguageAPI.Add("BLASTOISE_DESCRIPTION", "Blastoise es un superviviente resistente que ataca a distancia con sus cañones de agua y se abre paso girando dentro de su caparazón.<color=#CCD3E0>\n\n< ! > Hidropulso alterna los dos cañones: mantén la presión desde lejos.\n\n< ! > Hidrobomba descarga dos chorros seguidos; apunta al grupo más grande.\n\n< ! > Giro Rápido sirve para huir y para golpear: atraviesa a varios enemigos en un solo giro.\n\n< ! > Columna de Agua tarda un momento en caer: úsala contra enemigos lentos o agrupados.</color>");
            LanguageAPI.Add("BLASTOISE_OUTRO", "...y así se fue, siguiendo la corriente.");
            LanguageAPI.Add("BLASTOISE_SUBTITLE", "The Shellfish Pokémon", "en");
            LanguageAPI.Add("BLASTOISE_DESCRIPTION", "Blastoise is a sturdy survivor who fights from range with its water cannons and bowls through enemies spinning inside its shell.<color=#CCD3E0>\n\n< ! > Water Pulse alternates between both cannons: keep up the pressure from afar.\n\n< ! > Hydro Pump unleashes two sustained jets; aim it at the biggest crowd.\n\n< ! > Rapid Spin is both an escape and an attack: plow through several enemies in a single spin.\n\n< ! > Water Spout takes a moment to land: use it on slow or grouped enemies.</color>", "en");
                LanguageAPI.Add("BLASTOISE_OUTRO", "...and so it left, going with the flow.", "en");
            // The clone is made without network registration because it is only a menu display.
            var display = PrefabAPI.InstantiateClone(BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject, "BlastoiseSurvivorDisplayModel", false);
            // Keep the character-select model on its intentional authored pose. Selection/proximity effects cannot change it.
            UnityEngine.Object.DestroyImmediate(display.GetComponent<AimAnimator>());
            // A menu controller swaps in the display's own animations. Without one, the display
            // keeps the body's controller and no menu sound is added.
            var menuController = IceBeamAnimationCompatibility.MenuController;
            if (menuController) display.GetComponent<Animator>().runtimeAnimatorController = menuController;
            else Plugin.Log.LogWarning("Animation bundle is missing animBlastoiseMenu; the display keeps animBlastoise.");
            // The body link is cleared and the skin visual set up for the display, then the
            // footstep handler, hurtboxes, their group and all colliders are removed, so the
            // display has no gameplay parts.
            display.GetComponent<CharacterModel>().body = null; display.GetComponent<BlastoiseSkinVisual>().ConfigureDisplay(); UnityEngine.Object.DestroyImmediate(display.GetComponent<FootstepHandler>()); foreach (var hurtBox in display.GetComponentsInChildren<HurtBox>()) UnityEngine.Object.DestroyImmediate(hurtBox); UnityEngine.Object.DestroyImmediate(display.GetComponent<HurtBoxGroup>()); foreach (var collider in display.GetComponentsInChildren<Collider>()) UnityEngine.Object.DestroyImmediate(collider);
            var def = ScriptableObject.CreateInstance<SurvivorDef>(); def.name = "BlastoiseSurvivor"; def.cachedName = "BlastoiseSurvivor";
            // An empty root is cloned into a prefab and the scene object destroyed, so the prefab
            // becomes the display root and holds the model.
            var root = new GameObject("BlastoiseSurvivorDisplay"); var menuDisplay = PrefabAPI.InstantiateClone(root, "BlastoiseSurvivorDisplay", false); UnityEngine.Object.Destroy(root);
            display.transform.SetParent(menuDisplay.transform, false);
            // Do not move the authored rig: root X/Z at this prefab is already the centre line.
            display.transform.localPosition = new Vector3(0, 0, 0);
            // The model faces straight ahead inside the display root.
            display.transform.localRotation = Quaternion.identity;
            // Uniform 60% framing, no lateral offset.
            display.transform.localScale *= MenuDisplayScale;
            // The menu sound is tied to the display's animator, so it is added only with the menu
            // controller.
            if (menuController) menuDisplay.AddComponent<BlastoiseMenuSound>().Initialize(display.GetComponent<Animator>());
            Plugin.Log.LogInfo($"MENU_DISPLAY model scale {display.transform.localScale} (factor {MenuDisplayScale}) offset y {MenuDisplayVerticalOffset}");
            // A sort position of 100 sets where the survivor appears in the selection list. The
            // colour matches the body's bodyColor.
            def.bodyPrefab = BodyPrefab; def.displayPrefab = menuDisplay; def.primaryColor = new Color(.1f, .65f, 1); def.descriptionToken = "BLASTOISE_DESCRIPTION"; def.outroFlavorToken = "BLASTOISE_OUTRO"; def.desiredSortPosition = 100f;
            pack.survivorDefs.Add(new[] { def });
        }

        // Shared diagnostics for projectile scaling work.
        internal static string ProjectileSummary(GameObject prefab)
        {
            // Starts with the prefab name and adds only the parts that exist. A prefab with one
            // sphere of radius 0.5 and ProjectileSimple speed 110, lifetime 2.5 gives "Name
            // sphere.radius=0.5 speed=110 lifetime=2.5". Other collider types are skipped.
            var summary = new StringBuilder(prefab.name);
            // Never assume a sphere collider.
            foreach (var collider in prefab.GetComponents<Collider>())
                if (collider is SphereCollider sphere) summary.Append($" sphere.radius={sphere.radius:0.###}");
                else if (collider is CapsuleCollider capsule) summary.Append($" capsule.radius={capsule.radius:0.###}");
                else if (collider is BoxCollider box) summary.Append($" box.size={box.size}");
            // Different projectile prefabs carry either the full impact explosion or simple lifetime/proc data.
            var impact = prefab.GetComponent<ProjectileImpactExplosion>();
            // The blast radius appears only when the prefab has an impact explosion.
            if (impact) summary.Append($" blastRadius={impact.blastRadius:0.###}");
            var simple = prefab.GetComponent<ProjectileSimple>();
            if (simple) summary.Append($" speed={simple.desiredForwardSpeed:0.#} lifetime={simple.lifetime:0.##}");
            var projectile = prefab.GetComponent<ProjectileController>();
            // The proc coefficient comes from the ProjectileController.
            if (projectile) summary.Append($" proc={projectile.procCoefficient:0.##}");
            return summary.ToString();
        }

        /// <summary>
        /// Makes two projectiles from PulseProjectile: the Mega pulse, and a spin bolt cloned from
        /// it. The before and after log lines record the scaling.
        /// </summary>
        void CreateMegaProjectiles()
        {
            // Mega M1 doubles the collider size and blast radius.
            MegaPulseProjectile = PrefabAPI.InstantiateClone(PulseProjectile, "BlastoiseMegaWaterPulse"); MegaPulseProjectile.GetComponent<ProjectileSimple>().desiredForwardSpeed = 110f * 2.55f; Plugin.Log.LogInfo("MEGA_M1_BEFORE " + ProjectileSummary(PulseProjectile));
            // Only spheres, capsules and boxes are scaled. A box doubles on every axis, so its
            // volume grows eight times.
            foreach (var collider in MegaPulseProjectile.GetComponents<Collider>()) { if (collider is SphereCollider s) s.radius *= 2f; else if (collider is CapsuleCollider c) c.radius *= 2f; else if (collider is BoxCollider b) b.size *= 2f; }
            // The blast radius doubles as well, so a 1-unit blast becomes 2 units.
            MegaPulseProjectile.GetComponent<ProjectileImpactExplosion>().blastRadius *= 2f; Plugin.Log.LogInfo("MEGA_M1_AFTER " + ProjectileSummary(MegaPulseProjectile));
            // Cloned after the doubling, so the bolt inherits the doubled blast radius and capsule
            // or box sizes. Only sphere radii and motion are reset below.
            MegaSpinProjectile = PrefabAPI.InstantiateClone(MegaPulseProjectile, "BlastoiseMegaSpinBolt");
            // A proc coefficient of 0.5 halves how strongly each bolt hit triggers on-hit effects,
            // compared with the pulse's 1.
            MegaSpinProjectile.GetComponent<ProjectileController>().procCoefficient = .5f;
            var spinBolt = MegaSpinProjectile.GetComponent<ProjectileSimple>();
            // At speed 160 for 1 s, the bolt's range is about 160 units.
            spinBolt.desiredForwardSpeed = SpinBoltSpeed; spinBolt.lifetime = 1f;
            foreach (var collider in MegaSpinProjectile.GetComponents<Collider>()) if (collider is SphereCollider sphere) sphere.radius = SpinBoltRadius;
            Plugin.Log.LogInfo("MEGA_SPIN_BOLT " + ProjectileSummary(MegaSpinProjectile));
        }
        /// <summary>
        /// Turns the donor firebolt clone into WaveProjectile: generic damage, proc 1, speed 65 for
        /// 2.5 s (about 162.5 units), the water impact on hit and explosion, and a ghost built in
        /// code.
        /// </summary>
        void CreateProjectile(GameObject original)
        {
            WaveProjectile = PrefabAPI.InstantiateClone(original, "BlastoiseWaterWave");
            WaveProjectile.GetComponent<ProjectileDamage>().damageType = DamageType.Generic;
            var controller = WaveProjectile.GetComponent<ProjectileController>(); controller.procCoefficient = 1;
            var simple = WaveProjectile.GetComponent<ProjectileSimple>(); simple.desiredForwardSpeed = 65; simple.lifetime = 2.5f;
            var impact = WaveProjectile.GetComponent<ProjectileImpactExplosion>();
            // Setting expiredEffect to null means nothing is shown when the lifetime runs out
            // without a hit.
            impact.impactEffect = waterImpact; impact.explosionEffect = waterImpact; impact.expiredEffect = null;
            // The projectile bursts at once on its first enemy or world hit. timerAfterImpact
            // false means it does not wait for a timer after touching something.
            impact.destroyOnEnemy = true; impact.destroyOnWorld = true; impact.impactOnWorld = true; impact.timerAfterImpact = false;
            impact.preserveExplosionScale = true; impact.blastImpactEffect = null;
            // Continuous dynamic collision checks the path between physics steps, so a fast
            // projectile does not pass through thin colliders.
            WaveProjectile.GetComponent<Rigidbody>().collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // No base slash sprite: replace MageFireboltBasic's GhostFireball root with a generic core+ring.
            var ghostRoot = new GameObject("BlastoiseWaterWaveGhost"); ghostRoot.SetActive(false);
            ghostRoot.AddComponent<ProjectileGhostController>();
            // Use a real, semantically blank texture so the vertex ramp is the only speed gradient.
            var mist = new Material(waterMaterial) { name = "BlastoiseWaterWaveMaterial" };
            // The white built-in texture adds no pattern of its own, as the comment above wants.
            mist.SetTexture("_MainTex", Texture2D.whiteTexture);
            mist.SetColor("_Color", new Color(.2f, .8f, 1));
            // _TintColor is set only when the water shader has it.
            if (mist.HasProperty("_TintColor")) mist.SetColor("_TintColor", new Color(.2f, .8f, 1));
            var ring = ghostRoot.AddComponent<LineRenderer>();
            // Thirty-two points joined in a loop, 0.14 units wide, positioned in the ghost's local
            // space.
            ring.useWorldSpace = false; ring.loop = true; ring.positionCount = 32; ring.widthMultiplier = .14f;
            ring.sharedMaterial = mist;
            ring.startColor = new Color(.1f, .55f, 1); ring.endColor = Color.cyan;
            for (int i = 0; i < 32; i++)
            {
                // Each step is π/16, so 32 steps cover a full circle. At i = 8, a = π/2 and the
                // point is (0, 0.65, 0).
                float a = i * Mathf.PI / 16f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(a) * .65f, Mathf.Sin(a) * .65f, 0));
            }
            var glow = ghostRoot.AddComponent<Light>();
            glow.color = Color.cyan; glow.range = 3; glow.intensity = 1.5f;
            // The ghost prefab is a copy of the inactive build object, which is destroyed after
            // the copy.
            controller.ghostPrefab = PrefabAPI.InstantiateClone(ghostRoot, "BlastoiseWaterWaveGhostPrefab", false);
            controller.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
            // The copy is activated because its source was inactive.
            controller.ghostPrefab.SetActive(true);
            UnityEngine.Object.Destroy(ghostRoot);
        }
        /// <summary>
        /// Makes and registers one NetworkSoundEventDef. For example, Play_Blastoise_Surf_Impact
        /// gives nsePlay_Blastoise_Surf_Impact, and every call makes a new def.
        /// </summary>
        NetworkSoundEventDef NetworkSound(string eventName)
        {
            var networkSound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            networkSound.name = "nse" + eventName; networkSound.eventName = eventName;
            pack.networkSoundEventDefs.Add(new[] { networkSound });
            return networkSound;
        }

        /// <summary>
        /// Builds the Mega visuals only when both Plugin.MegaController and the MegaBlastoiseMdl
        /// prefab exist. Otherwise it logs a warning, leaves MegaModelPrefab null and returns
        /// before the jet, impact and sphere are built.
        /// </summary>
        void CreateMegaAssets()
        {
            MegaModelPrefab = Plugin.MegaController ? Plugin.AnimationBundle.LoadAsset<GameObject>("MegaBlastoiseMdl") : null;
            if (!MegaModelPrefab || !Plugin.MegaController) { Plugin.Log.LogWarning("MEGA_ASSETS_MISSING: the animation bundle has no Mega Blastoise; Mega Evolution is disabled."); MegaModelPrefab = null; return; }
            MegaHydroJet = CreateWaterEffect("BlastoiseMegaHydroJet", "BlastoiseMegaHydroJetVisual", Plugin.AnimationBundle, true);
            MegaHydroImpact = CreateWaterEffect("BlastoiseMegaHydroJetImpact", "BlastoiseMegaHydroImpactVisual", Plugin.AnimationBundle, true);
            MegaSphere = PrefabAPI.InstantiateClone(Plugin.AnimationBundle.LoadAsset<GameObject>("MegaEvolutionSphere"), "BlastoiseMegaEvolutionSphere", false);
            // Every particle material of the sphere, including inactive ones, goes through
            // ConvertSphereMaterial.
            foreach (var renderer in MegaSphere.GetComponentsInChildren<ParticleSystemRenderer>(true))
                renderer.sharedMaterials = renderer.sharedMaterials.Select(ConvertSphereMaterial).ToArray();
            if (!MegaSphere.GetComponent<VFXAttributes>()) MegaSphere.AddComponent<VFXAttributes>();
            MegaSphere.AddComponent<DestroyOnTimer>().duration = 5.9f; // longest handoff window
            MegaSphere.SetActive(true); // EffectManager pools a held inactive template; it never calls Activate
            Plugin.Log.LogInfo("MEGA_ASSETS_READY sphere, model, jet and impact registered.");
        }
        /// <summary>
        /// Picks a base by shader name. Names containing "Standard" become a Commando-material
        /// clone with the original texture and colour. All others become a water-material clone
        /// with the original texture, tiling and tint, which stays additive unless the name
        /// contains "Alpha Blended".
        /// </summary>
        Material ConvertSphereMaterial(Material original)
        {
            // A material without a shader gets an empty name and takes the water path.
            var shaderName = original.shader ? original.shader.name : "";
            Material material;
            // HDRP Standard surfaces cannot use the dissolve remap path; retain their MeshRenderer role with HG Standard.
            if (shaderName.Contains("Standard"))
            {
                material = new Material(bodyMaterial) { name = original.name + "Hg" };
                material.SetTexture("_MainTex", original.mainTexture);
                // Uses white when the source has no _Color.
                material.SetColor("_Color", original.HasProperty("_Color") ? original.GetColor("_Color") : Color.white);
                material.SetColor("_EmColor", Color.black); material.SetFloat("_EmPower", 0);
                material.SetTexture("_EmTex", null); material.SetTexture("_NormalTex", null);
                return material;
            }
            material = new Material(waterMaterial) { name = original.name + "Hg" };
            // Uses Unity's white texture when the source has no main texture.
            material.SetTexture("_MainTex", original.mainTexture ? original.mainTexture : Texture2D.whiteTexture);
            material.mainTextureScale = original.mainTextureScale; material.mainTextureOffset = original.mainTextureOffset;
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", original.HasProperty("_TintColor") ? original.GetColor("_TintColor") : Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            // Alpha-blended sources keep SrcAlpha/OneMinusSrcAlpha blending.
            if (shaderName.Contains("Alpha Blended")) { material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha); material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); }
            return material;
        }
        /// <summary>
        /// Clones the effect (through SurfAssets.Visual for BlastoiseWaterSpoutImpact, from the
        /// bundle otherwise), adds an EffectComponent, VFXAttributes and a 3 s timer, and registers
        /// it. The clone name defaults to the asset name plus "Effect", and the result is returned
        /// so callers can adjust it.
        /// </summary>
        GameObject RegisterSpoutEffect(string asset, bool scale, string name = null)
        {
            var obj = asset == "BlastoiseWaterSpoutImpact" ? SurfAssets.Visual(asset, name ?? asset + "Effect", waterMaterial.shader, waterMaterial) : CreateWaterEffect(asset, name ?? asset + "Effect", Plugin.AnimationBundle, true);
            obj.AddComponent<EffectComponent>().applyScale = scale;
            var attributes = obj.AddComponent<VFXAttributes>();
            // Only the Water Spout muzzle and impact get these settings. Every other effect keeps
            // the default priority and pooling.
            if (asset == "BlastoiseWaterSpoutMuzzle" || asset == "BlastoiseWaterSpoutImpact")
            {
                // Keep this dedicated one-shot from culling or being pooled.
                attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
                attributes.DoNotPool = true;
                // The main module accessor writes straight through to its particle system, so
                // setting cullingMode on the local copy takes effect.
                foreach (var particleSystem in obj.GetComponentsInChildren<ParticleSystem>(true)) { var main = particleSystem.main; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate; }
            }
            obj.AddComponent<DestroyOnTimer>().duration = 3;
            pack.effectDefs.Add(new[] { new EffectDef(obj) }); return obj;
        }

        // Bind the cannon muzzles found under the feeler bones.
        static void RepairMuzzles(Transform model, ChildLocator locator)
        {
            // Without a ChildLocator the muzzles cannot be bound, so loading stops here.
            if (!locator) throw new InvalidOperationException("Blastoise has no ChildLocator.");
            // transformPairs is private. It is read into a list, edited, and written back once
            // after the loop.
            var field = typeof(ChildLocator).GetField("transformPairs", BindingFlags.NonPublic | BindingFlags.Instance);
            var pairs = ((ChildLocator.NameTransformPair[])field.GetValue(locator)).ToList();
            var feelers = new[] { ("muzzleL", "left_feeler_a"), ("muzzleR", "right_feeler_a") };
            for (int selector = 0; selector < feelers.Length; selector++)
            {
                var entry = feelers[selector];
                // Finds the single bone with the feeler name anywhere in the model, then the
                // single muzzleL or muzzleR transform under it. Single throws on zero or several
                // matches, so each feeler must hold exactly one muzzle, whatever it is called.
                var source = model.GetComponentsInChildren<Transform>(true).Single(t => t.name == entry.Item2).GetComponentsInChildren<Transform>(true).Single(t => t.name == "muzzleL" || t.name == "muzzleR");
                // Looked up before the old entry is removed, only so the log can show whether the
                // binding changed.
                var existing = locator.FindChild(entry.Item1);
                // Removes every pair with this name, so the locator keeps exactly one entry per
                // muzzle.
                pairs.RemoveAll(p => p.name == entry.Item1);
                pairs.Add(new ChildLocator.NameTransformPair { name = entry.Item1, transform = source });
                Plugin.Log.LogInfo($"MUZZLE_BIND {entry.Item1} bone={entry.Item2} changed={existing != source}");
            }
            field.SetValue(locator, pairs.ToArray());
            // Both names resolving to one transform would fire both cannons from the same point,
            // so that case throws.
            if (locator.FindChild("muzzleL") == locator.FindChild("muzzleR")) throw new InvalidOperationException("Cannons must resolve to different transforms.");
        }
        /// <summary>
        /// Uses the same reflection edit as RepairMuzzles for any (locator name, bone name) pairs.
        /// Each bone name must occur exactly once in the model, and an existing entry with the
        /// locator name is replaced.
        /// </summary>
        static void AddChildren(Transform model, ChildLocator locator, params (string, string)[] entries)
        {
            var field = typeof(ChildLocator).GetField("transformPairs", BindingFlags.NonPublic | BindingFlags.Instance);
            var pairs = ((ChildLocator.NameTransformPair[])field.GetValue(locator)).ToList();
            foreach (var entry in entries)
            {
                var source = model.GetComponentsInChildren<Transform>(true).Single(t => t.name == entry.Item2);
                pairs.RemoveAll(p => p.name == entry.Item1);
                pairs.Add(new ChildLocator.NameTransformPair { name = entry.Item1, transform = source });
            }
            field.SetValue(locator, pairs.ToArray());
        }

        /// <summary>
        /// Loads a prefab from the given bundle or Plugin.Assets and clones it without network
        /// registration. Every particle renderer's materials are rebuilt from waterMaterial,
        /// keeping texture, tiling and offset. With preserveTint, an existing _TintColor is kept;
        /// otherwise the tint is white, and _Color is always white.
        /// </summary>
        GameObject CreateWaterEffect(string asset, string name, AssetBundle bundle = null, bool preserveTint = false)
        {
            // Unity's bool conversion treats a null bundle as false, so the default falls back to
            // Plugin.Assets.
            var prefab = (bundle ? bundle : Plugin.Assets).LoadAsset<GameObject>(asset);
            if (!prefab) throw new InvalidOperationException("Required water effect missing from bundle: " + asset);
            // Passing false keeps the clone off the network registry, since effects are spawned as
            // local visuals.
            var obj = PrefabAPI.InstantiateClone(prefab, name, false);
            // Never preserve author shaders here; every particle renderer uses the shared water material.
            foreach (var renderer in obj.GetComponentsInChildren<ParticleSystemRenderer>(true))
                renderer.sharedMaterials = renderer.sharedMaterials.Select(original =>
                {
                    var material = new Material(waterMaterial) { name = name + "Material" };
                    material.SetTexture("_MainTex", original.mainTexture ? original.mainTexture : Texture2D.whiteTexture);
                    material.mainTextureScale = original.mainTextureScale; material.mainTextureOffset = original.mainTextureOffset;
                    if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", preserveTint && original.HasProperty("_TintColor") ? original.GetColor("_TintColor") : Color.white);
                    if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                    return material;
                }).ToArray();
            Plugin.Log.LogInfo($"WATER_SHADER {waterMaterial.shader.name} supported={waterMaterial.shader.isSupported} effect={name}");
            // The clone is returned active.
            obj.SetActive(true);
            return obj;
        }
    }
}
