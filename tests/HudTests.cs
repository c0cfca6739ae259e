/*
 * Checks that the free camera hides the HUD and restores it. Listed HUD children are turned off
 * while the camera is on and come back with their earlier states on Escape. The game's own HUD
 * updates are skipped only while the camera is on. Each restore uses the snapshot from its own
 * hide.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class HudTests : HostTest
    {
        // Sees what the game's Update shows before the plug-in's LateUpdate hides it again.
        private sealed class Probe : MonoBehaviour
        {
            /// <summary>
            /// Seen only ever accumulates, so one active frame leaves it true.
            /// </summary>
            internal bool Seen;

            private void Update()
            {
                GUIManager gui = GUIManager.instance;
                Seen |= gui.items[0].gameObject.activeSelf || gui.itemPromptMain.gameObject.activeSelf
                    || gui.dyingBarObject.activeSelf || gui.spectatingObject.activeSelf;
            }
        }

        // Every element HideGuiElements lists: each HUD object but the canvas groups and the stamina bar.
        private static GameObject[] Listed() => GUIManager.instance.transform.Cast<Transform>().Select(t => t.gameObject)
            .Where(go => go.GetComponent<CanvasGroup>() == null && go.GetComponent<StaminaBar>() == null).ToArray();

        [Fact]
        public void FreeCameraHidesTheHudAndEscapeBringsItBack()
        {
            Start();
            Run("local Me 0 0 0", "frame x2");
            GameObject[] listed = Listed();
            // This snapshot is compared element by element after Escape.
            bool[] before = listed.Select(go => go.activeSelf).ToArray();
            Assert.True(GUIManager.instance.items[0].gameObject.activeSelf);
            Assert.True(GUIManager.instance.reticleDefault.activeSelf);

            Run("frame F3", "frame x2");
            Assert.All(listed, go => Assert.False(go.activeSelf, go.name));
            // Ten more frames check that nothing turns the hidden elements back on.
            Run("frame x10");
            Assert.All(listed, go => Assert.False(go.activeSelf, go.name));

            Run("frame Escape", "frame x2");
            Assert.Equal(before, listed.Select(go => go.activeSelf));
            // The boarding pass was off beforehand and stays off after the restore.
            Assert.False(GUIManager.instance.boardingPass.gameObject.activeSelf);
        }

        [Fact]
        public void GameUpdatesAreSkippedOnlyWhileTheCameraIsOn()
        {
            Start();
            Run("local Me 0 0 0", "frame x2", "frame F3");
            // The probe is added after F3, so its Update runs only while the camera is on. Killing
            // Me would normally bring up the dying and spectating UI.
            Probe probe = new GameObject("Probe").AddComponent<Probe>();
            Run("kill Me", "frame x5");
            Assert.False(probe.Seen);

            Run("frame Escape");
            GUIManager gui = GUIManager.instance;
            // Hiding these by hand after Escape shows that the game's update brings them back
            // within one frame.
            gui.items[0].gameObject.SetActive(false);
            gui.itemPromptMain.gameObject.SetActive(false);
            Run("frame");
            Assert.True(gui.items[0].gameObject.activeSelf);
            Assert.True(gui.itemPromptMain.gameObject.activeSelf);
            Assert.True(gui.dyingBarObject.activeSelf);
            Assert.True(gui.spectatingObject.activeSelf && gui.spectatingInputs.activeSelf);
        }

        [Fact]
        public void EachRestoreKeepsTheStateFromItsOwnHide()
        {
            Start("--companions");
            Run("local Me 0 0 0", "frame F3", "frame Escape");
            GUIManager gui = GUIManager.instance;
            // This change happens between two hide/restore pairs, so the second snapshot must
            // include it.
            gui.reticleX.SetActive(false);
            Run("passout Me", "frame F3", "frame x2");
            Assert.Equal(0f, gui.staminaCanvasGroup.alpha);
            Assert.Equal(0f, gui.mushroomsCanvasGroup.alpha);

            Run("frame Escape");
            // The restore uses the second snapshot, so reticleX stays off and the default reticle
            // returns.
            Assert.False(gui.reticleX.activeSelf);
            Assert.True(gui.reticleDefault.activeSelf);
            Assert.Equal(1f, gui.staminaCanvasGroup.alpha);
            Assert.Equal(1f, gui.mushroomsCanvasGroup.alpha);
        }
    }
}
