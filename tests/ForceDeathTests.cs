/*
 * Checks that holding Alt+F3 forces the local player's death. It covers the warning overlay and
 * its countdown, restarting the count on release, the cases where nothing happens, counting in
 * real time, and the Chinese warning text.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class ForceDeathTests : HostTest
    {
        /// <summary>
        /// The warning is found by name on every access, so it is null when it was never created.
        /// </summary>
        private static GameObject Warning => GameObject.Find("PeakSpectatorForceDeathWarning");

        private static string WarningText => Warning.GetComponentInChildren<TextMeshProUGUI>(true).text;

        [Fact]
        public void HoldingAltF3ThreeSecondsKillsTheLocalPlayer()
        {
            Start();
            Run("local Me 0 0 0", "frame LeftAlt F3 x90");
            Assert.Equal(1200, Warning.GetComponent<Canvas>().sortingOrder);
            Assert.Equal(1f, Warning.GetComponent<CanvasGroup>().alpha);
            // 90 frames read as 1.5 of 3.0 s, so each frame counts 1/60 s.
            Assert.Equal("Warning: keep holding Alt+F3 to force death\n1.5/3.0s", WarningText);

            // 190 frames in total exceed the 3 s. The player dies and the free camera is off.
            Run("frame LeftAlt F3 x100");
            Assert.True(Host.Get("Me").data.dead);
            Assert.False(Plugin.CameraController.IsActive);
        }

        [Fact]
        public void ReleasingEitherKeyEarlyStartsTheCountAgain()
        {
            Start();
            Run("local Me 0 0 0", "frame LeftAlt F3 x120", "frame x60");
            // After 120 held frames, releasing for 60 frames fades the warning to alpha 0.
            Assert.Equal(0f, Warning.GetComponent<CanvasGroup>().alpha);
            // Releasing Alt alone also restarts the count, so the last 120 frames read 2.0 s, not
            // a death at 4.0 s.
            Run("frame LeftAlt F3 x120", "frame F3 x60", "frame LeftAlt F3 x120");
            Assert.False(Host.Get("Me").data.dead);
            Assert.Equal("Warning: keep holding Alt+F3 to force death\n2.0/3.0s", WarningText);
        }

        [Fact]
        public void NothingHappensWithoutALivingLocalPlayerOrWhileGhostSpectating()
        {
            Start("--companions");
            // No warning is created before the local player exists or after they are dead.
            Run("frame LeftAlt F3 x200", "local Me 0 0 0", "kill Me", "frame LeftAlt F3 x200");
            Assert.Null(Warning);

            Host.Dispose();
            Start("--companions");
            Run("local Me 0 0 0", "passout Me", "frame LeftAlt F3 x200");
            Assert.Null(Warning);
            Assert.False(Host.Get("Me").data.dead);
        }

        [Fact]
        public void RightAltCountsInRealTimeAndTheTextFollowsAChineseGame()
        {
            Start("--language", "SimplifiedChinese");
            // With timeScale at 0, the count still reaches 1.5 s after 90 frames, so it runs on
            // unscaled time.
            Time.timeScale = 0f;
            Run("local Me 0 0 0", "frame RightAlt F3 x90");
            Assert.Equal("警告：继续按住 Alt+F3 将强制死亡\n1.5/3.0s", WarningText);
            Run("frame RightAlt F3 x100");
            Assert.True(Host.Get("Me").data.dead);
            Assert.False(Plugin.CameraController.IsActive);
        }
    }
}
