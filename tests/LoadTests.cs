/*
 * Starts the plug-in and checks that every config entry was written to the file. It then turns on
 * the free camera, quits, and checks that the overlay is gone, the HUD is back and the game's HUD
 * code runs unpatched.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class LoadTests : HostTest
    {
        [Fact]
        public void LoadsThenUnloadsEverything()
        {
            Start();
            Assert.Contains("[Info   :PeakSpectatorMode] PeakSpectatorMode v1.2.2 loaded.", Output.ToString());
            string cfg = File.ReadAllText(ConfigPath);
            // Reflection collects every non-public static config entry field, so adding an entry
            // changes the expected count of 26.
            FieldInfo[] entries = typeof(Configuration).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)).ToArray();
            Assert.Equal(26, entries.Length);
            foreach (FieldInfo field in entries)
            {
                ConfigEntryBase entry = (ConfigEntryBase)field.GetValue(null);
                Assert.Contains("[" + entry.Definition.Section + "]", cfg);
                // Each entry's section header and its key with its serialized value must appear in
                // the file.
                Assert.Contains(entry.Definition.Key + " = " + entry.GetSerializedValue(), cfg);
            }
            Run("local Me 0 0 0", "player Ann 0 0 12", "frame F3", "frame x10");
            Assert.True(Plugin.CameraController.IsActive);
            Assert.NotNull(GameObject.Find("PeakSpectatorOverlayCanvas"));
            Assert.False(GUIManager.instance.reticleDefault.activeSelf);

            // quit unloads the plug-in.
            Run("quit");
            Assert.Null(GameObject.Find("PeakSpectatorOverlayCanvas"));
            Assert.True(GUIManager.instance.reticleDefault.activeSelf);
            // Unpatched, GUIManager.UpdateItems runs its own body even while the controller would hide the HUD.
            Plugin.CameraController.SetActive(true);
            GUIManager.instance.items[0].gameObject.SetActive(false);
            // A bare frame with no keys and zero mouse and scroll is enough for the game's update
            // to show the item again.
            Engine.Frame(new KeyCode[0], Vector2.zero, Vector2.zero);
            Assert.True(GUIManager.instance.items[0].gameObject.activeSelf);
        }
    }
}
