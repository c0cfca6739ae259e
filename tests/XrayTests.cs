/*
 * Tests the x-ray silhouettes that show players hidden behind walls in free camera. Each character
 * gets two tinted renderer layers, and a line-of-sight check turns them on or off on a timer.
 * Death, leaving the camera, and a character's removal act at once rather than on that timer.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class XrayTests : HostTest
    {
        // How many of the player's two silhouette layers are drawn.
        private int On(string name) =>
            Host.Get(name).GetComponentsInChildren<Renderer>(true).Count(r => r.name.StartsWith("PeakSpectatorXray") && r.enabled);

        // The wall hides Ann from the camera. Checks run on the F3 frame, then every 8th frame
        // (7/60 s < 0.12 s <= 8/60 s).
        private void StartBehindWall() =>
            Run("local Me 0 0 0", "player Ann 0 0 20", "wall 0 1 10 10 5 1", "frame F3", "frame x8");

        [Fact]
        public void ShowsAPlayerBehindAWallInTheirColour()
        {
            Start();
            StartBehindWall();
            Transform body = Host.Get("Ann").transform.Find("Body");
            Color color = Host.Get("Ann").refs.customization.PlayerColor;
            // Both layers take the player's colour with their own alpha: 0.34 for the main layer
            // and 0.16 for the detail layer.
            foreach ((string layer, float alpha) in new[] { ("PeakSpectatorXray_Body", 0.34f), ("PeakSpectatorXrayDetail_Body", 0.16f) })
            {
                Renderer renderer = body.Find(layer).GetComponent<SkinnedMeshRenderer>();
                Assert.True(renderer.enabled);
                Assert.Equal(new Color(color.r, color.g, color.b, alpha), renderer.sharedMaterial.color);
            }
            // The local player is never outlined.
            Assert.Equal(0, On("Me"));

            // Moving 30 units sideways clears the wall, so the next check turns the outline off.
            Run("move Ann 30 0 20", "frame x8");
            Assert.Equal(0, On("Ann"));
        }

        [Fact]
        public void ChecksTheWallOnlyEvery012Seconds()
        {
            Start();
            StartBehindWall();
            // Seven frames fall short of the 0.12 s interval, so the outline stays from the last
            // check.
            Run("move Ann 30 0 20", "frame x7");
            Assert.Equal(2, On("Ann"));
            Run("frame");
            Assert.Equal(0, On("Ann"));
            Run("move Ann 0 0 20", "frame x7");
            Assert.Equal(0, On("Ann"));
            Run("frame");
            Assert.Equal(2, On("Ann"));
        }

        [Fact]
        public void HidesForADeadPlayerAndWhenTheCameraGoesOff()
        {
            Start();
            StartBehindWall();
            // Death clears the outline within the next frame, without waiting for a check.
            Run("kill Ann", "frame");
            Assert.Equal(0, On("Ann"));

            Run("player Ben 1 0 20", "frame x8");
            Assert.Equal(2, On("Ben"));
            // No frame follows the Escape, so turning off the camera hides the outline within that
            // same frame.
            Run("frame Escape");
            Assert.Equal(0, On("Ben"));
        }

        [Fact]
        public void RemovesItsObjectsWithTheCharacter()
        {
            Start();
            StartBehindWall();
            Color color = Host.Get("Ann").refs.customization.PlayerColor;
            // Only red and blue are compared, so both layers match whatever their alpha.
            bool Left() => Resources.FindObjectsOfTypeAll<Material>().Any(m => m.color.r == color.r && m.color.b == color.b);
            Assert.True(Left());
            Run("leave Ann", "frame");
            Assert.False(Left());
            Assert.Equal(2, Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name.StartsWith("PeakSpectatorXray")));
        }
    }
}
