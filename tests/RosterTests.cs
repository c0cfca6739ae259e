/*
 * Tests how the spectator plug-in reworks the roster's progress map when it runs alongside the
 * companion plug-ins. Each test starts the host with companions, scripts players and frames, then
 * finds the map's objects by path under "ProgressMap". The checks cover the right-anchored bar,
 * the ranked and shadowed labels, the focus arrow, and the roster's own layout coming back after
 * this plug-in is destroyed.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class RosterTests : HostTest
    {
        /// <summary>
        /// Transform.Find resolves slash-separated child paths, so "Label_Ann/Text" reaches the
        /// text under Ann's label. The cast assumes each target is a UI RectTransform.
        /// </summary>
        private static RectTransform Rect(string path) => (RectTransform)GameObject.Find("ProgressMap").transform.Find(path);

        private static TextMeshProUGUI Text(string name) => Rect("Label_" + name + "/Text").GetComponent<TextMeshProUGUI>();

        [Fact]
        public void MovesRanksAndShadowsTheRoster()
        {
            Start("--companions");
            // Three frames give the layout time to apply. Heights show 1.6 metres per world unit:
            // Ann's 30 becomes 48m and Ben's 10 becomes 16m. The rank prefix follows height order.
            Run("local Me 0 0 0", "player Ann 0 30 10", "player Ben 0 10 5", "frame x3");
            RectTransform bar = Rect("AltitudeBar");
            Assert.Equal(new Vector2(1f, 0.5f), bar.anchorMin);
            Assert.Equal(new Vector2(1f, 0.5f), bar.anchorMax);
            Assert.Equal(-60f, bar.anchoredPosition.x);
            Assert.Equal("1.Ann 48m", Text("Ann").text);
            Assert.Equal("2.Ben 16m", Text("Ben").text);
            foreach (string name in new[] { "Ann", "Ben" })
            {
                TextMeshProUGUI text = Text(name);
                Assert.Equal(-60f, Rect("Label_" + name).anchoredPosition.x);
                Assert.Equal(new Vector2(-20f, 0f), text.rectTransform.anchoredPosition);
                Assert.Equal(TextAlignmentOptions.Right, text.alignment);
                // Each label carries eight shadow copies with the same text. They come before the
                // text in sibling order, so Unity UI draws them underneath it.
                for (int i = 0; i < 8; i++)
                {
                    Transform shadow = Rect("Label_" + name + "/PeakSpec_Shadow_" + i);
                    Assert.Equal(text.text, shadow.GetComponent<TextMeshProUGUI>().text);
                    Assert.True(shadow.GetSiblingIndex() < text.transform.GetSiblingIndex());
                }
            }
            // The compatibility message must be logged exactly once, not on every frame.
            Assert.Single(Output.ToString().Split('\n'), l => l.Contains("Summit Roster UI detected; runtime layout compatibility enabled."));
        }

        [Fact]
        public void HiddenLabelsTakeNoRank()
        {
            Start("--companions");
            // At 1870 units Ann still shows and ranks first, at 2992m.
            Run("local Me 0 0 0", "player Ann 0 1870 10", "player Ben 0 10 5", "player Cid 0 20 5", "frame x3");
            Assert.Equal("1.Ann 2992m", Text("Ann").text);

            // At 1880 Ann's label is switched off. The remaining labels close up the ranks, so Cid
            // becomes 1 and there is no gap.
            Run("move Ann 0 1880 10", "frame");
            AssertRanked("Ann", "1.Cid 32m", "2.Ben 16m", "3.Me 0m");
            Run("spectator Cid", "frame");
            AssertRanked("Cid", "1.Ben 16m", "2.Me 0m");
            // A deactivated character also loses its label and rank, just as a spectator does.
            Host.Get("Ben").gameObject.SetActive(false);
            Run("frame");
            AssertRanked("Ben", "1.Me 0m");
        }

        private static void AssertRanked(string hidden, params string[] texts)
        {
            Assert.False(Rect("Label_" + hidden).gameObject.activeSelf);
            foreach (string text in texts)
            {
                // Splitting "1.Cid 32m" on '.' and ' ' gives "1", "Cid", "32m", so index 1 is the
                // player name.
                string name = text.Split('.', ' ')[1];
                Assert.True(Rect("Label_" + name).gameObject.activeSelf);
                Assert.Equal(text, Text(name).text);
            }
        }

        [Fact]
        public void FocusArrowMarksTheFocusedLabelWithinThirtyUnits()
        {
            Start("--companions");
            // This key sequence, ending in forty frames, leaves the camera controller focused on
            // Ann, as the next assert requires.
            Run("local Me 0 0 0", "player Ann 0 30 10", "frame x3", "frame F3", "frame E", "frame", "frame E", "frame x40");
            Character ann = Host.Get("Ann");
            Assert.Same(ann, Plugin.CameraController.FocusedPlayer);
            Image arrow = Arrow();
            Assert.True(arrow.gameObject.activeSelf);
            Assert.Equal("Label_Ann", arrow.transform.parent.name);
            // The arrow uses the focused player's colour with alpha forced to 0.95.
            Color color = ann.refs.customization.PlayerColor;
            color.a = 0.95f;
            Assert.Equal(color, arrow.color);

            Vector3 camera = Zorro.Core.Singleton<MainCameraMovement>.Instance.transform.position;
            foreach ((float z, bool shown) in new[] { (31f, false), (29f, true) })
            {
                // Ann is placed straight ahead of the camera, 1.7 units lower. At 31 units the
                // arrow hides and at 29 it shows, so the cut-off lies between them.
                ann.transform.position = camera + new Vector3(0f, -1.7f, z);
                Run("frame");
                Assert.Equal(shown, Arrow().gameObject.activeSelf);
            }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so the arrow is found even while
        /// hidden. Single fails if a second arrow was ever made.
        /// </summary>
        private static Image Arrow() => Resources.FindObjectsOfTypeAll<Image>().Single(i => i.name == "PeakSpectatorFocusArrow");

        [Fact]
        public void UnloadRestoresTheRostersOwnLayout()
        {
            Start("--companions");
            Run("local Me 0 0 0", "player Ann 0 30 10", "frame x3");
            // Unloads this plug-in alone; on quit the roster itself would go too.
            Object.Destroy(Host.Plugins.OfType<Plugin>().Single().gameObject);
            // One frame after the destroy, every value below is the roster's own: a left-anchored
            // bar, left-aligned text with no rank prefix, and no shadows.
            Run("frame");
            RectTransform bar = Rect("AltitudeBar"), label = Rect("Label_Ann"), text = Rect("Label_Ann/Text");
            Assert.Equal(new Vector2(0f, 0.5f), bar.anchorMax);
            Assert.Equal(new Vector2(40f, 0f), bar.anchoredPosition);
            Assert.Equal(new Vector2(40f, 320f), Rect("PeakText").anchoredPosition);
            Assert.Equal(new Vector2(0.5f, 0.5f), label.pivot);
            Assert.Equal(new Vector2(40f, 200f), new Vector2(label.anchoredPosition.x, label.sizeDelta.x));
            Assert.Equal(new Vector2(12f, 4f), Rect("Label_Ann/Marker").sizeDelta);
            Assert.Equal(new Vector2(0f, 0.5f), text.pivot);
            Assert.Equal(new Vector2(16f, 0f), text.anchoredPosition);
            Assert.Equal(TextAlignmentOptions.Left, Text("Ann").alignment);
            Assert.Equal("Ann 48m", Text("Ann").text);
            Assert.Null(label.Find("PeakSpec_Shadow_0"));
        }
    }
}
