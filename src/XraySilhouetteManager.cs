/*
 * Keeps one CharacterXraySilhouette per non-bot character, keyed by instance id, and drives all of
 * them from LateUpdate. Each frame it first registers any new characters found in
 * Character.AllCharacters, then either hides every silhouette or updates each one against the
 * camera. A silhouette is destroyed and dropped when it reports ShouldRemove, when its character
 * is unregistered, when a scene loads, or on Dispose. The constructor subscribes to sceneLoaded,
 * and only Dispose unsubscribes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakSpectatorMode
{
    /// Owns one silhouette per character and keeps it refreshed.
    internal sealed class XraySilhouetteManager
    {
        private readonly Dictionary<int, CharacterXraySilhouette> _silhouettes = new Dictionary<int, CharacterXraySilhouette>();
        /// <summary>
        /// Reused snapshot of the keys, so entries can be removed during the loop without changing
        /// the dictionary being enumerated.
        /// </summary>
        private readonly List<int> _keyBuffer = new List<int>();
        private float _nextCheckTime;
        /// <summary>
        /// True while silhouettes are shown, so the hide pass runs once when showing stops rather
        /// than every frame.
        /// </summary>
        private bool _running;

        internal XraySilhouetteManager()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        internal void Dispose()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            ClearAll();
        }

        internal void RegisterCharacter(Character character)
        {
            if (character == null || character.isBot) return;
            int key = character.GetInstanceID();
            // Duplicate registrations are ignored, so repeated calls are harmless.
            if (_silhouettes.ContainsKey(key)) return;
            _silhouettes.Add(key, new CharacterXraySilhouette(character));
        }

        internal void UnregisterCharacter(Character character)
        {
            if (character == null) return;
            int key = character.GetInstanceID();
            CharacterXraySilhouette sil;
            if (_silhouettes.TryGetValue(key, out sil))
            {
                sil.Destroy();
                _silhouettes.Remove(key);
            }
        }

        internal void LateUpdate(bool spectatorActive)
        {
            EnsureAllCharactersRegistered();

            Camera cam = GetCamera();
            if (!spectatorActive || !Configuration.ShowXraySilhouette || cam == null)
            {
                // Any one cause hides the silhouettes: spectating ended, the setting turned off,
                // or no camera.
                if (_running) { SetAllVisible(false); _running = false; }
                return;
            }
            _running = true;

            // With an interval of 0.25 and a time of 10.0, this frame checks occlusion and the
            // next due time becomes 10.25; frames in between pass false.
            bool occlusionDue = Time.time >= _nextCheckTime;
            if (occlusionDue) _nextCheckTime = Time.time + Configuration.XrayOcclusionCheckInterval;

            _keyBuffer.Clear();
            _keyBuffer.AddRange(_silhouettes.Keys);
            foreach (int key in _keyBuffer)
            {
                CharacterXraySilhouette sil = _silhouettes[key];
                if (sil.ShouldRemove())
                {
                    sil.Destroy();
                    _silhouettes.Remove(key);
                    continue;
                }
                sil.Update(cam, occlusionDue);
            }
        }

        private void EnsureAllCharactersRegistered()
        {
            foreach (Character c in Character.AllCharacters)
            {
                if (c != null && !c.isBot && !_silhouettes.ContainsKey(c.GetInstanceID()))
                    RegisterCharacter(c);
            }
        }

        private void SetAllVisible(bool visible)
        {
            foreach (CharacterXraySilhouette sil in _silhouettes.Values)
                sil.SetVisible(visible);
        }

        private void ClearAll()
        {
            foreach (CharacterXraySilhouette sil in _silhouettes.Values)
                sil.Destroy();
            _silhouettes.Clear();
        }

        /// <summary>
        /// Cleared silhouettes are rebuilt by the next LateUpdate's registration pass.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) { ClearAll(); }

        private static Camera GetCamera()
        {
            if (MainCamera.instance != null && MainCamera.instance.cam != null) return MainCamera.instance.cam;
            // Falls back to Unity's main camera when the game's camera is absent; it may also be
            // null.
            return Camera.main;
        }
    }
}
