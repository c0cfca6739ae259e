// Stand-in for the roster plug-in: an altitude bar on the left of the screen with a label per character at its altitude.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SummitRoster
{
    [BepInPlugin("ExampleModder.SummitRoster", "SummitRoster", "1.0.0")]
    public sealed class SummitRosterPlugin : BaseUnityPlugin
    {
        private void Awake() => gameObject.AddComponent<SummitRoster>();
    }

    public sealed class SummitRoster : MonoBehaviour
    {
        private const float BarX = 40f;
        private const float BarHeight = 600f;
        private const float PeakMeters = 1920f;

        public static SummitRoster Instance;
        public Dictionary<Character, GameObject> characterLabels = new Dictionary<Character, GameObject>();
        private RectTransform _canvas;

        private void Awake() => Instance = this;

        // Builds the canvas once, then keeps a label per character at its altitude along the bar.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (_canvas == null) Build();
            foreach (Character character in Character.AllCharacters)
            {
                if (!characterLabels.TryGetValue(character, out GameObject label)) characterLabels[character] = label = MakeLabel(character);
                float metres = character.refs.stats.heightInMeters;
                RectTransform rect = (RectTransform)label.transform;
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, AltitudeToY(metres));
                label.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = character.characterName + " " + Mathf.RoundToInt(metres) + "m";
            }
            foreach (Character gone in new List<Character>(characterLabels.Keys))
            {
                if (gone != null) continue;
                Destroy(characterLabels[gone]);
                characterLabels.Remove(gone);
            }
        }

        private static float AltitudeToY(float metres) => Mathf.Lerp(-BarHeight * 0.5f, BarHeight * 0.5f, metres / PeakMeters);

        private void Build()
        {
            GameObject canvas = new GameObject("ProgressMap", typeof(RectTransform), typeof(Canvas));
            canvas.transform.SetParent(transform, false);
            _canvas = (RectTransform)canvas.transform;
            Rect("AltitudeBar", new Vector2(BarX, 0f), new Vector2(8f, BarHeight)).gameObject.AddComponent<Image>();
            TextMeshProUGUI peak = Rect("PeakText", new Vector2(BarX, BarHeight * 0.5f + 20f), new Vector2(80f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
            peak.text = "PEAK";
            for (int i = 0; i <= 4; i++) Rect("Tick", new Vector2(BarX, AltitudeToY(i * PeakMeters / 4f)), new Vector2(16f, 2f)).gameObject.AddComponent<Image>();
        }

        // A child of the canvas anchored at the left middle of the screen.
        private RectTransform Rect(string name, Vector2 position, Vector2 size, Transform parent = null)
        {
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent != null ? parent : _canvas, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        // Label_<nickname>: a marker on the bar and the name with its altitude to its right.
        private GameObject MakeLabel(Character character)
        {
            RectTransform label = Rect("Label_" + character.refs.view.Owner.NickName, new Vector2(BarX, 0f), new Vector2(200f, 24f));
            RectTransform marker = Rect("Marker", Vector2.zero, new Vector2(12f, 4f), label);
            marker.gameObject.AddComponent<Image>().color = character.refs.customization.PlayerColor;
            RectTransform textRect = Rect("Text", new Vector2(16f, 0f), new Vector2(180f, 24f), label);
            textRect.pivot = new Vector2(0f, 0.5f);
            TextMeshProUGUI text = textRect.gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = 18f;
            text.alignment = TextAlignmentOptions.Left;
            return label.gameObject;
        }
    }
}
