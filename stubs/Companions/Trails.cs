// Stand-in for the trail plug-in: a trail per character, shown while Patching.PlayerVisualUpdatePatch.ShowTrails is true; its own key flips it.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace PEAKTrails
{
    [BepInPlugin("ExampleModder.PEAKTrails", "PEAKTrails", "1.1.3")]
    public sealed class TrailsPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<KeyCode> ToggleKey;

        private void Awake()
        {
            ToggleKey = Config.Bind("Controls", "Toggle Trails", KeyCode.T, "Show or hide the players' trails.");
        }

        private void Update() => Patching.PlayerVisualUpdatePatch.UpdateLocalTrailControls();

        private void LateUpdate() => Patching.PlayerVisualUpdatePatch.ApplyTrails();
    }

    public static class Patching
    {
        public static class PlayerVisualUpdatePatch
        {
            public static bool ShowTrails;

            // The local player's control: the toggle key flips the trails.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void UpdateLocalTrailControls()
            {
                if (Input.GetKeyDown(TrailsPlugin.ToggleKey.Value)) ShowTrails = !ShowTrails;
            }

            // Every character's trail is enabled exactly when ShowTrails is true.
            internal static void ApplyTrails()
            {
                foreach (Character character in Character.AllCharacters)
                {
                    TrailRenderer trail = character.GetComponentInChildren<TrailRenderer>(true);
                    if (trail == null)
                    {
                        GameObject holder = new GameObject("Trail");
                        holder.transform.SetParent(character.transform, false);
                        holder.transform.localPosition = Vector3.up;
                        trail = holder.AddComponent<TrailRenderer>();
                    }
                    trail.enabled = ShowTrails;
                }
            }
        }
    }
}
