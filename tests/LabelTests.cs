/*
 * Checks the overlay labels drawn over players while the free camera is on. It covers which
 * players get one, the C and F visibility cycles, name cleanup, altitude text and its clamping,
 * hiding off-screen players, and the host and speaker icons. The helpers find labels under
 * PeakSpectatorOverlayCanvas by child path and read their CanvasGroup alphas.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class LabelTests : HostTest
    {
        private static IEnumerable<Transform> Labels() =>
            GameObject.Find("PeakSpectatorOverlayCanvas").transform.Cast<Transform>().Where(t => t.name == "SpectatorPlayerLabel");

        private static string Text(Transform label) => label.Find("TextGroup/TextSubGroup/MainText").GetComponent<TMP_Text>().text;

        /// <summary>
        /// Matching the name followed by "&lt;" keeps "Ann" from matching a longer name. Single
        /// throws on no match or more than one.
        /// </summary>
        private static Transform Label(string name) => Labels().Single(l => Text(l).StartsWith("<size=12>" + name + "<"));

        /// <summary>
        /// An empty group name reads the label's own group. Otherwise it reads the named subgroup
        /// under TextGroup.
        /// </summary>
        private static float Alpha(Transform label, string group = "") =>
            (group == "" ? label : label.Find("TextGroup/" + group)).GetComponent<CanvasGroup>().alpha;

        private static string Icon(string name, string icon)
        {
            Transform t = Label(name).Find("TextGroup/TextSubGroup/" + icon);
            // Returns null when the icon child is missing or inactive, and otherwise the sprite's
            // name.
            return t != null && t.gameObject.activeSelf ? t.GetComponent<Image>().sprite.name : null;
        }

        [Fact]
        public void ShowsALabelPerAliveTargetUntilTheCameraGoesOff()
        {
            Start();
            // Bot is a bot and Dee is killed.
            Run("local Me 0 0 0", "player Ann 0 0 12", "player Ben 3 6 15", "player Bot 0 0 14 bot", "player Dee -3 0 14",
                "kill Dee", "frame F3", "frame x30");
            // Ben at height 6 reads 6 × 1.6 = 9.6, shown as 10m. Players at height 0 fall back to
            // the hip's 1.6, shown as 2m.
            string[] shown = Labels().Where(l => Alpha(l) > 0.99f).Select(Text).OrderBy(s => s).ToArray();
            Assert.Equal(new[] { "<size=12>Ann</size>\n<size=13>2m</size>", "<size=12>Ben</size>\n<size=13>10m</size>",
                "<size=12>Me</size>\n<size=13>2m</size>" }, shown);
            // Four label objects exist but only three are fully visible.
            Assert.Equal(4, Labels().Count());
            Assert.Equal(0.8f, Alpha(Label("Ben"), "TextSubGroup"), 3);
            Assert.Equal(0.7f, Alpha(Label("Ben"), "ArrowSubGroup"), 3);

            Run("frame Escape", "frame x30");
            Assert.All(Labels(), l => Assert.Equal(0f, Alpha(l)));
        }

        [Fact]
        public void CycleKeyStepsNameAndArrowThenNameThenNoneAndLeavingResetsIt()
        {
            Start();
            // The first C drops the arrow, the second hides the whole label and deactivates it,
            // and the third brings name and arrow back.
            Run("local Me 0 0 0", "player Ann 0 0 12", "frame F3", "frame x30", "frame C", "frame x30");
            Transform ann = Label("Ann");
            Assert.Equal((1f, 0.8f, 0f), (Alpha(ann), Alpha(ann, "TextSubGroup"), Alpha(ann, "ArrowSubGroup")));
            Run("frame C", "frame x30");
            Assert.Equal(0f, Alpha(ann));
            Assert.False(ann.gameObject.activeSelf);
            Run("frame C", "frame x30");
            Assert.Equal((1f, 0.8f, 0.7f), (Alpha(ann), Alpha(ann, "TextSubGroup"), Alpha(ann, "ArrowSubGroup")));

            // Leaving after one C resets the mode, so the arrow is back at 0.7.
            Run("frame C", "frame Escape", "frame F3", "frame x30");
            Assert.Equal(0.7f, Alpha(ann, "ArrowSubGroup"));
            // F toggles all labels off and then on again.
            Run("frame F", "frame x30");
            Assert.Equal(0f, Alpha(ann));
            Run("frame F", "frame x30");
            Assert.Equal(1f, Alpha(ann));
        }

        [Fact]
        public void NameDropsColourTagsAndEmptyNamesShowAsUnknown()
        {
            Start();
            Run("local Me 0 0 0", "player Ann 0 0 12", "player Ben 2 0 12");
            // Color tags are stripped in any letter case, and other tags such as <b> stay.
            Host.Get("Ann").photonView.Owner.NickName = "<color=#f00>A</color>n<COLOR=red>n<b></COLOR>";
            Host.Get("Ben").photonView.Owner.NickName = "";
            Run("frame F3", "frame x30");
            Assert.StartsWith("<size=12>Ann<b></size>", Text(Label("Ann")));
            // An empty nickname shows as "Unknown".
            Assert.StartsWith("<size=12>Unknown</size>", Text(Label("Unknown")));
        }

        // Me stands at 0: stats give 0, the hip (1 up) gives 1.6 m. Ann's 2080 m and Ben's -6.4 m are clamped.
        [Fact]
        public void AltitudeFallsBackToTheHipAndStaysWithin0To1920()
        {
            Start();
            Run("local Me 0 0 0", "player Ann 0 1300 3000", "player Ben 0 -5 20", "frame F3", "frame x30");
            Assert.EndsWith("<size=13>2m</size>", Text(Label("Me")));
            Assert.EndsWith("<size=13>1920m</size>", Text(Label("Ann")));
            Assert.EndsWith("<size=13>0m</size>", Text(Label("Ben")));
            // Ann is 3000 away, yet every label stays fully visible.
            Assert.All(Labels(), l => Assert.Equal(1f, Alpha(l)));
        }

        // Behind the camera, right of the screen, above the screen.
        [Theory]
        [InlineData("0 0 -30")]
        [InlineData("40 0 12")]
        [InlineData("0 30 12")]
        public void HidesTheLabelOfAPlayerOffScreenOrBehindTheCamera(string position)
        {
            Start();
            // Each position takes Ann out of view. Moving her back restores alpha 1.
            Run("local Me 0 0 0", "player Ann 0 0 12", "frame F3", "frame x30", "move Ann " + position, "frame x30");
            Assert.Equal(0f, Alpha(Label("Ann")));
            Run("move Ann 0 0 12", "frame x30");
            Assert.Equal(1f, Alpha(Label("Ann")));
        }

        // Amplitude 1 picks sprite 2; the last one is held for the template's 0.5 s after speech.
        [Fact]
        public void ShowsTheHostStarAndTheSpeakerOrMutedIcon()
        {
            Start();
            // Ann is the host and speaks at amplitude 1, Ben is muted, and Me is silent.
            Run("local Me 0 0 0", "player Ann 0 0 12 host", "player Ben 3 0 12", "speak Ann 1", "mute Ben", "frame F3", "frame x5");
            Assert.Equal(("HostStar", "Audio2"), (Icon("Ann", "HostCrown"), Icon("Ann", "SpeakerIcon")));
            Assert.Equal((null, "AudioMuted"), (Icon("Ben", "HostCrown"), Icon("Ben", "SpeakerIcon")));
            Assert.Equal("Audio0", Icon("Me", "SpeakerIcon"));
            Run("speak Ann 0", "frame x25");
            // At 60 frames a second, 25 frames are 0.42 s, still inside the 0.5 s hold. 35 frames
            // are 0.58 s, past it.
            Assert.Equal("Audio2", Icon("Ann", "SpeakerIcon"));
            Run("frame x10");
            Assert.Equal("Audio0", Icon("Ann", "SpeakerIcon"));

            // The game rebuilds its name UI: the new star is found.
            Sprite star = Sprite.Create(new Texture2D(32, 32) { name = "HostStar" }, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            // Each hostStar in the game's name entries is replaced by a new object carrying the
            // new sprite.
            foreach (PlayerName entry in GUIManager.instance.playerNames.playerNameText)
            {
                Object.Destroy(entry.hostStar);
                entry.hostStar = new GameObject("HostStar", typeof(RectTransform), typeof(Image));
                entry.hostStar.transform.SetParent(entry.transform, false);
                entry.hostStar.GetComponent<Image>().sprite = star;
            }
            Run("frame");
            // Assert.Same checks identity, so the label picked up the rebuilt star after one
            // frame.
            Assert.Same(star, Label("Ann").Find("TextGroup/TextSubGroup/HostCrown").GetComponent<Image>().sprite);
            Assert.Equal("HostStar", Icon("Ann", "HostCrown"));
        }
    }
}
