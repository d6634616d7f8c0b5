using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor
{
    /// <summary>
    /// Standing hose: twin jets that follow the aim ray, with an impact effect on near hits.
    /// Normal: ten shots alternating between the two muzzles. Mega: a rooted single stream of
    /// eighteen shots from the back muzzle that reduces damage taken while it lasts.
    /// </summary>
    public sealed class HydroBarrage : WaterState
    {
        private int fired = 0;
        private GameObject leftJet;
        private GameObject rightJet;
        private GameObject impact;
        private Transform leftMuzzle;
        private Transform rightMuzzle;
        private bool mega;
        private bool previousMuteWalk = false;
        private BlastoiseForm form;
        private int ShotCount => mega ? 18 : 10;
        private float ShotInterval => mega ? 0.13176471f : 0.16f;
        private float ExitTime => (mega ? 2.5f : 1.7f) / attackSpeedStat;
        private string Layer => mega ? "FullBody, Override" : "Gesture, Override";

        public override void OnEnter()
        {
            base.OnEnter();
            DiscardUtilityPress();
            // Mega needs both the form and the mega jet prefab; without the prefab a mega body
            // fires the normal barrage.
            mega = BlastoiseForm.IsMegaForm(gameObject) && BlastoiseContent.MegaHydroJet;
            form = GetComponent<BlastoiseForm>();
            // The server alone lowers damage taken; 0.7 means 30% less for as long as the stream
            // lasts.
            if (mega && form && NetworkServer.active) form.DamageTakenMultiplier = 0.7f;
            if (mega && characterMotor)
            {
                // Saved so OnExit restores the motor's own setting instead of forcing it off.
                previousMuteWalk = characterMotor.muteWalkMotion;
                characterMotor.muteWalkMotion = true;
                // Vertical velocity is untouched (gravity, jumps, airborne knockback all work).
                if (isAuthority) characterMotor.velocity = Vector3.up * characterMotor.velocity.y;
            }
            PlayCrossfade(Layer, "HydroBarrageStart", "HydroBarrage.playbackRate",
                0.2f / attackSpeedStat, 0.05f);
        }

        // Instantiate the jet, parent it to the muzzle and play its own particle tree.
        private GameObject StartJet(Transform muzzle)
        {
            GameObject jetPrefab = mega ? BlastoiseContent.MegaHydroJet : BlastoiseContent.HydroJet;
            if (!muzzle || !jetPrefab) return null;

            GameObject jet = Object.Instantiate(jetPrefab, muzzle.position, Util.QuaternionSafeLookRotation(GetAimRay().direction));
            // Unit scale set before parenting with world position kept, so the jet does not take
            // on the muzzle's scale.
            jet.transform.localScale = Vector3.one;
            jet.transform.SetParent(muzzle, true);
            jet.SetActive(true);
            foreach (ParticleSystem system in jet.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle playback stays at normal speed; attack speed only affects the state clock.
                var main = system.main;
                main.simulationSpeed = 1f;
                system.Play(false);
            }
            return jet;
        }

        // Aim each jet separately from its muzzle toward the point under the crosshair.
        private void AimJet(GameObject jet, Transform muzzle)
        {
            if (!jet || !muzzle) return;
            Ray aim = GetAimRay();
            // With nothing hit within 100 units, the jets converge on the point 100 units along
            // the aim.
            Vector3 target = Util.CharacterRaycast(gameObject, aim, out RaycastHit hit, 100f, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore) ? hit.point : aim.GetPoint(100f);
            Vector3 direction = target - muzzle.position;
            // Keep a close target from aiming backwards through the shoulder.
            if (Vector3.Dot(direction, aim.direction) <= 0f) direction = aim.direction;
            jet.transform.SetPositionAndRotation(muzzle.position, Util.QuaternionSafeLookRotation(direction));
        }

        private void UpdateImpact()
        {
            if (!impact) return;
            Ray aim = GetAimRay();
            bool hitGround = Util.CharacterRaycast(gameObject, aim, out RaycastHit hit, 100f, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore);
            // Mega has no right muzzle, so its near-impact distance is measured from the aim
            // origin.
            Vector3 origin = leftMuzzle && rightMuzzle ?
                (leftMuzzle.position + rightMuzzle.position) * 0.5f : aim.origin;
            // The impact effect is shown only for a near hit.
            bool nearImpact = hitGround && Vector3.Distance(origin, hit.point) <= 36f;
            impact.SetActive(nearImpact);
            if (nearImpact)
                impact.transform.SetPositionAndRotation(hit.point, Util.QuaternionSafeLookRotation(hit.normal.sqrMagnitude > 0f ? hit.normal : -aim.direction));
        }

        public override void Update()
        {
            base.Update();
            AimJet(leftJet, leftMuzzle);
            AimJet(rightJet, rightMuzzle);
            UpdateImpact();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            DiscardUtilityPress();
            // Mega only: a fresh Secondary press ends the stream and is claimed, so it starts
            // nothing else.
            if (mega && isAuthority && inputBank && inputBank.skill2.justPressed && !inputBank.skill2.hasPressBeenClaimed)
            {
                inputBank.skill2.hasPressBeenClaimed = true;
                // The owned-state teardown performs the end effects/destruction exactly once.
                outer.SetNextStateToMain();
                return;
            }
            if (mega && isAuthority)
            {
                // Zeroing horizontal velocity every tick keeps the body rooted. An aim close to
                // straight up or down leaves the facing unchanged.
                if (characterMotor) characterMotor.velocity = Vector3.up * characterMotor.velocity.y;
                if (characterDirection)
                {
                    Vector3 aim = GetAimRay().direction; aim.y = 0f;
                    if (aim.sqrMagnitude > 0.0001f) characterDirection.moveVector = aim.normalized;
                }
            }
            // Shot n fires at (0.12 + n × ShotInterval) / attack speed. At attack speed 1, the
            // last normal shot fires at 0.12 + 9 × 0.16 = 1.56s, before the 1.7s exit. The last
            // mega shot fires at 0.12 + 17 × 0.1318 ≈ 2.36s, before the 2.5s exit.
            if (fired < ShotCount && fixedAge >= (0.12f + fired * ShotInterval) / attackSpeedStat)
            {
                // Muzzles, jets and impact are created with the first shot, after the 0.12s
                // windup; until then Update's aim and impact calls return early on null.
                if (fired == 0)
                {
                    if (mega)
                    {
                        // Centred back muzzle; the AimJet raycast gives the crosshair convergence.
                        leftMuzzle = GetModelChildLocator()?.FindChild("MegaMuzzleBack");
                        rightMuzzle = null;
                    }
                    else
                    {
                        leftMuzzle = GetModelChildLocator()?.FindChild("muzzleL");
                        rightMuzzle = GetModelChildLocator()?.FindChild("muzzleR");
                    }
                    leftJet = StartJet(leftMuzzle);
                    rightJet = mega ? null : StartJet(rightMuzzle);
                    impact = Object.Instantiate(mega ? BlastoiseContent.MegaHydroImpact : BlastoiseContent.HydroImpact);
                    UpdateImpact();
                    Util.PlaySound("Play_Blastoise_HydroBarrage_Start", gameObject);
                    Util.PlaySound("Play_Blastoise_HydroBarrage_Loop", gameObject);
                }
                // Normal shots alternate muzzles: even counts fire from the left, odd counts from
                // the right.
                Fire(mega ? 2.1f : 1.5f, mega ? "MegaMuzzleBack" : (fired % 2 == 0 ? "muzzleL" : "muzzleR"), false, mega ? 165.75f : 81.25f, false);
                fired++;
            }
            // The exit waits for every shot to be fired, not only for ExitTime.
            if (isAuthority && fired == ShotCount && fixedAge >= ExitTime)
            {
                outer.SetNextStateToMain();
            }
        }

        private void DiscardUtilityPress()
        {
            // Claim a held utility press so it is not acted on while this state runs.
            if (isAuthority && inputBank && inputBank.skill3.down) inputBank.skill3.hasPressBeenClaimed = true;
        }

        public override void OnExit()
        {
            StopJet(leftJet);
            StopJet(rightJet);
            StopJet(impact);
            Util.PlaySound("Stop_Blastoise_HydroBarrage_Loop", gameObject);
            PlayCrossfade(Layer, "HydroBarrageEnd", "HydroBarrage.playbackRate",
                0.6f / attackSpeedStat, 0.1f);
            // Only mega changed walk muting, so only mega restores it.
            if (mega && characterMotor) characterMotor.muteWalkMotion = previousMuteWalk;
            // Reset to 1 whether or not this state lowered it.
            if (form) form.DamageTakenMultiplier = 1f;
            base.OnExit();
        }

        // Detach, stop emitting, then destroy once the tail has played.
        private static void StopJet(GameObject jet)
        {
            if (!jet) return;
            // Detached so the fading tail stays in place instead of following the model.
            jet.transform.SetParent(null, true);
            foreach (ParticleSystem system in jet.GetComponentsInChildren<ParticleSystem>(true)) system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Object.Destroy(jet, 1.2f);
        }
    }
}
