// Stand-in for the player-distance plug-in: an overlay canvas with each other player's distance, kept up every frame.
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;

namespace BetterPlayerDistance
{
    [BepInPlugin("com.AiAe.betterplayerdistance", "BetterPlayerDistance", "2.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static OverlayManager Overlay;

        private void Awake() => Overlay = new OverlayManager();

        private void LateUpdate() => Overlay.Refresh();

        private void OnDestroy() => Overlay.Dispose();
    }

    public sealed class OverlayManager
    {
        private readonly Canvas _canvas;
        private readonly Dictionary<Character, TextMeshProUGUI> _texts = new Dictionary<Character, TextMeshProUGUI>();

        internal OverlayManager()
        {
            GameObject root = new GameObject("BetterPlayerDistanceCanvas", typeof(RectTransform));
            Object.DontDestroyOnLoad(root);
            _canvas = root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 500;
        }

        // A text per other player, at its head on screen, with its distance from the local player in game metres.
        internal void Refresh()
        {
            Character local = Character.localCharacter;
            Camera cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            foreach (Character character in Character.AllCharacters)
            {
                if (character == local) continue;
                if (!_texts.TryGetValue(character, out TextMeshProUGUI text))
                {
                    GameObject go = new GameObject("Distance_" + character.characterName, typeof(RectTransform));
                    go.transform.SetParent(_canvas.transform, false);
                    _texts[character] = text = go.AddComponent<TextMeshProUGUI>();
                    text.fontSize = 18f;
                    text.alignment = TextAlignmentOptions.Center;
                }
                float metres = local != null ? Vector3.Distance(local.Center, character.Center) * CharacterStats.unitsToMeters : 0f;
                text.text = character.characterName + " " + Mathf.RoundToInt(metres) + "m";
                if (cam != null) text.transform.position = cam.WorldToScreenPoint(character.Head);
            }
            foreach (Character gone in new List<Character>(_texts.Keys))
            {
                if (gone != null) continue;
                if (_texts[gone] != null) Object.Destroy(_texts[gone].gameObject);
                _texts.Remove(gone);
            }
        }

        internal void Dispose()
        {
            if (_canvas != null) Object.Destroy(_canvas.gameObject);
        }
    }
}
