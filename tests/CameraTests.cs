/*
 * Drives the in-process host one frame at a time and then reads the live camera state to check the
 * free camera. It covers the F3/Escape toggle, the Alt and Shift speed modifiers, telescope zoom,
 * scroll limits on field of view, the pitch clamp and the F4 reset pose. Each test starts the host
 * and places a local player before pressing F3.
 */
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace PeakSpectatorMode.Tests
{
    public class CameraTests : HostTest
    {
        /// <summary>
        /// Both properties read the singletons on every access, so they show the state after the
        /// most recent Run.
        /// </summary>
        private static GodCam God => Singleton<MainCameraMovement>.Instance.godcam;
        private static Camera Cam => MainCamera.instance.cam;

        [Fact]
        public void F3TurnsTheFreeCameraOnWithConfigSettingsAndEscapeOff()
        {
            Start();
            Run("local Me 0 0 0", "frame F3", "dump Camera");
            // Force 12 and drag 3 are the defaults that the Alt test scales from. The cursor must
            // be locked and hidden while the camera is on.
            Assert.Contains("godcam=on force=12.00 drag=3.00 lookSens=50.00 lookDrag=5.00 cursor=Locked visible=False", Output.ToString());
            Run("frame Escape", "dump Camera");
            Assert.Contains("godcam=off", Output.ToString());
        }

        [Fact]
        public void AltEasesTheSpeedDownAndShiftTakesATenthOfFastSpeed()
        {
            Start();
            Run("local Me 0 0 0", "frame F3", "frame LeftAlt x60");
            // After 60 frames of Alt, force eases to 12 × 0.33 = 3.96, checked to two decimal
            // places.
            Assert.Equal(12f * 0.33f, God.force, 2);
            Configuration.FastSpeed.Value = 200f;
            Run("frame LeftShift x60");
            // With FastSpeed set to 200, holding Shift for 60 frames settles force at a tenth of
            // it, which is 20.
            Assert.Equal(20f, God.force, 2);
        }

        [Theory]
        [InlineData("LeftAlt")]
        [InlineData("RightAlt")]
        public void F3WithAltDoesNotToggle(string alt)
        {
            Start();
            Run("local Me 0 0 0", "frame F3 " + alt);
            Assert.False(Plugin.CameraController.IsActive);
            // The empty frames split the presses into separate key-downs. The plain F3 turns the
            // camera on, and the later F3 with Alt leaves it on.
            Run("frame", "frame F3", "frame", "frame F3 " + alt);
            Assert.True(Plugin.CameraController.IsActive);
        }

        [Fact]
        public void TelescopeAimsAtTheZoomedFovAndEasesBack()
        {
            Start();
            Run("local Me 0 0 0", "frame F3", "frame X x120");
            // After 120 frames of X, the lens has eased to 15.9 while targetFov stays at the 70
            // baseline.
            Assert.Equal(15.9f, Cam.fieldOfView, 1);
            Assert.Equal(70f, God.targetFov);
            // 120 frames after X is released, the lens is back at 70.
            Run("frame x120");
            Assert.Equal(70f, Cam.fieldOfView, 1);
        }

        [Fact]
        public void ScrollStepsWithinOneTo120AndMouse2ReturnsToBaseline()
        {
            Start();
            Run("local Me 0 0 0", "frame F3", "frame scroll=1");
            // One notch up lowers the target from 70 to 68. A step of -100 clamps at 120, and +100
            // clamps at 1.
            Assert.Equal(68f, God.targetFov, 3);
            Run("frame scroll=-100");
            Assert.Equal(120f, God.targetFov);
            Run("frame scroll=100");
            Assert.Equal(1f, God.targetFov);
            // Mouse2 resets the target to 70, and within 120 frames the lens reaches it.
            Run("frame Mouse2 x120");
            Assert.Equal(70f, God.targetFov);
            Assert.Equal(70f, Cam.fieldOfView, 1);
        }

        [Fact]
        public void PitchStaysWithin89Point5()
        {
            Start();
            // Huge mouse deltas clamp lookData.y at ±89.5. Unity reports the resulting pitch as
            // eulerAngles.x 360 - 89.5 = 270.5 for +89.5 and 89.5 for -89.5.
            Run("local Me 0 0 0", "frame F3", "frame mouse=0,100000");
            Assert.Equal(89.5f, God.lookData.y);
            Assert.Equal(360f - 89.5f, Cam.transform.eulerAngles.x, 2);
            Run("frame mouse=0,-100000");
            Assert.Equal(-89.5f, God.lookData.y);
            Assert.Equal(89.5f, Cam.transform.eulerAngles.x, 2);
        }

        [Fact]
        public void ResetPutsTheCameraBehindAndAboveTheLocalHead()
        {
            Start();
            // The mouse turn first makes the forward vector non-axis-aligned, so the reset offset
            // is checked along a tilted view.
            Run("local Me 3 0 4", "frame F3", "frame mouse=30,-10", "frame F4");
            Transform t = Cam.transform;
            // The expected point is 2.4 back along the camera's forward vector from the local
            // head, plus 1.2 straight up, within 0.01.
            Vector3 expected = Host.Get("Me").Head - t.forward * 2.4f + Vector3.up * 1.2f;
            Assert.True(Vector3.Distance(expected, t.position) < 0.01f, t.position.ToString());
        }
    }
}
