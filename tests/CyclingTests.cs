/*
 * Checks player cycling in the free camera. It covers placing the camera behind the focused player
 * and then following them, E/Q order and wrap-around, skipping the dead and bots, and when
 * following stops.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace PeakSpectatorMode.Tests
{
    public class CyclingTests : HostTest
    {
        private static Transform Cam => Singleton<MainCameraMovement>.Instance.transform;

        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " != " + actual);

        // Presses each key in turn and names the focused player after each press.
        private string Cycle(params string[] keys) => string.Join(",", keys.Select(key =>
        {
            Run("frame " + key, "frame");
            return Plugin.CameraController.FocusedPlayer?.characterName;
        }));

        [Fact]
        public void NextMovesBehindTheTargetThenFollowsIt()
        {
            Start();
            Run("player Ann 5 0 20", "local Me 0 0 0");
            Character ann = Host.Get("Ann");
            // Looking along +X puts the camera 4 back along X and 1.4 up from Ann's head after 40
            // frames, facing the head.
            ann.data.lookDirection = Vector3.right;
            Run("frame F3", "frame E", "frame x40");
            Vector3 pos = ann.Head - Vector3.right * 4f + Vector3.up * 1.4f;
            Near(pos, Cam.position);
            Near((ann.Head - pos).normalized, Cam.forward);
            // Ann moves by (3, 0, 3), and within 5 frames the camera shifts by the same offset.
            Run("move Ann 8 0 23", "frame x5");
            Near(pos + new Vector3(3f, 0f, 3f), Cam.position);
        }

        [Fact]
        public void CyclesInActorOrderWrappingBothWaysOnlyInTheFreeCamera()
        {
            Start();
            // E and Q pressed before F3 do nothing.
            Run("local Me 0 0 0", "player Ann 0 0 20", "player Ben 10 0 0", "frame E", "frame", "frame Q");
            Assert.False(Plugin.CameraController.IsActive);
            // Reversing the game's character list before F3 shows that the order does not come
            // from that list.
            Character.AllCharacters.Reverse();
            Run("frame F3");
            // Forward from Me wraps after Ben. Q from Me wraps back to Ben.
            Assert.Equal("Me,Ann,Ben,Me,Ben", Cycle("E", "E", "E", "E", "Q"));
            // Turning the camera off and on resets cycling, so Q gives Ben again rather than
            // stepping on from Ben.
            Run("frame F3", "frame", "frame F3");
            Assert.Equal("Ben", Cycle("Q"));
        }

        [Fact]
        public void SkipsDeadPlayersAndBots()
        {
            Start();
            Run("local Me 0 0 0", "player Ann 0 0 20 bot", "player Ben 10 0 0", "player Cat 5 0 5", "kill Cat", "frame F3");
            // The bot Ann and the dead Cat are never focused.
            Assert.Equal("Me,Ben,Me,Ben", Cycle("E", "E", "E", "Q"));
        }

        [Fact]
        public void FollowEndsPastMaxDistanceOrWhenTheTargetDies()
        {
            Start();
            Run("local Me 0 0 0", "player Ann 0 0 20", "frame F3", "frame Q", "frame x40");
            // The camera, settled at z 16, sees Ann 19.7 away at 35.7 and follows to 31.7.
            Run("move Ann 0 0 35.7", "frame");
            Assert.Equal(31.7f, Cam.position.z, 3);
            // At 51.9 Ann is 20.2 from the camera, past the limit, so following ends and the move
            // to 60 is ignored.
            Run("move Ann 0 0 51.9", "frame", "move Ann 0 0 60", "frame");
            Assert.Equal(31.7f, Cam.position.z, 3);
            // The camera settles 4 behind Ann at 60, which is z 56. After she dies, her move to 70
            // is not followed.
            Run("frame F3", "frame", "frame F3", "frame Q", "frame x40", "kill Ann", "frame", "move Ann 0 0 70", "frame");
            Assert.Equal(56f, Cam.position.z, 3);
        }
    }
}
