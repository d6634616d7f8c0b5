/*
 * Plays delayed cannonade effects as if they had started on time: each behaviour reads the spawn
 * time stored in the effect data's genericFloat, measures its age against GigantamaxSession.Now,
 * fast-forwards its particle systems by that age and schedules destruction at the end of a fixed
 * lifetime. The flash also plays a sound and, while its owner's cannonade runs, tells the owner's
 * artillery controller to recoil.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor
{
	public sealed class GigantamaxCannonadeFlash : MonoBehaviour
	{
		void Start()
		{
			EffectComponent effect = GetComponent<EffectComponent>(); if (!effect)
				return; EffectData data = effect.effectData;
			float age = Mathf.Max(0f, (float)(GigantamaxSession.Now - data.genericFloat)); if (data.genericUInt >= 9 && data.genericUInt < 15) GigantamaxAudio.Play(GigantamaxAudio.TurretBig, data.origin, 0.7f, null, age);
			// A flash older than its 0.4 second lifetime is removed after the sound but skips
			// recoil and particles; an age of 0.25 leaves 0.15 seconds of life.
			if (age >= 0.4f) { Destroy(gameObject); return; }
			CharacterBody owner = data.rootObject ? data.rootObject.GetComponent<CharacterBody>() : null;
			if (owner && data.genericUInt >= 9 && data.genericUInt < 15 && GigantamaxCannonade.Running(owner)) owner.GetComponent<GigantamaxArtilleryController>()?.CannonadeRecoil((int)data.genericUInt);
			foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true)) { system.Simulate(age, false, true, true); system.Play(false); }
			Destroy(gameObject, 0.4f - age);
		}
	}

	public sealed class GigantamaxCannonadeEffect : MonoBehaviour
	{
		void Start()
		{
			EffectComponent effect = GetComponent<EffectComponent>();
			float age = effect ? Mathf.Max(0f, (float)(GigantamaxSession.Now - effect.effectData.genericFloat)) : 0f;
			if (age >= 2.9f) { Destroy(gameObject); return; }
			foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true)) { system.Simulate(age, false, true, true); system.Play(false); }
			foreach (Animation animation in GetComponentsInChildren<Animation>(true))
				if (animation.clip && animation[animation.clip.name] != null) { animation.Play(); animation[animation.clip.name].time = age; animation.Sample(); }
			Destroy(gameObject, 2.9f - age);
		}
	}
}
