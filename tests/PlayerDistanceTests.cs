/*
 * Loads the companion plug-ins and checks that the free camera turns off the player-distance
 * canvas with Canvas.enabled and puts back the saved value on Escape.
 */
using UnityEngine;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class PlayerDistanceTests : HostTest
    {
        private static Canvas Canvas => GameObject.Find("BetterPlayerDistanceCanvas").GetComponent<Canvas>();

        [Fact]
        public void FreeCameraDisablesTheDistanceCanvas()
        {
            Start("--companions");
            Assert.Contains("BetterPlayerDistance v2.0.0 detected; BPD2 compatibility enabled (Canvas.enabled switching mode).", Output.ToString());
            // A frame runs before F3, presumably so the companion's canvas exists before it is
            // disabled.
            Run("local Me 0 0 0", "player Ann 0 0 10", "frame", "frame F3");
            Assert.False(Canvas.enabled);
            Assert.Contains("[BPD2 Compat] Temporarily disabled BPD2 Canvas (saved enabled=True)", Output.ToString());

            Run("frame Escape");
            Assert.True(Canvas.enabled);
        }

        [Fact]
        public void RestoreKeepsACanvasTheUserHadTurnedOff()
        {
            Start("--companions");
            Run("local Me 0 0 0", "player Ann 0 0 10", "frame");
            // The user turns the canvas off first, so the saved value is false and Escape leaves
            // it off.
            Canvas.enabled = false;
            Run("frame F3", "frame Escape");
            Assert.False(Plugin.CameraController.IsActive);
            Assert.False(Canvas.enabled);
        }
    }
}
