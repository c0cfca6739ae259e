using System.Collections.Generic;
using Photon.Pun;
using Peak.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakSpectatorMode
{
    /// Mirrors PEAK's own in-game player name text so spectator names look native:
    /// colors come from the game, the speaking badge shows the game's own audio
    /// sprites and the host star matches.
    internal static class VanillaStyle
    {
        /// <summary>
        /// Daytime fallback colour, used only when no game name label exists to copy from.
        /// </summary>
        private static readonly Color DayNameColor = new Color(223f / 255f, 218f / 255f, 194f / 255f, 1f);
        /// Per-character cache of the game's look-at components (mouth amplitude
        /// index). Keyed by instance id; re-resolved if the cached one was destroyed.
        private static readonly Dictionary<int, IsLookedAt> _lookedAt = new Dictionary<int, IsLookedAt>();

        // --- game's own name label ---
        internal static TextMeshProUGUI GetNameText()
        {
            UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            PlayerName[] pn = names != null ? names.playerNameText : null;
            if (pn == null) return null;
            // Takes the first slot that has a label; null when the list is empty or every slot
            // lacks one.
            for (int i = 0; i < pn.Length; i++) if (pn[i] != null && pn[i].text != null) return pn[i].text;
            return null;
        }

        /// Live color of the game's name label, or the daytime default when none exists.
        internal static Color NameColor
        {
            get { TextMeshProUGUI t = GetNameText(); return t != null ? t.color : DayNameColor; }
        }

        // --- game's own speaker badge ---
        internal static Image GetAudioImage()
        {
            UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            PlayerName[] pn = names != null ? names.playerNameText : null;
            if (pn == null) return null;
            for (int i = 0; i < pn.Length; i++) if (pn[i] != null && pn[i].audioImage != null) return pn[i].audioImage;
            return null;
        }

        internal static Color AudioImageColor
        {
            get { Image i = GetAudioImage(); return i != null ? i.color : Color.white; }
        }

        private static Image _hostStarImage;   // cached source image only
        private static bool _hostStarProbed;

        private static Image ResolveHostStarImage()
        {
            if (_hostStarImage != null) return _hostStarImage;
            // The probed flag is set only on success, so a failed search is retried on the next
            // call. Once a found image has been destroyed, as when the game rebuilds its name UI,
            // the flag is cleared and the search runs again.
            if (_hostStarProbed && _hostStarImage == null) _hostStarProbed = false;
            UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            PlayerName[] pn = names != null ? names.playerNameText : null;
            if (pn == null) return null;
            for (int i = 0; i < pn.Length; i++)
            {
                GameObject star = pn[i] != null ? pn[i].hostStar : null;
                if (star == null) continue;
                Image img = star.GetComponent<Image>();
                // The search includes inactive children, so a star that is currently hidden still
                // supplies its sprite.
                if (img == null) img = star.GetComponentInChildren<Image>(true);
                // An image without a sprite is skipped, so the cache only ever holds a usable
                // source.
                if (img != null && img.sprite != null)
                {
                    _hostStarImage = img;
                    _hostStarProbed = true;
                    return img;
                }
            }
            return null;
        }

        internal static Sprite GetHostStarSprite()
        {
            Image img = ResolveHostStarImage();
            return img != null ? img.sprite : null;
        }

        /// Rendered height of the host star in pixels (authoring height x scale).
        internal static float GetHostStarPixelSize()
        {
            Image img = ResolveHostStarImage();
            if (img == null) return 0f;
            RectTransform rt = img.rectTransform;
            // Abs keeps a mirrored parent from giving a negative size. A 20-unit rect under a 0.5
            // world scale gives 10 px.
            return rt.rect.height * Mathf.Abs(rt.lossyScale.y);
        }

        /// Live tint of the source star so the spectator copy follows it.
        internal static Color GetHostStarColor()
        {
            Image img = ResolveHostStarImage();
            return img != null ? img.color : Color.white;
        }

        internal static bool IsHost(Character character)
        {
            if (character == null) return false;
            PhotonView view = character.photonView;
            // False when the view or its owner is missing, as for a character with no network
            // owner.
            return view != null && view.Owner != null && view.Owner.IsMasterClient;
        }

        internal static float GetNamePixelSize()
        {
            TextMeshProUGUI t = GetNameText();
            // Font size times world scale: 24 at 0.5 gives 12 px. Gives 0 when no game label
            // exists.
            return t != null ? t.fontSize * Mathf.Abs(t.rectTransform.lossyScale.y) : 0f;
        }

        /// Badge height in pixels taken from the live PlayerName badge; 0 when none exists.
        internal static float GetAudioImagePixelSize()
        {
            Image img = GetAudioImage();
            if (img == null) return 0f;
            RectTransform rt = img.rectTransform;
            return rt.rect.height * Mathf.Abs(rt.lossyScale.y);
        }

        /// Picks the speaker badge sprite: muted sprite when the player's level is zero,
        /// amplitude sprite while speaking, the current one held until the timeout runs
        /// out, then the first sprite.
        internal static Sprite ResolveSpeakerSprite(Character character, Sprite current, ref float timeout)
        {
            UIPlayerNames names = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            Sprite[] sprites = names != null ? names.audioSprites : null;
            if (character == null || sprites == null || sprites.Length == 0) return null;
            // A level of exactly zero shows the muted sprite, and it wins over mouth movement
            // because it is checked first.
            if (character.player != null
                && AudioLevels.GetPlayerLevel(NetworkingUtilities.GetUserId(character.player)) == 0f)
                return names.mutedAudioSprite;

            int amp = 0;
            IsLookedAt look = ResolveLookedAt(character);
            if (look != null && look.mouth != null) amp = look.mouth.amplitudeIndex;
            if (amp > 0)
            {
                // Reset on every speaking frame, so the last amplitude sprite stays up for the
                // full timeout after speech stops.
                timeout = names.audioImageTimeoutMax;
                // Each amplitude step skips one sprite, clamped to the end: amplitude 3 with 5
                // sprites asks for index 6 and gets 4.
                return sprites[Mathf.Clamp(amp * 2, 0, sprites.Length - 1)];
            }
            timeout -= Time.deltaTime;
            // With no current sprite the first sprite is shown even while the timeout is still
            // running.
            return (timeout > 0f && current != null) ? current : sprites[0];
        }

        /// Union of the first laid-out line's visible characters in this TMP
        /// instance's local space.
        internal static bool TryGetFirstLineBounds(TMP_TextInfo info, out Rect bounds)
        {
            bounds = default(Rect);
            if (info == null || info.lineCount == 0 || info.characterInfo == null) return false;
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            bool found = false;
            // TMP can keep a characterInfo buffer longer than characterCount, so both are bounded
            // to avoid reading stale glyphs.
            int limit = Mathf.Min(info.characterCount, info.characterInfo.Length);
            for (int c = 0; c < limit; c++)
            {
                TMP_CharacterInfo ch = info.characterInfo[c];
                // Spaces are not visible, so leading and trailing spaces add nothing to the
                // bounds.
                if (ch.lineNumber != 0 || !ch.isVisible) continue;
                found = true;
                // Both corners are compared because slanted glyphs have different top and bottom x
                // values.
                minX = Mathf.Min(minX, Mathf.Min(ch.bottomLeft.x, ch.topLeft.x));
                maxX = Mathf.Max(maxX, Mathf.Max(ch.bottomRight.x, ch.topRight.x));
                minY = Mathf.Min(minY, Mathf.Min(ch.bottomLeft.y, ch.bottomRight.y));
                maxY = Mathf.Max(maxY, Mathf.Max(ch.topLeft.y, ch.topRight.y));
            }
            // Fails when the first line has no visible character, for example a name of only
            // spaces.
            if (!found) return false;
            bounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return true;
        }

        private static IsLookedAt ResolveLookedAt(Character character)
        {
            // Keyed by the GameObject's id, and entries are never removed, so the cache grows with
            // every character seen.
            int id = character.gameObject.GetInstanceID();
            IsLookedAt cached;
            // Unity's null check catches a destroyed cached component, which then falls through to
            // a fresh search.
            if (_lookedAt.TryGetValue(id, out cached) && cached != null) return cached;
            IsLookedAt look = character.GetComponentInChildren<IsLookedAt>(true);
            if (look != null) _lookedAt[id] = look;
            return look;
        }
    }
}
