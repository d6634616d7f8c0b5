/*
 * Plays a cry and then a cannon sound during the character-select intro animation, but only while
 * the mannequin sits under a slot controller that belongs to a local user. LateUpdate works out
 * elapsed intro time from the animator state and fires each sound once per enable. The playing IDs
 * are kept so StopSounds can cut both sounds off when the slot loses its local user, or when the
 * component is disabled or destroyed.
 */
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;

namespace BlastoiseSurvivor
{
    [DisallowMultipleComponent]
    public sealed class BlastoiseMenuSound : MonoBehaviour
    {
        private const float IntroDuration = 3f;
        private const float CryTime = 1.3f;
        private const float CannonsTime = 2f;
        private static readonly int IntroState = Animator.StringToHash("MenuIdleIn");
        [SerializeField] private Animator animator;
        private bool cried;
        private bool fired;
        private uint cryPlayingId;
        private uint cannonsPlayingId;

        internal void Initialize(Animator menuAnimator)
        {
            animator = menuAnimator;
        }

        private void OnEnable()
        {
            // Resetting here lets the intro sounds play again each time the mannequin is
            // re-enabled; StopSounds does not reset these flags, so a stopped intro stays silent
            // until then.
            cried = fired = false;
        }

        private void LateUpdate()
        {
            Transform controllerTransform = transform.parent;
            var controller = controllerTransform ? controllerTransform.GetComponent<SurvivorMannequinSlotController>() : null;
            if (!controller || !controller.isActiveAndEnabled || !controller.networkUser || controller.networkUser.localUser == null)
            {
                StopSounds();
                return;
            }
            if (fired || !animator || !animator.isActiveAndEnabled || !animator.isInitialized)
                return;
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            if (state.shortNameHash != IntroState || animator.IsInTransition(0))
                return;
            // normalizedTime counts clip cycles, so this treats the intro as 3 s long:
            // normalizedTime 0.5 gives 1.5 s, which is past the cry at 1.3 s but short of the
            // cannons at 2 s (normalizedTime about 0.67).
            float elapsed = state.normalizedTime * IntroDuration;
            if (!cried && elapsed >= CryTime)
            {
                cried = true;
                cryPlayingId = Util.PlaySound("Play_Blastoise_Cry", gameObject);
            }
            if (elapsed >= CannonsTime)
            {
                fired = true;
                cannonsPlayingId = Util.PlaySound("Play_Blastoise_Spawn_Cannons", gameObject);
            }
        }

        private void OnDisable()
        {
            StopSounds();
        }

        private void OnDestroy()
        {
            StopSounds();
        }

        private void StopSounds()
        {
            if (cryPlayingId != 0)
                AkSoundEngine.StopPlayingID(cryPlayingId);
            if (cannonsPlayingId != 0)
                AkSoundEngine.StopPlayingID(cannonsPlayingId);
            cryPlayingId = cannonsPlayingId = 0;
        }
    }
}
