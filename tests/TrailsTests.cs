/*
 * Tests how free camera takes over the trails plug-in's visibility, using its static ShowTrails
 * flag as the user's setting. Each session starts with trails hidden. R toggles them only while
 * spectating, and T is ignored there. Leaving puts back the user's value, after which T works
 * again.
 */
using PEAKTrails;
using UnityEngine;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class TrailsTests : HostTest
    {
        // Ann's trail as the trail plug-in drew it in the last frame.
        private bool Shown => Host.Get("Ann").GetComponentInChildren<TrailRenderer>(true).enabled;

        private void Begin()
        {
            // The flag is static and lasts between tests, so each test resets it to hidden before
            // starting.
            Patching.PlayerVisualUpdatePatch.ShowTrails = false;
            Start("--companions");
            Run("local Me 0 0 0", "player Ann 0 0 10", "frame");
        }

        [Fact]
        public void FreeCameraTogglesTrailsWithRAndHandsTBack()
        {
            Begin();
            Run("frame T", "frame");
            Assert.True(Shown);
            Run("frame F3", "frame x2");
            Assert.False(Shown);
            // T does nothing in free camera, so the trails stay as R left them.
            Run("frame R", "frame");
            Assert.True(Shown);
            Run("frame T", "frame");
            Assert.True(Shown);
            // Leaving restores the user's shown setting, and the later T then toggles it off.
            Run("frame Escape", "frame T", "frame");
            Assert.False(Shown);
            Assert.Contains("PEAKTrails free-camera trail compatibility enabled.", Output.ToString());
        }

        [Fact]
        public void EverySessionStartsHiddenAndLeavingGivesBackTheUsersSetting()
        {
            Begin();
            Run("frame F3", "frame", "frame R", "frame", "frame Escape", "frame");
            Assert.False(Shown);
            // Turning trails on outside does not carry into the session, which starts hidden
            // again.
            Run("frame T", "frame", "frame F3", "frame");
            Assert.False(Shown);
            Run("frame Escape", "frame");
            Assert.True(Shown);
        }

        [Fact]
        public void RTogglesOnlyInFreeCameraWhereNothingElseChangesTrails()
        {
            Begin();
            Run("frame R", "frame");
            Assert.False(Shown);
            Run("frame F3", "frame", "frame R", "frame", "frame R", "frame");
            Assert.False(Shown);
            // While spectating, even a direct write to the flag does not change what is drawn.
            Patching.PlayerVisualUpdatePatch.ShowTrails = true;
            Run("frame");
            Assert.False(Shown);
        }

        [Fact]
        public void OwnControlIsSkippedOnlyWhileSpectating()
        {
            Begin();
            // The plug-in's control called right after a frame with T pressed, as when it updates after this layer.
            Run("frame F3", "frame", "frame T");
            // This call ignores the T press while spectating, so the flag stays false.
            Patching.PlayerVisualUpdatePatch.UpdateLocalTrailControls();
            Assert.False(Patching.PlayerVisualUpdatePatch.ShowTrails);
            Run("frame Escape", "frame", "frame T");
            bool before = Patching.PlayerVisualUpdatePatch.ShowTrails;
            Patching.PlayerVisualUpdatePatch.UpdateLocalTrailControls();
            // After leaving, the same call acts on T and flips the flag.
            Assert.NotEqual(before, Patching.PlayerVisualUpdatePatch.ShowTrails);
        }
    }
}
