// Stand-in for the stats plug-in: teammates' stamina bars by distance with inventory slots, timer/height/level and map readouts, and stamina-bar info, each by its own setting.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PeakStatsEx.MonoBehaviours;
using TMPro;
using UnityEngine;

namespace PeakStatsEx
{
    [BepInPlugin("ExampleModder.PeakStatsEx", "PeakStatsEx", "1.2.1")]
    public sealed class PeakStatsExPlugin : BaseUnityPlugin
    {
        private Harmony _harmony;
        private GameObject _hud;

        private void Awake()
        {
            PluginConfig.Bind(Config);
            _harmony = new Harmony("ExampleModder.PeakStatsEx");
            _harmony.Patch(AccessTools.Method(typeof(StaminaBar), "Update"), postfix: new HarmonyMethod(AccessTools.Method(typeof(StaminaInfo), nameof(StaminaInfo.Postfix))));
            _hud = new GameObject("PeakStatsExHud", typeof(RectTransform), typeof(Canvas));
            Object.DontDestroyOnLoad(_hud);
            _hud.AddComponent<ProximityStaminaManager>();
            _hud.AddComponent<TimerHeightStats>();
            _hud.AddComponent<MapStats>();
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
            if (_hud != null) Object.Destroy(_hud);
        }
    }

    public static class PluginConfig
    {
        // Distance in world units within which a teammate's stamina bar shows.
        public static ConfigEntry<float> TeammateStaminaBarProximity { get; private set; }
        public static ConfigEntry<bool> DisplayTimer { get; private set; }
        public static ConfigEntry<bool> DisplayHeight { get; private set; }
        public static ConfigEntry<bool> DisplayLevel { get; private set; }
        public static ConfigEntry<bool> DisplayBiomes { get; private set; }
        public static ConfigEntry<bool> DisplayDayNightCountdown { get; private set; }
        public static ConfigEntry<bool> DisplayFog { get; private set; }
        public static ConfigEntry<bool> DisplayLava { get; private set; }
        public static ConfigEntry<bool> DisplayMapSeed { get; private set; }
        public static ConfigEntry<bool> ShowInventorySlots { get; private set; }
        public static ConfigEntry<bool> ShowStaminaInfo { get; private set; }
        public static ConfigEntry<bool> StaminaInfoShowAfflictionCountdown { get; private set; }

        internal static void Bind(ConfigFile config)
        {
            TeammateStaminaBarProximity = config.Bind("Stamina", "TeammateStaminaBarProximity", 10f, "Teammates within this distance show a stamina bar.");
            ShowInventorySlots = config.Bind("Stamina", "ShowInventorySlots", false, "Show the teammates' inventory slots on their bars.");
            ShowStaminaInfo = config.Bind("Stamina", "ShowStaminaInfo", true, "Show stamina numbers on the stamina bar.");
            StaminaInfoShowAfflictionCountdown = config.Bind("Stamina", "StaminaInfoShowAfflictionCountdown", true, "Show the affliction countdown on the stamina bar.");
            DisplayTimer = config.Bind("Display", "DisplayTimer", true, "Show the run timer.");
            DisplayHeight = config.Bind("Display", "DisplayHeight", true, "Show the local player's height.");
            DisplayLevel = config.Bind("Display", "DisplayLevel", true, "Show the level.");
            DisplayBiomes = config.Bind("Display", "DisplayBiomes", true, "Show the biomes.");
            DisplayDayNightCountdown = config.Bind("Display", "DisplayDayNightCountdown", true, "Show the day/night countdown.");
            DisplayFog = config.Bind("Display", "DisplayFog", true, "Show the fog height.");
            DisplayLava = config.Bind("Display", "DisplayLava", true, "Show the lava height.");
            DisplayMapSeed = config.Bind("Display", "DisplayMapSeed", true, "Show the map seed.");
        }

        // A text child of the parent, made once.
        internal static TextMeshProUGUI Text(Transform parent, string name)
        {
            Transform found = parent.Find(name);
            if (found != null) return found.GetComponent<TextMeshProUGUI>();
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<TextMeshProUGUI>();
        }

        internal static void Show(TextMeshProUGUI text, bool visible, string value)
        {
            text.gameObject.SetActive(visible);
            if (visible) text.text = value;
        }
    }

    // The stamina-bar readouts that the plug-in adds to the game's own stamina bar.
    internal static class StaminaInfo
    {
        internal static void Postfix(StaminaBar __instance)
        {
            PluginConfig.Show(PluginConfig.Text(__instance.transform, "StaminaInfo"), PluginConfig.ShowStaminaInfo.Value, Mathf.RoundToInt(__instance.stamina * 100f) + "%");
            // The affliction countdown in this stub is always the fixed text "0s", unlike the
            // plug-in, whose setting describes a countdown of the local player's afflictions.
            PluginConfig.Show(PluginConfig.Text(__instance.transform, "AfflictionCountdown"), PluginConfig.StaminaInfoShowAfflictionCountdown.Value, "0s");
        }
    }
}

namespace PeakStatsEx.MonoBehaviours
{
    public sealed class ProximityStaminaManager : MonoBehaviour
    {
        public Dictionary<Character, CharacterStaminaBar> staminaBars = new Dictionary<Character, CharacterStaminaBar>();

        // A bar for each other character, on while it is within TeammateStaminaBarProximity of the local player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            Character local = Character.localCharacter;
            foreach (Character character in Character.AllCharacters)
            {
                if (character != local && !staminaBars.ContainsKey(character)) staminaBars[character] = CharacterStaminaBar.Create(transform, character);
            }
            foreach (KeyValuePair<Character, CharacterStaminaBar> pair in new List<KeyValuePair<Character, CharacterStaminaBar>>(staminaBars))
            {
                if (pair.Key == null)
                {
                    if (pair.Value != null) Destroy(pair.Value.gameObject);
                    staminaBars.Remove(pair.Key);
                    continue;
                }
                bool near = local != null && Vector3.Distance(local.Center, pair.Key.Center) <= PluginConfig.TeammateStaminaBarProximity.Value;
                pair.Value.isEnabled = near;
                if (pair.Value.gameObject.activeSelf != near) pair.Value.gameObject.SetActive(near);
            }
        }
    }

    public sealed class CharacterStaminaBar : MonoBehaviour
    {
        public bool isEnabled;
        public Coroutine animateDisableCoroutine;
        public List<InventorySlotUI> inventorySlotUIs = new List<InventorySlotUI>();
        public List<InventorySlotUI> backpackSlotUIs = new List<InventorySlotUI>();
        public InventorySlotUI heldItemSlot;

        public Character ObservedCharacter { get; private set; }

        internal static CharacterStaminaBar Create(Transform parent, Character character)
        {
            GameObject go = new GameObject("StaminaBar_" + character.characterName, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            CharacterStaminaBar bar = go.AddComponent<CharacterStaminaBar>();
            bar.ObservedCharacter = character;
            for (int i = 0; i < 3; i++) bar.inventorySlotUIs.Add(InventorySlotUI.Create(go.transform, "Slot" + i));
            bar.backpackSlotUIs.Add(InventorySlotUI.Create(go.transform, "BackpackSlot"));
            bar.heldItemSlot = InventorySlotUI.Create(go.transform, "HeldItemSlot");
            go.SetActive(false);
            return bar;
        }

        // Shows and fills the slots while ShowInventorySlots is true; otherwise they are left as they are.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!PluginConfig.ShowInventorySlots.Value) return;
            foreach (InventorySlotUI slot in inventorySlotUIs) slot.Fill();
            foreach (InventorySlotUI slot in backpackSlotUIs) slot.Fill();
            heldItemSlot.Fill();
        }
    }

    public sealed class InventorySlotUI : MonoBehaviour
    {
        private TextMeshProUGUI _text;

        internal static InventorySlotUI Create(Transform parent, string name)
        {
            InventorySlotUI slot = PluginConfig.Text(parent, name).gameObject.AddComponent<InventorySlotUI>();
            slot._text = slot.GetComponent<TextMeshProUGUI>();
            slot.gameObject.SetActive(false);
            return slot;
        }

        internal void Fill()
        {
            gameObject.SetActive(true);
            // In this stub a filled slot shows only its own object name, such as "Slot0" or
            // "HeldItemSlot", never the teammate's item in that slot.
            _text.text = name;
        }

        // Empties the slot and hides it.
        public void Clear()
        {
            _text.text = string.Empty;
            gameObject.SetActive(false);
        }
    }

    public sealed class TimerHeightStats : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            Character local = Character.localCharacter;
            // The timer here is Time.time, the seconds since the game started. The setting
            // describes a run timer, which this stub does not track.
            PluginConfig.Show(PluginConfig.Text(transform, "Timer"), PluginConfig.DisplayTimer.Value, Time.time.ToString("0.0") + "s");
            PluginConfig.Show(PluginConfig.Text(transform, "Height"), PluginConfig.DisplayHeight.Value, (local != null ? Mathf.RoundToInt(local.refs.stats.heightInMeters) : 0) + "m");
            // The level readout in this stub is always the fixed text "Level 1", whatever level is
            // being played.
            PluginConfig.Show(PluginConfig.Text(transform, "Level"), PluginConfig.DisplayLevel.Value, "Level 1");
        }
    }

    public sealed class MapStats : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            // Every map readout below is a fixed text in this stub, such as "Shore" or "Seed 1",
            // so none of them follow the map that is loaded.
            PluginConfig.Show(PluginConfig.Text(transform, "Biomes"), PluginConfig.DisplayBiomes.Value, "Shore");
            PluginConfig.Show(PluginConfig.Text(transform, "DayNight"), PluginConfig.DisplayDayNightCountdown.Value, "Night in 300s");
            PluginConfig.Show(PluginConfig.Text(transform, "Fog"), PluginConfig.DisplayFog.Value, "Fog 0m");
            PluginConfig.Show(PluginConfig.Text(transform, "Lava"), PluginConfig.DisplayLava.Value, "Lava 0m");
            PluginConfig.Show(PluginConfig.Text(transform, "Seed"), PluginConfig.DisplayMapSeed.Value, "Seed 1");
        }
    }
}
