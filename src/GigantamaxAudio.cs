/*
 * Plays a Wwise sound event on a temporary GameObject that removes itself. Play creates the object
 * at a position, optionally parents it, posts the event and skips ahead by the time already
 * elapsed. It also schedules the object's destruction and returns null when nothing should play.
 * Fade posts a stop event before destroying the object, a scene change destroys it, and OnDisable
 * stops the playing instance.
 */
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BlastoiseSurvivor {
    internal sealed class GigantamaxAudio : MonoBehaviour {
        internal const string TurretBig = "Play_Blastoise_Gmax_TurretBig";
        internal const string TurretSmall = "Play_Blastoise_Gmax_TurretSmall";
        internal const string TurretImpact = "Play_Blastoise_Gmax_TurretImpact";
        internal const string CannonadePrime = "Play_Blastoise_Gmax_CannonadePrime", CannonadeCoreCharge = "Play_Blastoise_Gmax_CannonadeCoreCharge", CannonadeCoreShot = "Play_Blastoise_Gmax_CannonadeCoreShot", CannonadeBlast = "Play_Blastoise_Gmax_CannonadeBlast", SlamRoar = "Play_Blastoise_Gmax_SlamRoar", SlamImpact = "Play_Blastoise_Gmax_SlamImpact";
        internal const string MortarCharge = "Play_Blastoise_Gmax_MortarCharge", MortarStopCharge = "Stop_Blastoise_Gmax_MortarCharge", MortarFire = "Play_Blastoise_Gmax_MortarFire", MortarImpact = "Play_Blastoise_Gmax_MortarImpact";
        internal const string Return = "Play_Blastoise_Gmax_Return", Evolve = "Play_Blastoise_Gmax_Evolve", StopEvolve = "Stop_Blastoise_Gmax_Evolve";
        /// <summary>
        /// 0 means no sound instance was started.
        /// </summary>
        uint playingId;

        internal static GigantamaxAudio Play(string sound, Vector3 position, float duration, Transform parent = null, float elapsed = 0f) {
            // Nothing plays in batch mode, when elapsed has already reached duration, or when the
            // sound engine is not initialized.
            if (Application.isBatchMode || elapsed >= duration || !AkSoundEngine.IsInitialized()) return null;
            var root = new GameObject("BlastoiseGmaxAudio");
            root.transform.position = position;
            if (parent) root.transform.SetParent(parent, true);
            var audio = root.AddComponent<GigantamaxAudio>();
            audio.playingId = Util.PlaySound(sound, root);
            // The seek happens only when the event started and at least 20 ms have passed; the
            // offset is given in whole milliseconds.
            if (audio.playingId != 0 && elapsed >= 0.02f) AkSoundEngine.SeekOnEvent(sound, root, Mathf.FloorToInt(elapsed * 1000f), false, audio.playingId);
            // A failed start is destroyed at once; otherwise a duration of 2 s keeps the object
            // for 2.25 s.
            Destroy(root, audio.playingId == 0 ? 0f : duration + 0.25f);
            return audio;
        }

        internal void Finish() { Destroy(gameObject); }
        internal void Fade(string stopSound) {
            if (playingId != 0 && AkSoundEngine.IsInitialized()) Util.PlaySound(stopSound, gameObject);
            // The 0.15 s delay lets the stop event take effect before OnDisable stops the playing
            // ID outright.
            Destroy(gameObject, 0.15f);
        }
        void OnEnable() { SceneManager.activeSceneChanged += OnSceneChanged; }
        void OnSceneChanged(Scene previous, Scene current) { Finish(); }
        void OnDisable() {
            SceneManager.activeSceneChanged -= OnSceneChanged;
            if (playingId != 0 && AkSoundEngine.IsInitialized()) AkSoundEngine.StopPlayingID(playingId);
            playingId = 0;
        }
    }
}
