/*
 * Loads the companion plug-ins and checks the compatibility layer for the ghost-spectator
 * companion. While it is active, free camera hides the stamina and mushroom groups and forced
 * death is blocked. It stays passive when the companion is disabled, the local player is not
 * passed out, or the scene is Airport. Perma-spectators lose their progress map label.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class GhostSpectatorTests : HostTest
    {
        [Fact]
        public void PassedOutSpectatorHidesStaminaAndBlocksForcedDeath()
        {
            Start("--companions");
            Assert.Contains("GhostSpectator v1.0.0 detected; compatibility mode enabled. Current SpectatorEnabled value=True.", Output.ToString());
            // A passed-out local player with the free camera on activates the layer.
            Run("local Me 0 0 0", "player Ann 0 0 10", "passout Me", "frame F3", "frame x2");
            GUIManager hud = GUIManager.instance;
            Assert.Equal(0f, hud.staminaCanvasGroup.alpha);
            Assert.Equal(0f, hud.mushroomsCanvasGroup.alpha);

            Run("frame Escape", "frame");
            Assert.Equal(1f, hud.staminaCanvasGroup.alpha);
            Assert.Equal(1f, hud.mushroomsCanvasGroup.alpha);
            // Holding Alt+F3 for 200 frames, well past 3 s, still leaves the passed-out player
            // alive.
            Run("frame LeftAlt F3 x200");
            Assert.False(Host.Get("Me").data.dead);
        }

        [Theory]
        [InlineData(false, true, "")]
        [InlineData(true, false, "")]
        [InlineData(true, true, "Airport")]
        public void PassiveUnlessEnabledPassedOutAndOutOfTheAirport(bool enabled, bool passedOut, string scene)
        {
            // The companion's own config file turns it off for the first case.
            if (!enabled)
            {
                File.WriteAllText(Path.Combine(ConfigDir, "ExampleModder.GhostSpectator.cfg"), "[Spectator]\nEnabled = false\n");
            }
            Start("--companions");
            if (scene.Length > 0) Run("scene " + scene);
            Run("local Me 0 0 0", "player Ann 0 0 10", passedOut ? "passout Me" : "", "frame F3", "frame x2");
            // In every passive case the integration is inactive, both HUD groups stay at alpha 1,
            // and forced death works.
            Assert.False(Plugin.GsIntegration.IsActive);
            Assert.Equal(1f, GUIManager.instance.staminaCanvasGroup.alpha);
            Assert.Equal(1f, GUIManager.instance.mushroomsCanvasGroup.alpha);

            Run("frame Escape", "frame", "frame LeftAlt F3 x200");
            Assert.True(Host.Get("Me").data.dead);
        }

        [Fact]
        public void PermaSpectatorsLoseTheirRosterLabel()
        {
            Start("--companions");
            // The local player counts by its own state, not by the property.
            Run("local Me 0 0 0", "player Ann 0 10 10", "spectator Me", "frame x3");
            Assert.True(Label("Me").activeSelf);

            Run("spectator Ann", "frame");
            // Another player marked as spectator loses their label. The local player loses theirs
            // once passed out.
            Assert.False(Label("Ann").activeSelf);
            Run("passout Me", "frame");
            Assert.False(Label("Me").activeSelf);
        }

        /// <summary>
        /// Labels are children of ProgressMap named "Label_" plus the player name.
        /// </summary>
        private static GameObject Label(string name) => GameObject.Find("ProgressMap").transform.Find("Label_" + name).gameObject;
    }
}
