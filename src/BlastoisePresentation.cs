/*
 * Keeps the model animator's inCombat bool in step with the body's combat state every frame. The
 * animator, and whether it declares that parameter, are looked up once per model transform, so a
 * model swap triggers a new lookup.
 */
using RoR2;
using UnityEngine;

namespace BlastoiseSurvivor
{
    public sealed class BlastoisePresentation : MonoBehaviour
    {
        private static readonly int InCombat = Animator.StringToHash("inCombat");
        private CharacterBody body;
        private ModelLocator modelLocator;
        private Transform resolvedFor;
        private Animator animator;
        private bool hasParameter;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            modelLocator = GetComponent<ModelLocator>();
        }

        private void Update()
        {
            if (!body || !modelLocator)
                return;
            Transform model = modelLocator.modelTransform;
            if (!model)
                return;
            // Resolve runs only when the model transform changes; an animator with no controller
            // leaves hasParameter false until a different model appears.
            if (model != resolvedFor)
                Resolve(model);
            if (!hasParameter)
                return;
            animator.SetBool(InCombat, !body.outOfCombat);
        }

        private void Resolve(Transform model)
        {
            resolvedFor = model;
            animator = model.GetComponent<Animator>();
            hasParameter = false;
            if (!animator || !animator.runtimeAnimatorController)
                return;
            // Only a Bool parameter with the matching hash counts, so SetBool is never called on a
            // controller that lacks it.
            foreach (AnimatorControllerParameter parameter in animator.parameters)
                if (parameter.nameHash == InCombat && parameter.type == AnimatorControllerParameterType.Bool)
                {
                    hasParameter = true;
                    return;
                }
        }
    }
}
