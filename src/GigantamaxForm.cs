/*
 * Builds a separate Gigantamax body prefab from the Blastoise body and registers a loadout slot
 * for choosing between two transformation variants. RegisterSelection must run before Create,
 * because Create finds the selection slot on the clone through TransformationFamily and removes
 * it. Create swaps in the giant model and hurtbox, sets stats, strips unneeded behaviours, and
 * wires three skills to a dedicated "GmaxWeapon" state machine that it adds to the networked
 * machines. Any exception during Create disables the feature instead of adding a half-built body.
 * GigantamaxMain limits movement and skills by phase, and GigantamaxMotor drives animation and
 * footsteps.
 */
using System.Linq;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BlastoiseSurvivor
{
    internal static class GigantamaxBody
    {
        internal static GameObject Prefab;
        /// <summary>
        /// Set by RegisterSelection; Selected and Create both compare slots against it.
        /// </summary>
        internal static SkillFamily TransformationFamily;
        /// <summary>
        /// Adds a loadout-only slot to the base body prefab with two variants, Mega at index 0 and
        /// Gigantamax at index 1.
        /// </summary>
        internal static void RegisterSelection(
            RoR2.ContentManagement.ContentPack pack)
        {
            var slot = BlastoiseContent.BodyPrefab
                .AddComponent<GenericSkill>();
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "BlastoiseTransformationFamily";
            var skills = new SkillDef[2];
            for (var v = 0; v < 2; v++)
            {
                var mega = v == 0;
                var skill = ScriptableObject
                    .CreateInstance<GigantamaxDisabledSkill>();
                skill.name = "BlastoiseTransformation" + (mega ? "Mega" : "Gigantamax");
                skill.skillName = skill.name;
                var prefix = mega ? "BLASTOISE_TRANSFORMATION_MEGA" : "BLASTOISE_TRANSFORMATION_GMAX";
                skill.skillNameToken = prefix + "_NAME";
                skill.skillDescriptionToken = prefix + "_DESCRIPTION";
                var form = mega ? "Mega" : "Gigantamax";
                BlastoiseSkillText.Add(skill.skillNameToken, form, form);
                // If the bundle has no sprite by that name, the icon of the first primary variant
                // is used instead.
                skill.icon = Plugin.AnimationBundle.LoadAsset<Sprite>(
                        mega ? "texMegaStoneIcon" : "texGmaxIconFill")
                    ?? BlastoiseContent.BodyPrefab
                        .GetComponent<SkillLocator>().primary.skillFamily
                        .variants[0].skillDef.icon;
                // Zero max stock together with GigantamaxDisabledSkill keeps these as loadout
                // choices that can never be activated.
                skill.baseMaxStock = 0;
                skill.requiredStock = 1;
                skill.rechargeStock = 0;
                skills[v] = skill;
            }
            family.variants = skills.Select(d => new SkillFamily.Variant {
                skillDef = d,
                viewableNode = new ViewablesCatalog.Node(
                    d.skillNameToken, false, null),
            }).ToArray();
            SetFamily(slot, family);
            TransformationFamily = family;
            pack.skillDefs.Add(skills);
            pack.skillFamilies.Add(new[] { family });
        }
        /// <summary>
        /// Writes the private backing field through reflection; if that field were absent, GetField
        /// would return null and this call would throw.
        /// </summary>
        internal static void SetFamily(GenericSkill skill, SkillFamily family)
        {
            typeof(GenericSkill)
                .GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(skill, family);
        }
        /// <summary>
        /// True only when the owner's loadout has variant 1 (Gigantamax) picked in the
        /// transformation slot.
        /// </summary>
        internal static bool Selected(CharacterBody body)
        {
            if (!body || !body.master || !TransformationFamily)
                return false;
            var slotIndex = System.Array.FindIndex(
                BlastoiseContent.BodyPrefab.GetComponents<GenericSkill>(),
                s => s.skillFamily == TransformationFamily);
            // The slot index is the slot's position among the base prefab's GenericSkill
            // components. An index below 4, or -1 when the family is not found there, yields
            // false.
            return slotIndex >= 4 && body.master.loadout.bodyLoadoutManager
                .GetSkillVariant(
                    BlastoiseContent.BodyPrefab.GetComponent<CharacterBody>().bodyIndex,
                    slotIndex) == 1;
        }
        /// <summary>
        /// Runs only once the Gigantamax assets are ready. On any failure, Prefab is left null and
        /// the assets are disabled with the error text.
        /// </summary>
        internal static void Create(RoR2.ContentManagement.ContentPack pack)
        {
            if (!GigantamaxAssets.Ready) return;
            try
            {
            Prefab = PrefabAPI.InstantiateClone(
                BlastoiseContent.BodyPrefab, "BlastoiseGigantamaxBody");
            var body = Prefab.GetComponent<CharacterBody>();
            var locator = Prefab.GetComponent<ModelLocator>();
            // The cloned Blastoise model is destroyed and the model base is reset, so only the new
            // model sits under it.
            Object.DestroyImmediate(locator.modelTransform.gameObject);
            locator.modelBaseTransform.localPosition = Vector3.zero;
            locator.modelBaseTransform.localScale = Vector3.one;

            var model = Object.Instantiate(GigantamaxAssets.Model,
                locator.modelBaseTransform, false);
            model.name = "mdlGigantamaxBlastoise";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            locator.modelTransform = model.transform;
            // Removes every behaviour and collider imported with the model, so the only components
            // that act on it are those added below.
            foreach (var old in model.GetComponentsInChildren<MonoBehaviour>(true))
                Object.DestroyImmediate(old);
            foreach (var modelCollider in model.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(modelCollider);
            var animator = model.GetComponent<Animator>()
                ?? model.AddComponent<Animator>();
            animator.runtimeAnimatorController = GigantamaxAssets.Controller;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            var renderers = GigantamaxRenderers.Prepare(model);
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            // Each renderer's current material and shadow mode become its defaults for
            // CharacterModel.
            characterModel.baseRendererInfos = renderers
                .Select(r => new CharacterModel.RendererInfo {
                    renderer = r,
                    defaultMaterial = r.sharedMaterial,
                    defaultShadowCastingMode = r.shadowCastingMode,
                }).ToArray();
            characterModel.temporaryOverlays = new System.Collections.Generic.List<TemporaryOverlayInstance>();

            var hurtBoxRoot = new GameObject("GmaxHurtBox");
            hurtBoxRoot.transform.SetParent(model.transform, false);
            // The hurtbox root sits 6 units above the model base, roughly the middle of the
            // 12-unit capsule.
            hurtBoxRoot.transform.position = locator.modelBaseTransform.position
                + Vector3.up * 6f;
            // Dividing by the model's lossy scale cancels it, so the capsule's 4.5 radius and 12
            // height stay in world units; with a model scale of 10, the local scale becomes 0.1.
            hurtBoxRoot.transform.localScale = new Vector3(
                1f / model.transform.lossyScale.x,
                1f / model.transform.lossyScale.y,
                1f / model.transform.lossyScale.z);
            // The hurtbox uses the entityPrecise layer. This single hurtbox is both the group's
            // main target and its only bullseye.
            hurtBoxRoot.layer = LayerIndex.entityPrecise.intVal;
            var capsule = hurtBoxRoot.AddComponent<CapsuleCollider>();
            capsule.radius = 4.5f;
            capsule.height = 12f;
            var group = model.AddComponent<HurtBoxGroup>();
            var hurtBox = hurtBoxRoot.AddComponent<HurtBox>();
            hurtBox.healthComponent = Prefab.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            hurtBox.indexInGroup = 0;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;

            body.baseNameToken = "BLASTOISE_GIGANTAMAX_NAME";
            BlastoiseSkillText.Add(body.baseNameToken, "Gigantamax", "Gigantamax");
            body.baseMaxHealth = 315f;
            body.levelMaxHealth = 94.5f;
            body.baseArmor = 115f;
            body.levelArmor = 0f;
            body.baseMoveSpeed = 6f;
            body.baseAcceleration = 8f;
            // With no jumps and a sprint multiplier of 1, GigantamaxMain's jump and sprint
            // suppression leave no alternate movement.
            body.baseJumpCount = 0;
            body.baseRegen = 1.5f;
            body.levelRegen = 0.3f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseAttackSpeed = 1f;
            body.baseCrit = 0f;
            body.sprintingSpeedMultiplier = 1f;
            body.bodyFlags = CharacterBody.BodyFlags.None;

            var motor = Prefab.GetComponent<CharacterMotor>();
            motor.mass = 1800f;
            motor.generateParametersOnAwake = false;
            Prefab.GetComponent<Rigidbody>().mass = 1800f;
            // The centre at half the height (5.5 of 11) puts the bottom of the capsule at the
            // body's origin.
            var collider = Prefab.GetComponent<CapsuleCollider>();
            collider.radius = 3.5f;
            collider.height = 11f;
            collider.center = Vector3.up * 5.5f;
            var kinematic = Prefab.GetComponent<KinematicCharacterMotor>();
            // These kinematic dimensions match the collider above, so movement and collision use
            // the same capsule.
            kinematic.SetCapsuleDimensions(3.5f, 11f, 5.5f);
            kinematic.MaxStepHeight = 0.5f;
            kinematic.MaxStableSlopeAngle = 45f;
            var direction = Prefab.GetComponent<CharacterDirection>();
            direction.modelAnimator = animator;
            direction.turnSpeed = 90f;
            direction.targetTransform = locator.modelBaseTransform;

            // The death state is set to GenericCharacterDeath, and any DeathRewards component is
            // removed from the clone.
            Prefab.GetComponent<CharacterDeathBehavior>().deathState =
                new SerializableEntityStateType(typeof(GenericCharacterDeath));
            var rewards = Prefab.GetComponent<DeathRewards>();
            if (rewards) Object.DestroyImmediate(rewards);

            // Aiming starts 9.5 units above the body's root.
            var aim = new GameObject("GmaxAimOrigin");
            aim.transform.SetParent(Prefab.transform, false);
            aim.transform.localPosition = Vector3.up * 9.5f;
            body.aimOriginTransform = aim.transform;

            var camera = Prefab.GetComponent<CameraTargetParams>();
            // The camera uses fresh parameters copied from the basic preset and pulled back 22
            // units, so changes here do not touch the preset shared by other bodies.
            camera.cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            camera.cameraParams.data = CharacterCameraParamsData.basic;
            camera.cameraParams.data.idealLocalCameraPos = new Vector3(0f, 0f, -22f);
            camera.cameraParams.data.pivotVerticalOffset = 3.8f;
            camera.dontRaycastToPivot = true;

            // Interaction components and the normal Blastoise behaviours are removed from the
            // clone.
            var driver = Prefab.GetComponent<InteractionDriver>();
            if (driver) Object.DestroyImmediate(driver);
            var interactor = Prefab.GetComponent<Interactor>();
            if (interactor) Object.DestroyImmediate(interactor);
            foreach (var behavior in Prefab.GetComponents<MonoBehaviour>())
                if (behavior is BlastoiseForm
                    || behavior is BlastoiseEmoteInput
                    || behavior is RainDanceController
                    || behavior is BlastoisePresentation
                    || behavior is BlastoiseAnimationEvents)
                    Object.DestroyImmediate(behavior);
            // Drops the cloned transformation-selection slot. This needs TransformationFamily to
            // be set by RegisterSelection first.
            foreach (var disabled in Prefab.GetComponents<GenericSkill>())
                if (disabled.skillFamily == TransformationFamily)
                    Object.DestroyImmediate(disabled);

            // Every remaining slot first gets this never-usable family; the primary, secondary and
            // special slots are then overridden below. Running this loop after those assignments
            // would undo them.
            var passive = ScriptableObject.CreateInstance<GigantamaxDisabledSkill>();
            passive.name = "BlastoiseGmaxManualPending";
            passive.skillName = passive.name;
            passive.skillNameToken = body.baseNameToken;
            passive.skillDescriptionToken = "BLASTOISE_GMAX_PASSIVE_DESCRIPTION";
            passive.baseMaxStock = 0;
            passive.requiredStock = 1;
            passive.rechargeStock = 0;
            var fallbackIcon = Plugin.AnimationBundle.LoadAsset<Sprite>("texGmaxIconFill");
            passive.icon = BlastoiseSkillIcons.Get("GmaxPassive", fallbackIcon);
            var passiveFamily = ScriptableObject.CreateInstance<SkillFamily>();
            passiveFamily.name = "BlastoiseGmaxDisabledFamily";
            passiveFamily.variants = new[] {
                new SkillFamily.Variant { skillDef = passive }
            };
            foreach (var skill in Prefab.GetComponents<GenericSkill>())
                SetFamily(skill, passiveFamily);
            pack.skillDefs.Add(new[] { passive });
            pack.skillFamilies.Add(new[] { passiveFamily });
            // PassiveSkill is read as a copy, so the edited value is written back below.
            var passiveSkill = Prefab.GetComponent<SkillLocator>().passiveSkill;
            passiveSkill.enabled = true;
            passiveSkill.skillNameToken = body.baseNameToken;
            passiveSkill.skillDescriptionToken = "BLASTOISE_GMAX_PASSIVE_DESCRIPTION";
            passiveSkill.icon = passive.icon;
            Prefab.GetComponent<SkillLocator>().passiveSkill = passiveSkill;

            // The three real skills share one pattern: one stock, a key press to fire, the
            // cooldown starting when the skill is used, and attack speed having no effect on
            // recharge. They differ in activation state and recharge time: 2, 5 and 15 seconds.
            var mortar = ScriptableObject.CreateInstance<GigantamaxMortarSkillDef>();
            mortar.name = "BlastoiseGmaxMortar";
            mortar.skillName = mortar.name;
            mortar.skillNameToken = body.baseNameToken;
            mortar.skillDescriptionToken = "BLASTOISE_GMAX_MORTAR_DESCRIPTION";
            mortar.icon = BlastoiseSkillIcons.Get("GmaxMortar", fallbackIcon);
            mortar.activationState = new SerializableEntityStateType(typeof(GigantamaxMortar));
            // All three skills run on the custom "GmaxWeapon" machine added below, not on the body
            // or weapon machines.
            mortar.activationStateMachineName = "GmaxWeapon";
            mortar.baseMaxStock = 1;
            mortar.requiredStock = 1;
            mortar.stockToConsume = 1;
            mortar.rechargeStock = 1;
            mortar.baseRechargeInterval = 2.0f;
            mortar.dontAllowPastMaxStocks = true;
            mortar.fullRestockOnAssign = true;
            mortar.mustKeyPress = true;
            mortar.resetCooldownTimerOnUse = true;
            mortar.beginSkillCooldownOnSkillEnd = false;
            mortar.attackSpeedBuffsRestockSpeed = false;
            mortar.isCombatSkill = true;
            mortar.cancelSprintingOnActivation = true;
            mortar.interruptPriority = InterruptPriority.PrioritySkill;
            var mortarFamily = ScriptableObject.CreateInstance<SkillFamily>();
            mortarFamily.name = "BlastoiseGmaxMortarFamily";
            mortarFamily.variants = new[] {
                new SkillFamily.Variant { skillDef = mortar }
            };
            SetFamily(Prefab.GetComponent<SkillLocator>().primary, mortarFamily);
            pack.skillDefs.Add(new[] { mortar });
            pack.skillFamilies.Add(new[] { mortarFamily });

            var slam = ScriptableObject.CreateInstance<GigantamaxSlamSkillDef>();
            slam.name = "BlastoiseGmaxStompingTantrum";
            slam.skillName = slam.name;
            slam.skillNameToken = "BLASTOISE_GMAX_SLAM_NAME";
            slam.skillDescriptionToken = "BLASTOISE_GMAX_SLAM_DESCRIPTION";
            BlastoiseSkillText.Add(slam.skillNameToken, "Stomping Tantrum", "Stomping Tantrum");
            slam.icon = BlastoiseSkillIcons.Get("GmaxSlam", fallbackIcon);
            slam.activationState = new SerializableEntityStateType(typeof(GigantamaxSlam));
            slam.activationStateMachineName = "GmaxWeapon";
            slam.baseMaxStock = 1;
            slam.requiredStock = 1;
            slam.stockToConsume = 1;
            slam.rechargeStock = 1;
            slam.baseRechargeInterval = 5f;
            slam.dontAllowPastMaxStocks = true;
            slam.fullRestockOnAssign = true;
            slam.mustKeyPress = true;
            slam.resetCooldownTimerOnUse = true;
            slam.beginSkillCooldownOnSkillEnd = false;
            slam.attackSpeedBuffsRestockSpeed = false;
            slam.isCombatSkill = true;
            slam.cancelSprintingOnActivation = true;
            slam.interruptPriority = InterruptPriority.PrioritySkill;
            var slamFamily = ScriptableObject.CreateInstance<SkillFamily>();
            slamFamily.name = "BlastoiseGmaxSlamFamily";
            slamFamily.variants = new[] {
                new SkillFamily.Variant { skillDef = slam }
            };
            SetFamily(Prefab.GetComponent<SkillLocator>().secondary, slamFamily);
            pack.skillDefs.Add(new[] { slam });
            pack.skillFamilies.Add(new[] { slamFamily });

            var cannonade = ScriptableObject.CreateInstance<GigantamaxCannonadeSkillDef>();
            cannonade.name = "BlastoiseGmaxCannonade";
            cannonade.skillName = cannonade.name;
            cannonade.skillNameToken = body.baseNameToken;
            cannonade.skillDescriptionToken = "BLASTOISE_GMAX_CANNONADE_DESCRIPTION";
            cannonade.icon = BlastoiseSkillIcons.Get("GmaxCannonade", fallbackIcon);
            cannonade.activationState = new SerializableEntityStateType(typeof(GigantamaxCannonade));
            cannonade.activationStateMachineName = "GmaxWeapon";
            cannonade.baseMaxStock = 1;
            cannonade.requiredStock = 1;
            cannonade.stockToConsume = 1;
            cannonade.rechargeStock = 1;
            cannonade.baseRechargeInterval = 15f;
            cannonade.dontAllowPastMaxStocks = true;
            cannonade.fullRestockOnAssign = true;
            cannonade.mustKeyPress = true;
            cannonade.resetCooldownTimerOnUse = true;
            cannonade.beginSkillCooldownOnSkillEnd = false;
            cannonade.attackSpeedBuffsRestockSpeed = false;
            cannonade.isCombatSkill = true;
            cannonade.cancelSprintingOnActivation = true;
            cannonade.interruptPriority = InterruptPriority.PrioritySkill;
            var cannonadeFamily = ScriptableObject.CreateInstance<SkillFamily>();
            cannonadeFamily.name = "BlastoiseGmaxCannonadeFamily";
            cannonadeFamily.variants = new[] { new SkillFamily.Variant { skillDef = cannonade } };
            SetFamily(Prefab.GetComponent<SkillLocator>().special, cannonadeFamily);
            pack.skillDefs.Add(new[] { cannonade });
            pack.skillFamilies.Add(new[] { cannonadeFamily });

            // Adds the machine that the three skills activate on. Both its initial and main states
            // are Idle.
            var stateMachine = Prefab.AddComponent<EntityStateMachine>();
            stateMachine.customName = "GmaxWeapon";
            stateMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            stateMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            // NetworkStateMachine keeps its machines in a private array. The new machine is
            // appended there so it is handled with the others.
            var netStateMachine = Prefab.GetComponent<NetworkStateMachine>();
            var machinesField = typeof(NetworkStateMachine)
                .GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic);
            // If the component, the field or its array is missing, this throws, and the catch
            // below disables the feature.
            if (!netStateMachine || machinesField == null || !(machinesField.GetValue(netStateMachine)
                is EntityStateMachine[] nativeMachines)) {
                throw new System.InvalidOperationException(
                    "GmaxWeapon native network state machines unavailable.");
            }
            machinesField.SetValue(netStateMachine, nativeMachines.Concat(
                new[] { stateMachine }).ToArray());
            Prefab.AddComponent<GigantamaxManualControl>();
            Prefab.AddComponent<GigantamaxCannonadeDriver>();
            Prefab.AddComponent<GigantamaxMortarPreview>();
            // The "Body" machine starts in, and returns to, GigantamaxMain.
            foreach (var machine in Prefab.GetComponents<EntityStateMachine>())
                if (machine.customName == "Body") {
                    machine.initialStateType = new SerializableEntityStateType(typeof(GigantamaxMain));
                    machine.mainStateType = new SerializableEntityStateType(typeof(GigantamaxMain));
                }
            Prefab.AddComponent<GigantamaxMotor>();
            Prefab.AddComponent<GigantamaxArtilleryController>();
            Prefab.AddComponent<GigantamaxTurretPresenter>();
            // The prefab is added to the content pack only after every step above has succeeded.
            pack.bodyPrefabs.Add(new[] { Prefab });
            Plugin.Log.LogInfo("GMAX_BODY_READY renderers="
                + renderers.Length + " capsule=3.5x11 hurtbox=4.5x12");
            }
            catch (System.Exception error)
            {
                Prefab = null;
                GigantamaxAssets.Disable("body: " + error);
            }
        }
    }

    /// <summary>
    /// A skill definition that can never execute and is never ready. It serves as a loadout choice
    /// or a placeholder slot.
    /// </summary>
    public sealed class GigantamaxDisabledSkill : SkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot) => false;
        public override bool IsReady(GenericSkill skillSlot) => false;
    }

    public sealed class GigantamaxMain : GenericCharacterMain
    {
        /// <summary>
        /// An empty jump handler means the body never jumps.
        /// </summary>
        public override void ProcessJump() { }

        /// <summary>
        /// Only the primary, secondary and special slots can execute, and only while manual control
        /// allows the body to act.
        /// </summary>
        protected override bool CanExecuteSkill(GenericSkill slot)
        {
            if (skillLocator && (slot == skillLocator.primary
                || slot == skillLocator.secondary || slot == skillLocator.special))
                return GigantamaxManualControl.BodyAllows(
                    characterBody, false, false);
            return false;
        }

        /// <summary>
        /// Movement input counts only in the Active and ReturnBlocked phases. The phase comes from
        /// the local session if one exists, otherwise from network state.
        /// </summary>
        public override void HandleMovements()
        {
            sprintInputReceived = false;
            var session = GigantamaxSession.For(characterBody, false);
            var phase = session ? session.Phase
                : GigantamaxNetwork.Phase(characterBody);
            bool canMove = phase == GigantamaxPhase.Active
                || phase == GigantamaxPhase.ReturnBlocked;
            var manual = GetComponent<GigantamaxManualControl>();
            if (!canMove || manual && manual.BlocksMovement)
                moveVector = Vector3.zero;
            base.HandleMovements();
            // While manual control blocks movement, the turn target is set to the current facing,
            // so the body neither moves nor turns.
            if (manual && manual.BlocksMovement && characterDirection)
                characterDirection.moveVector = characterDirection.forward;
            // Sprinting is cleared on every movement update.
            if (characterBody) characterBody.isSprinting = false;
        }
    }

    /// <summary>
    /// Runs on the Gigantamax body each frame to drive animator parameters and footstep sounds, and
    /// each physics tick to empty the utility slot.
    /// </summary>
    public sealed class GigantamaxMotor : MonoBehaviour
    {
        private static readonly int RunState = Animator.StringToHash("Run");
        /// <summary>
        /// The last completed run-loop count; -1 means there is no baseline yet.
        /// </summary>
        private int lastCycle = -1;
        private CharacterBody body; private Animator animator; private int bodyLayer;
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            animator = body.modelLocator.modelTransform.GetComponent<Animator>();
            bodyLayer = animator ? animator.GetLayerIndex("Body") : -1;
        }
        private void FixedUpdate()
        {
            if (!body || !body.skillLocator) return;
            var skills = body.skillLocator;
            // Zeroing utility stock every tick keeps that slot unusable.
            if (skills.utility) skills.utility.stock = 0;
        }
        private void LateUpdate()
        {
            if (!body || !animator) return;
            var velocity = body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
            velocity.y = 0f;
            // The 0.0025 threshold on squared horizontal speed means moving above 0.05 units per
            // second.
            bool moving = velocity.sqrMagnitude > 0.0025f;
            bool grounded = body.characterMotor && body.characterMotor.isGrounded;
            animator.SetFloat("walkSpeed", velocity.magnitude);
            animator.SetBool("isMoving", moving);
            animator.SetBool("isSprinting", false);
            animator.SetBool("isGrounded", grounded);
            UpdateFootsteps(moving && grounded);
        }

        /// <summary>
        /// Plays one footstep each time the Run animation starts a new loop.
        /// </summary>
        private void UpdateFootsteps(bool canStep)
        {
            // Leaving the Run state, or any blocking condition, resets the baseline. The first
            // loop after re-entering Run is therefore silent.
            if (Application.isBatchMode || !canStep || bodyLayer < 0
                || !animator.isInitialized || !body.healthComponent
                || !body.healthComponent.alive) { lastCycle = -1; return; }
            var state = animator.GetCurrentAnimatorStateInfo(bodyLayer);
            if (state.shortNameHash != RunState || animator.IsInTransition(bodyLayer))
            { lastCycle = -1; return; }
            // normalizedTime counts loops, so 2.3 gives cycle 2. Going from cycle 1 to 2 plays one
            // step.
            int cycle = Mathf.FloorToInt(state.normalizedTime);
            if (lastCycle >= 0 && cycle > lastCycle && AkSoundEngine.IsInitialized())
                Util.PlaySound("Play_Blastoise_Gmax_Footstep", animator.gameObject);
            lastCycle = cycle;
        }
    }
}
