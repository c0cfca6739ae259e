/*
 * Builds and drives one screen-space overlay label that floats above a spectated character. The
 * label shows the character's name and height in metres, a coloured arrow, a follow indicator, and
 * host and speaker icons. The constructor builds the UI hierarchy under a supplied root. Update is
 * meant to run every frame: it checks the character and camera, projects the head to a screen
 * position, rebuilds the text only when its inputs change, and fades the text and arrow groups to
 * match the cycle state. The arrow sprites are rasterised once from signed-distance shapes into
 * textures, and every instance shares them.
 */
namespace PeakSpectatorMode
{
    using System;
    using System.Text.RegularExpressions;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    internal sealed class PlayerOverlayLabel
    {
        /// <summary>
        /// Non-greedy match, so "&lt;color=red&gt;A&lt;/color&gt;" becomes "A". Tags other than
        /// color are left in the name.
        /// </summary>
        private static readonly Regex ColorTagRegex = new Regex("<color=.*?>|</color>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Vertices of the outline-style arrow polygon in normalised texture space (x and y from 0
        /// to 1, y up), walked in order by SignedDistancePolygon. The tip at (0.5, 0.1) sits near
        /// the bottom, so the arrow points down.
        /// </summary>
        private static readonly Vector2[] OutlineArrowPoints =
        {
            new Vector2(0.37f, 0.91f),
            new Vector2(0.63f, 0.91f),
            new Vector2(0.63f, 0.52f),
            new Vector2(0.83f, 0.52f),
            new Vector2(0.50f, 0.10f),
            new Vector2(0.17f, 0.52f),
            new Vector2(0.37f, 0.52f),
        };

        /// <summary>
        /// Lazily built sprite caches keyed by style and layer. They are static, so every label
        /// shares them, and Destroy never frees them.
        /// </summary>
        private static Sprite _roundedArrowOuterSprite;
        private static Sprite _roundedArrowFillSprite;
        private static Sprite _outlineArrowOuterSprite;
        private static Sprite _outlineArrowFillSprite;

        private readonly Character _character;
        private readonly GameObject _root;
        private readonly RectTransform _rect;
        private readonly CanvasGroup _group;
        // 分組：文字群組與箭頭群組可獨立淡入淡出
        private readonly RectTransform _textGroupRect;
        private readonly TextMeshProUGUI _mainText;
        private readonly Image _arrowOutline;
        private readonly Image _arrowFill;
        // 各群組的子 RectTransform 與 CanvasGroup，供淡入淡出動畫使用
        private readonly RectTransform _textSubGroupRect;
        private readonly CanvasGroup _textGroup;
        private readonly RectTransform _arrowSubGroupRect;
        private readonly CanvasGroup _arrowGroup;
        // ↑ 指示器：依附在本機追蹤目標時顯示
        private readonly Image _followIndicator;
        private float _followIndicatorAlpha;

        // Speaker 圖示：玩家正在講話時顯示喇叭。
        private GameObject _speakerObj;
        private Image _speakerImage;
        private float _speakerTimeout;

        // 皇冠圖示：房主（Host）時顯示皇冠。
        private GameObject _crownObj;
        private Image _crownImage;

        /// <summary>
        /// Sentinels that no real height, name or font size can equal, so the first Update always
        /// rebuilds the text.
        /// </summary>
        private int _lastHeight = int.MinValue;
        private string _lastRawName;
        private float _lastNameFontSize = -1f;
        private float _lastHeightFontSize = -1f;
        /// <summary>
        /// Unscaled time at which RefreshStyle next runs when the text itself has not changed.
        /// </summary>
        private float _nextStyleRefresh;

        /// <summary>
        /// Renderer list for screen-bounds measurement. It is re-fetched every 0.5 s so that
        /// renderers added or removed later are still picked up.
        /// </summary>
        private Renderer[] _cachedRenderers;
        private float _nextRendererRefresh;

        /// <summary>
        /// Expects root to already carry a RectTransform and a CanvasGroup. The RefreshStyle call
        /// at the end needs the text and both arrow images to exist first.
        /// </summary>
        internal PlayerOverlayLabel(Character character, GameObject root, TMP_FontAsset font)
        {
            _character = character;
            _root = root;
            _rect = root.GetComponent<RectTransform>();
            _group = root.GetComponent<CanvasGroup>();
            // Starts fully transparent, so a new label fades in on its first visible Update
            // instead of popping in.
            _group.alpha = 0f;

            // The text subgroup is created before the arrow subgroup, so the arrow is the later
            // sibling and UGUI draws it over the text. Both subgroups stretch to fill this 420×120
            // rectangle.
            _textGroupRect = CreateGroup("TextGroup", new Vector2(420, 120), Vector2.zero);
            (_textSubGroupRect, _textGroup) = CreateSubGroup("TextSubGroup", _textGroupRect);
            // 箭頭群組
            (_arrowSubGroupRect, _arrowGroup) = CreateSubGroup("ArrowSubGroup", _textGroupRect);
            _mainText = CreateText("MainText", font, _textSubGroupRect);
            // The outline is created before the fill, so the fill image draws on top of it.
            _arrowOutline = CreateArrowImage("ArrowOutline", _arrowSubGroupRect);
            _arrowFill = CreateArrowImage("ArrowFill", _arrowSubGroupRect);
            // Parented to the text subgroup, so it fades together with the text layer.
            _followIndicator = CreateFollowIndicatorImage("FollowIndicator", _textSubGroupRect);
            RefreshStyle();
        }

        /// <summary>
        /// True only once the character or its GameObject has been destroyed (Unity null). An
        /// inactive character keeps its label.
        /// </summary>
        internal bool ShouldRemove()
        {
            return _character == null || _character.gameObject == null;
        }

        /// <summary>
        /// Stricter than ShouldRemove: it also requires the character to be active in the
        /// hierarchy. An inactive character's label is hidden but kept.
        /// </summary>
        internal bool IsValid()
        {
            return _character != null && _character.gameObject != null && _character.gameObject.activeInHierarchy;
        }

        internal bool MatchesCharacter(Character other)
        {
            return other != null && _character == other;
        }

        /// <summary>
        /// Order matters here. The text is rebuilt and its mesh forced before FadeTo, the follow
        /// indicator and the side icons run, because those read the text's layout (textInfo and
        /// preferred width) in the same frame.
        /// </summary>
        internal void Update(Camera camera, bool show, OverlayCycleState cycleState, bool isFollowed)
        {
            // Every early exit fades both layers and the follow indicator out over time rather
            // than hiding them at once.
            if (!show || camera == null || !this.IsValid() || !CharacterState.IsAliveSpectatorTarget(_character))
            {
                this.FadeTo(false, false);
                this.UpdateFollowIndicator(false);
                return;
            }

            Vector3 basePosition;
            if (!this.TryGetLabelScreenPosition(camera, out basePosition))
            {
                this.FadeTo(false, false);
                this.UpdateFollowIndicator(false);
                return;
            }

            // The sine phase is offset by the instance ID, so labels of different characters don't
            // bob in step. For example, IDs that differ by 100 are 3.1 radians apart.
            float bobOffset = Mathf.Sin(Time.time * Configuration.FloatSpeed + _character.GetInstanceID() * 0.031f) * Configuration.FloatAmplitude;
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }

            // Position is in screen pixels, so this assumes the root lives on a screen-space
            // canvas.
            _root.transform.position = basePosition + Vector3.up * bobOffset;

            int height = GetHeightMeters(_character);
            string rawName = _character.characterName;
            float nameFontSize = Configuration.NameFontSize.Value;
            float heightFontSize = Configuration.HeightFontSize.Value;
            // Rebuilds the text only when one of its four inputs changed since the last rebuild.
            // Each rebuild also restyles and pushes the periodic restyle 0.5 s ahead.
            if (height != _lastHeight || rawName != _lastRawName ||
                nameFontSize != _lastNameFontSize || heightFontSize != _lastHeightFontSize)
            {
                string plainName = StripColorTags(rawName);
                // Uses the invariant culture so a fractional font size such as 24.5 keeps a '.'
                // inside the size tag in any locale. For name size 24, height size 18, name
                // "Player" and height 1234, the result is
                // "<size=24>Player</size>\n<size=18>1234m</size>".
                string newText = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "<size={0}>{1}</size>\n<size={2}>{3}m</size>",
                    nameFontSize, plainName, heightFontSize, height);
                _mainText.text = newText;
                // Forces the mesh now so textInfo and GetPreferredValues reflect the new string
                // during this frame's layout of the indicator and icons.
                _mainText.ForceMeshUpdate(true, false);

                _lastHeight = height;
                _lastRawName = rawName;
                _lastNameFontSize = nameFontSize;
                _lastHeightFontSize = heightFontSize;

                this.RefreshStyle();
                _nextStyleRefresh = Time.unscaledTime + 0.5f;
            }
            else if (Time.unscaledTime >= _nextStyleRefresh)
            {
                this.RefreshStyle();
                _nextStyleRefresh = Time.unscaledTime + 0.5f;
            }

            // Text shows only in PositionOnly and NameOnly, and the arrow only in All, so the two
            // layers never show together. Any other state fades both out.
            bool textVisible = cycleState == OverlayCycleState.PositionOnly
                            || cycleState == OverlayCycleState.NameOnly;
            // 箭頭層只在 All 模式可見
            bool arrowVisible = cycleState == OverlayCycleState.All;

            this.FadeTo(textVisible, arrowVisible);
            // The follow indicator belongs to the text layer, so it appears only when this
            // character is followed and the text is visible.
            this.UpdateFollowIndicator(isFollowed && textVisible);
            this.SyncLiveColors();
            this.UpdateSideIcons(textVisible);
        }

        /// <summary>
        /// Destroys the whole UI hierarchy under the root. The shared static sprites stay alive for
        /// other labels.
        /// </summary>
        internal void Destroy()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
        }

        /// <summary>
        /// Creates a fixed-size rectangle under the root, centred through its anchored position.
        /// Its children lay themselves out relative to it.
        /// </summary>
        private RectTransform CreateGroup(string name, Vector2 size, Vector2 anchoredPosition)
        {
            GameObject go = new GameObject(name);
            go.layer = 5;

            go.transform.SetParent(_root.transform, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.sizeDelta = size;
            rt.anchoredPosition = anchoredPosition;
            return rt;
        }

        /// <summary>
        /// Stretches the new rectangle over the full parent with zero offsets, then attaches a
        /// CanvasGroup so the layer can be faded on its own. The group neither blocks raycasts nor
        /// takes input.
        /// </summary>
        private (RectTransform rect, CanvasGroup cg) CreateSubGroup(string name, RectTransform parent)
        {
            GameObject go = new GameObject(name);
            go.layer = 5;

            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            CanvasGroup cg = go.AddComponent<CanvasGroup>();
            cg.alpha = 1f;
            cg.blocksRaycasts = false;
            cg.interactable = false;
            return (rt, cg);
        }

        private TextMeshProUGUI CreateText(string name, TMP_FontAsset font, RectTransform parent = null)
        {
            GameObject go = new GameObject(name);
            go.layer = 5;

            // With no parent given, the text falls back to the text group rectangle.
            go.transform.SetParent(parent != null ? parent : _textGroupRect, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            this.SetupTextCommon(text, font);
            return text;
        }

        private Image CreateArrowImage(string name, RectTransform parent = null)
        {
            GameObject go = new GameObject(name);
            go.layer = 5;

            go.transform.SetParent(parent != null ? parent : _textGroupRect, false);
            Image image = go.AddComponent<Image>();
            // The sprite starts as the rounded style. RefreshStyle replaces it with the configured
            // style right after construction.
            image.sprite = GetArrowOuterSprite(SpectatorArrowStyle.RoundedGlass);
            image.raycastTarget = false;
            image.preserveAspect = true;
            return image;
        }

        /// <summary>
        /// Uses the same downward arrow sprite as the head arrow. It starts at zero alpha until
        /// UpdateFollowIndicator fades it in.
        /// </summary>
        private Image CreateFollowIndicatorImage(string name, RectTransform parent)
        {
            GameObject go = new GameObject(name);
            go.layer = 5;

            go.transform.SetParent(parent, false);
            Image image = go.AddComponent<Image>();
            image.sprite = GetArrowOuterSprite(SpectatorArrowStyle.RoundedGlass);
            image.raycastTarget = false;
            image.preserveAspect = true;
            image.color = new Color(1f, 1f, 1f, 0f);

            // 錨點設在群組中心，確保 anchoredPosition 表示群組本地座標
            RectTransform rt = image.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            return image;
        }

        /// <summary>
        /// Keeps its own alpha, separate from the CanvasGroups, eased toward 0 or 1 at the
        /// configured fade speed. The speed never drops below 0.02 per second.
        /// </summary>
        private void UpdateFollowIndicator(bool wantVisible)
        {
            if (_followIndicator == null) return;

            float fadeSpeed = Mathf.Max(0.01f / 0.5f, Configuration.OverlayFadeSpeed);
            float target = wantVisible ? 1f : 0f;
            _followIndicatorAlpha = Mathf.MoveTowards(
                _followIndicatorAlpha, target, fadeSpeed * Time.unscaledDeltaTime);

            // Once fully faded out, only the colour is zeroed, and layout is skipped until it is
            // wanted again.
            if (!wantVisible && _followIndicatorAlpha <= 0.0001f)
            {
                if (_followIndicator.color.a != 0f)
                {
                    _followIndicator.color = new Color(1f, 1f, 1f, 0f);
                }
                return;
            }

            // Peaks at 75% opacity. The CanvasGroup alphas above multiply this again.
            float indicatorAlphaValue = _followIndicatorAlpha * 0.75f;
            _followIndicator.color = new Color(1f, 1f, 1f, indicatorAlphaValue);

            // 逆時針旋轉 90°，大小約等於名字字級
            float iconSize = Configuration.NameFontSize.Value * 1.05f;
            // The sprite is rotated 90° counter-clockwise, which turns the downward arrow to point
            // right, toward the name. After the rotation the rect's height runs horizontally. With
            // name size 24: iconSize 25.2, indicatorH about 29.9.
            float indicatorH = iconSize * 1.1875f;
            RectTransform rt = _followIndicator.rectTransform;
            rt.sizeDelta = new Vector2(iconSize, indicatorH);
            rt.localEulerAngles = new Vector3(0, 0, 90);

            // 對齊名字左邊
            float nameWidth = _mainText != null ? _mainText.GetPreferredValues().x : 80f;
            // Keeps at least 20 units of half-width, so an empty or very short name still leaves
            // room for the indicator.
            float halfNameWidth = Mathf.Max(20f, nameWidth * 0.5f);
            // Lifts the indicator toward the first line. With name size 24 and height size 18, (42
            // × 0.25) − 10 = 0.5. The Max applies before the subtraction, so the result can still
            // go negative.
            float yOffset = Mathf.Max(0f,
                (Configuration.NameFontSize.Value + Configuration.HeightFontSize.Value) * 0.25f) - 10f;
            // Places the indicator's centre half its rotated width left of the name's left edge,
            // with a 6-unit gap. Example: name width 200 and indicatorH 29.9 give x = −100 − 6 −
            // 14.96 ≈ −121.
            rt.anchoredPosition = new Vector2(
                -halfNameWidth - 6f - indicatorH * 0.5f,
                yOffset);
        }

        /// <summary>
        /// Overflow with wrapping off keeps the two-line label on exactly two lines whatever the
        /// rectangle's width. Rich text must stay on, because the size tags depend on it.
        /// </summary>
        private void SetupTextCommon(TextMeshProUGUI text, TMP_FontAsset font)
        {
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.enableWordWrapping = false;
            text.richText = true;

            if (font != null)
            {
                text.font = font;
            }

            text.rectTransform.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Copies font, weight, spacing, gradient and material from the game's own name text when
        /// that template is available, so the label matches it. Font, gradient and material are
        /// assigned only when they differ from the current values.
        /// </summary>
        private void RefreshStyle()
        {
            TextMeshProUGUI nameTemplate = VanillaStyle.GetNameText();
            if (nameTemplate != null)
            {
                if (_mainText.font != nameTemplate.font)
                {
                    _mainText.font = nameTemplate.font;
                }
                _mainText.fontStyle = nameTemplate.fontStyle;
                _mainText.fontWeight = nameTemplate.fontWeight;
                _mainText.characterSpacing = nameTemplate.characterSpacing;
                _mainText.wordSpacing = nameTemplate.wordSpacing;

                _mainText.enableVertexGradient = nameTemplate.enableVertexGradient;
                if (nameTemplate.enableVertexGradient)
                {
                    _mainText.colorGradientPreset = nameTemplate.colorGradientPreset;
                    if (!_mainText.colorGradient.Equals(nameTemplate.colorGradient))
                    {
                        _mainText.colorGradient = nameTemplate.colorGradient;
                    }
                }

                if (nameTemplate.fontSharedMaterial != null
                    && _mainText.fontSharedMaterial != nameTemplate.fontSharedMaterial)
                {
                    _mainText.fontSharedMaterial = nameTemplate.fontSharedMaterial;
                }
            }

            // Falls back to the rounded style when the style setting is missing.
            SpectatorArrowStyle arrowStyle = Configuration.HeadArrowStyle != null
                ? Configuration.HeadArrowStyle.Value
                : SpectatorArrowStyle.RoundedGlass;
            Vector2 nameOffset = new Vector2(0f, Configuration.LabelTextOffsetY);
            float avgSize = Mathf.Max(1f, (Configuration.NameFontSize.Value + Configuration.HeightFontSize.Value) * 0.5f);
            // Line spacing shrinks as the fonts grow. For sizes 24 and 18 the average is 21, and
            // 140/21 − 3 ≈ 3.67. The value is clamped to 0–12, so tiny fonts cap at 12. The Max on
            // the average guards the division.
            float lineSpacing = Mathf.Clamp(140f / avgSize - 3f, 0f, 12f);
            _mainText.rectTransform.anchoredPosition = nameOffset;
            _mainText.lineSpacing = lineSpacing;

            Vector2 arrowPosition = new Vector2(0, Configuration.LabelArrowOffsetY);
            RectTransform outlineRect = _arrowOutline.rectTransform;
            outlineRect.sizeDelta = GetArrowOutlineSize(arrowStyle);
            outlineRect.anchoredPosition = arrowPosition;
            // The outline takes the character's own colour, and the fill takes the vanilla name
            // colour. Alpha is set per style: 0.98 or 0.95 for the outline, 0.58 or 0.72 for the
            // fill.
            Color arrowColor = GetPlayerColor(_character);
            arrowColor.a = arrowStyle == SpectatorArrowStyle.OutlineGlass ? 0.98f : 0.95f;
            _arrowOutline.sprite = GetArrowOuterSprite(arrowStyle);
            _arrowOutline.color = arrowColor;

            RectTransform fillRect = _arrowFill.rectTransform;
            fillRect.sizeDelta = GetArrowFillSize(arrowStyle);
            fillRect.anchoredPosition = arrowPosition;
            Color glassTint = VanillaStyle.NameColor;
            glassTint.a = arrowStyle == SpectatorArrowStyle.OutlineGlass ? 0.58f : 0.72f;
            _arrowFill.sprite = GetArrowFillSprite(arrowStyle);
            _arrowFill.color = glassTint;
        }

        /// <summary>
        /// Runs every visible frame, so name-colour changes show at once instead of waiting for the
        /// 0.5 s restyle. Writes happen only when the colour actually differs.
        /// </summary>
        private void SyncLiveColors()
        {
            Color nameColor = VanillaStyle.NameColor;
            if (_mainText.color != nameColor)
            {
                _mainText.color = nameColor;
            }

            // 內層玻璃只動 RGB、保留 A
            Color fillColor = _arrowFill.color;
            if (fillColor.r != nameColor.r || fillColor.g != nameColor.g || fillColor.b != nameColor.b)
            {
                // Keeps the style-dependent alpha that RefreshStyle set on the fill.
                _arrowFill.color = new Color(nameColor.r, nameColor.g, nameColor.b, fillColor.a);
            }
        }

        // 圖示由名字第一行的左緣（或 ↑ 指示器左緣）往左依序排列：皇冠 → 喇叭
        private void UpdateSideIcons(bool textVisible)
        {
            Vector2 textPosition = _mainText.rectTransform.anchoredPosition;
            float leftEdge;
            float centerY;
            Rect firstLine;
            // Prefers the real bounds of the first rendered line, which rely on the forced mesh
            // update in Update. Otherwise it estimates the left edge from half the preferred width
            // and the centre from half the name font size.
            if (VanillaStyle.TryGetFirstLineBounds(_mainText.textInfo, out firstLine))
            {
                leftEdge = textPosition.x + firstLine.xMin;
                centerY = textPosition.y + firstLine.center.y;
            }
            else
            {
                leftEdge = textPosition.x - _mainText.GetPreferredValues().x * 0.5f;
                centerY = textPosition.y + Configuration.NameFontSize.Value * 0.5f;
            }

            float cursor = leftEdge;
            // While the follow indicator is visible, the icons start from its left edge. It is
            // rotated, so its horizontal half-extent is sizeDelta.y × 0.5.
            if (_followIndicator != null && _followIndicatorAlpha > 0.01f)
            {
                RectTransform indicatorRect = _followIndicator.rectTransform;
                cursor = indicatorRect.anchoredPosition.x - indicatorRect.sizeDelta.y * 0.5f;
            }

            // The crown returns the cursor moved past itself, so the speaker lands further left.
            // When the crown is hidden, the cursor comes back unchanged and the speaker takes its
            // place.
            cursor = UpdateCrownIcon(textVisible, cursor, centerY, 6f);
            UpdateSpeakerIcon(textVisible, cursor, centerY, 6f);
        }

        /// <summary>
        /// Shows the host sprite only when the text is visible and the character is host. The image
        /// object is created on first need and reused after that. The return value is the next free
        /// left edge.
        /// </summary>
        private float UpdateCrownIcon(bool textVisible, float cursor, float centerY, float iconGap)
        {
            Sprite sprite = textVisible && VanillaStyle.IsHost(_character) ? VanillaStyle.GetHostStarSprite() : null;
            if (sprite == null)
            {
                if (_crownObj != null && _crownObj.activeSelf) _crownObj.SetActive(false);
                return cursor;
            }

            if (_crownImage == null)
            {
                _crownObj = new GameObject("HostCrown");
                _crownObj.layer = 5;
                _crownObj.transform.SetParent(_textSubGroupRect, false);
                _crownObj.AddComponent<RectTransform>();
                _crownImage = _crownObj.AddComponent<Image>();
                _crownImage.raycastTarget = false;
                _crownImage.preserveAspect = true;
                RectTransform crt = _crownImage.rectTransform;
                Vector2 pivot = new Vector2(0.5f, 0.5f);
                crt.anchorMin = pivot;
                crt.anchorMax = pivot;
                crt.pivot = pivot;
                crt.localScale = Vector3.one;
            }

            if (!_crownObj.activeSelf) _crownObj.SetActive(true);
            if (_crownImage.sprite != sprite) _crownImage.sprite = sprite;
            _crownImage.color = VanillaStyle.GetHostStarColor();

            // The width follows the sprite's aspect ratio from its pixel rect, so the icon is
            // never stretched.
            float iconH = IconHeight(_crownImage.rectTransform, VanillaStyle.GetHostStarPixelSize());
            float iconW = iconH * sprite.rect.width / sprite.rect.height;
            var rt = _crownImage.rectTransform;
            rt.sizeDelta = new Vector2(iconW, iconH);
            // Centres the icon one gap plus half its width left of the cursor. Example: cursor
            // −120, gap 6, width 20 give centre x −136 and a returned cursor of −146.
            rt.anchoredPosition = new Vector2(cursor - iconGap - iconW * 0.5f, centerY);
            return cursor - iconGap - iconW;
        }

        /// <summary>
        /// Works like UpdateCrownIcon but returns nothing, because no icon is placed further left.
        /// </summary>
        private void UpdateSpeakerIcon(bool textVisible, float cursor, float centerY, float iconGap)
        {
            // Hands the resolver the sprite shown now and the timeout field by reference, so the
            // resolver can carry state across frames.
            Sprite sprite = textVisible
                ? VanillaStyle.ResolveSpeakerSprite(_character, _speakerImage != null ? _speakerImage.sprite : null, ref _speakerTimeout)
                : null;
            if (sprite == null)
            {
                if (_speakerObj != null && _speakerObj.activeSelf) _speakerObj.SetActive(false);
                return;
            }

            if (_speakerImage == null)
            {
                _speakerObj = new GameObject("SpeakerIcon");
                _speakerObj.layer = 5;
                _speakerObj.transform.SetParent(_textSubGroupRect, false);
                _speakerObj.AddComponent<RectTransform>();
                _speakerImage = _speakerObj.AddComponent<Image>();
                _speakerImage.raycastTarget = false;
                _speakerImage.preserveAspect = true;
                RectTransform srt = _speakerImage.rectTransform;
                Vector2 pivot = new Vector2(0.5f, 0.5f);
                srt.anchorMin = pivot;
                srt.anchorMax = pivot;
                srt.pivot = pivot;
                srt.localScale = Vector3.one;
            }

            if (!_speakerObj.activeSelf) _speakerObj.SetActive(true);
            if (_speakerImage.sprite != sprite) _speakerImage.sprite = sprite;
            _speakerImage.color = VanillaStyle.AudioImageColor;

            float iconH = IconHeight(_speakerImage.rectTransform, VanillaStyle.GetAudioImagePixelSize());
            float iconW = iconH * sprite.rect.width / sprite.rect.height;
            var rt = _speakerImage.rectTransform;
            rt.sizeDelta = new Vector2(iconW, iconH);
            rt.anchoredPosition = new Vector2(cursor - iconGap - iconW * 0.5f, centerY);
        }

        // 依原版圖示像素大小換算成本標籤的高度，並隨名字字級等比縮放
        private static float IconHeight(RectTransform rt, float vanillaPx)
        {
            // Dividing by the lossy Y scale turns the game's on-screen pixel size into local units
            // under this label's scale. The result is then scaled by the configured-to-vanilla
            // name size ratio. Example: 30 px at scale 1.5 with name sizes 24 and 20 gives 30 /
            // 1.5 × 1.2 = 24.
            float nameFontSize = Configuration.NameFontSize.Value;
            float scaleY = Mathf.Abs(rt.lossyScale.y);
            float vanillaNamePx = VanillaStyle.GetNamePixelSize();
            float fontRatio = vanillaNamePx > 0.01f ? nameFontSize / vanillaNamePx : 1f;
            // The negated comparisons also catch NaN. On a bad size or scale, the height falls
            // back to the name font size.
            if (!(vanillaPx > 0.01f) || !(scaleY > 0.0001f))
            {
                return nameFontSize;
            }

            return vanillaPx / scaleY * fontRatio;
        }

        /// <summary>
        /// Eases three alphas at one speed in units per second: the root group toward 0 or 1, the
        /// text group toward its opacity setting, and the arrow group toward its own. At speed 4, a
        /// full fade takes 0.25 s.
        /// </summary>
        private void FadeTo(bool textVisible, bool arrowVisible)
        {
            if (_root == null || _group == null) return;

            bool anyVisible = textVisible || arrowVisible;
            if (anyVisible && !_root.activeSelf)
            {
                _root.SetActive(true);
            }

            float target = anyVisible ? 1f : 0f;
            float fadeSpeed = Mathf.Max(0.01f, Configuration.OverlayFadeSpeed);
            _group.alpha = Mathf.MoveTowards(_group.alpha, target, Time.unscaledDeltaTime * fadeSpeed);

            if (_textGroup != null)
            {
                float textTarget = textVisible ? Configuration.LabelTextOpacity.Value : 0f;
                _textGroup.alpha = Mathf.MoveTowards(_textGroup.alpha, textTarget, Time.unscaledDeltaTime * fadeSpeed);
            }

            if (_arrowGroup != null)
            {
                float arrowTarget = arrowVisible ? Configuration.OverlayOpacity.Value : 0f;
                _arrowGroup.alpha = Mathf.MoveTowards(_arrowGroup.alpha, arrowTarget, Time.unscaledDeltaTime * fadeSpeed);
            }

            // The root is deactivated only once nothing is wanted and the fade has finished, so
            // labels fade out instead of vanishing.
            if (!anyVisible && _group.alpha <= 0.001f && _root.activeSelf)
            {
                _root.SetActive(false);
            }
        }

        /// <summary>
        /// Returns false when the anchor is behind the camera or off screen beyond the margins. The
        /// margins are 120 px on the left, right and bottom, and 220 px above the top.
        /// </summary>
        private bool TryGetLabelScreenPosition(Camera camera, out Vector3 screenPosition)
        {
            screenPosition = Vector3.zero;
            Vector3 head = GetHeadPosition(_character);
            Vector3 toCamera = camera.transform.position - head;
            float distance = toCamera.magnitude;
            // When the camera sits on the head, this falls back to the reverse of the camera's
            // forward direction to avoid a zero-length divide.
            Vector3 toCameraDir = distance > 0.01f ? toCamera / distance : -camera.transform.forward;
            // topDown runs from 0 with the camera level or below the head to 1 with the camera
            // straight overhead. The anchor then drops from 1.15 to 0.45 units above the head and
            // slides toward the camera by up to LabelCameraForwardOffset.
            float topDown = Mathf.Clamp01(Vector3.Dot(toCameraDir, Vector3.up));
            Vector3 anchor = head + Vector3.up * Mathf.Lerp(1.15f, 0.45f, topDown) + toCameraDir * Configuration.LabelCameraForwardOffset * topDown;
            Vector3 projected = camera.WorldToScreenPoint(anchor);
            if (projected.z <= 0f)
            {
                return false;
            }

            float screenWidth = Mathf.Max(1f, camera.pixelWidth);
            float screenHeight = Mathf.Max(1f, camera.pixelHeight);
            // Depth below 25 gives 0 and depth above 180 gives 1. Distant labels therefore get the
            // extra screen padding on top of the base padding.
            float distanceFactor = Mathf.InverseLerp(25f, 180f, projected.z);
            float lift = Configuration.LabelScreenPadding + Configuration.LabelDistanceScreenPadding * distanceFactor;

            Rect bounds;
            if (TryGetCharacterScreenBounds(camera, out bounds))
            {
                if (bounds.xMax < -120f || bounds.xMin > screenWidth + 120f ||
                    bounds.yMax < -120f || bounds.yMin > screenHeight + 220f)
                {
                    return false;
                }

                // Leans 65% toward the projected anchor, so x is lerp(boundsCenter, projected,
                // 0.65). Bounds centre 500 and projected 520 give 513. The label is also kept at
                // least lift pixels above the body's top edge (screen y grows upward).
                float x = Mathf.Clamp(Mathf.Lerp(bounds.center.x, projected.x, 0.65f), 0f, screenWidth);
                float y = Mathf.Max(projected.y, bounds.yMax + lift);
                if (y < -120f || y > screenHeight + 220f)
                {
                    return false;
                }

                screenPosition = new Vector3(x, y, 0f);
                return true;
            }

            // Without usable bounds, only the anchor projection decides visibility and position.
            if (projected.x < -120f || projected.x > screenWidth + 120f ||
                projected.y < -120f || projected.y > screenHeight + 220f)
            {
                return false;
            }

            screenPosition = new Vector3(projected.x, projected.y + lift, 0f);
            return true;
        }

        /// <summary>
        /// Builds a screen rectangle from head, centre and hip, plus the eight world-space box
        /// corners of every usable renderer. Points behind the camera are skipped. Returns false if
        /// no point was in front.
        /// </summary>
        private bool TryGetCharacterScreenBounds(Camera camera, out Rect bounds)
        {
            bool hasPoint = false;
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;

            AddScreenPoint(camera, GetHeadPosition(_character), ref hasPoint, ref minX, ref minY, ref maxX, ref maxY);
            AddScreenPoint(camera, GetCenterPosition(_character), ref hasPoint, ref minX, ref minY, ref maxX, ref maxY);
            if (_character.refs?.hip != null)
            {
                AddScreenPoint(camera, _character.refs.hip.Rig.position, ref hasPoint, ref minX, ref minY, ref maxX, ref maxY);
            }

            if (_cachedRenderers == null || Time.unscaledTime >= _nextRendererRefresh)
            {
                // The fetch includes inactive children, and CanUseRendererForBounds then filters
                // on activeInHierarchy each frame. A renderer that activates between refreshes
                // therefore counts at once.
                _cachedRenderers = _character.GetComponentsInChildren<Renderer>(true);
                _nextRendererRefresh = Time.unscaledTime + 0.5f;
            }

            foreach (Renderer renderer in _cachedRenderers)
            {
                if (!CanUseRendererForBounds(renderer))
                {
                    continue;
                }

                Bounds rendererBounds = renderer.bounds;
                Vector3 center = rendererBounds.center;
                Vector3 extents = rendererBounds.extents;
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 corner = center + Vector3.Scale(extents, new Vector3(sx, sy, sz));
                            AddScreenPoint(camera, corner, ref hasPoint, ref minX, ref minY, ref maxX, ref maxY);
                        }
                    }
                }
            }

            if (!hasPoint)
            {
                bounds = default(Rect);
                return false;
            }

            bounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return true;
        }

        /// <summary>
        /// Leaves out disabled or inactive renderers and trail and particle renderers, whose bounds
        /// can stretch far from the body. It also leaves out objects named with the x-ray
        /// silhouette prefix.
        /// </summary>
        private static bool CanUseRendererForBounds(Renderer renderer)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                renderer is TrailRenderer || renderer is ParticleSystemRenderer)
            {
                return false;
            }

            string objectName = renderer.gameObject.name;
            return string.IsNullOrEmpty(objectName) || !objectName.StartsWith(CharacterXraySilhouette.ObjectPrefix);
        }

        /// <summary>
        /// A point with z ≤ 0 lies behind the camera, and its projection would be mirrored, so it
        /// is ignored. The ref min and max values grow only from points in front.
        /// </summary>
        private static void AddScreenPoint(Camera camera, Vector3 worldPoint, ref bool hasPoint, ref float minX, ref float minY, ref float maxX, ref float maxY)
        {
            Vector3 screenPoint = camera.WorldToScreenPoint(worldPoint);
            if (screenPoint.z <= 0f)
            {
                return;
            }

            hasPoint = true;
            minX = Mathf.Min(minX, screenPoint.x);
            minY = Mathf.Min(minY, screenPoint.y);
            maxX = Mathf.Max(maxX, screenPoint.x);
            maxY = Mathf.Max(maxY, screenPoint.y);
        }

        /// <summary>
        /// Falls back to 0.8 units above the centre if reading the head position throws.
        /// </summary>
        private static Vector3 GetHeadPosition(Character character)
        {
            try
            {
                return character.Head;
            }
            catch
            {
                return GetCenterPosition(character) + Vector3.up * 0.8f;
            }
        }

        /// <summary>
        /// Falls back to 1.2 units above the transform if reading the centre throws.
        /// </summary>
        private static Vector3 GetCenterPosition(Character character)
        {
            try
            {
                return character.Center;
            }
            catch
            {
                return character.transform.position + Vector3.up * 1.2f;
            }
        }

        /// <summary>
        /// Uses the stats height, and falls back to the hip's world Y times the unit factor when
        /// the stats value is missing or at most 0.01. The result is clamped to the configured peak
        /// and rounded, so 123.6 becomes 124. A null character gives 0.
        /// </summary>
        internal static int GetHeightMeters(Character character)
        {
            float meters = 0f;
            if (character?.refs?.stats != null)
            {
                meters = character.refs.stats.heightInMeters;
            }

            if (meters <= 0.01f && character?.refs?.hip != null)
            {
                meters = character.refs.hip.Rig.position.y * CharacterStats.unitsToMeters;
            }

            meters = Mathf.Clamp(meters, 0f, Configuration.MaxPeakHeightMeters);
            return Mathf.RoundToInt(meters);
        }

        /// <summary>
        /// Forces the colour opaque. Any failure reading the customization, such as a null
        /// reference, returns a fixed warm fallback colour.
        /// </summary>
        internal static Color GetPlayerColor(Character character)
        {
            try
            {
                Color color = character.refs.customization.PlayerColor;
                color.a = 1f;
                return color;
            }
            catch
            {
                return new Color(0.9f, 0.85f, 0.65f, 1f);
            }
        }

        /// <summary>
        /// For the outline style, the outline and fill share one size because the fill sprite is an
        /// inset version of the same polygon. The rounded fill is smaller so that it sits inside
        /// the outer arrow.
        /// </summary>
        private static Vector2 GetArrowOutlineSize(SpectatorArrowStyle style)
        {
            return style == SpectatorArrowStyle.OutlineGlass ? new Vector2(31f, 37f) : new Vector2(30f, 36f);
        }

        private static Vector2 GetArrowFillSize(SpectatorArrowStyle style)
        {
            return style == SpectatorArrowStyle.OutlineGlass ? new Vector2(31f, 37f) : new Vector2(22f, 27f);
        }

        /// <summary>
        /// Builds each sprite on first request and caches it statically, at most once per style and
        /// layer for the process. Any style other than OutlineGlass maps to the rounded style.
        /// </summary>
        internal static Sprite GetArrowOuterSprite(SpectatorArrowStyle style)
        {
            if (style == SpectatorArrowStyle.OutlineGlass)
            {
                return _outlineArrowOuterSprite ?? (_outlineArrowOuterSprite = CreateOutlineArrowSprite(false));
            }

            return _roundedArrowOuterSprite ?? (_roundedArrowOuterSprite = CreateRoundedArrowSprite(false));
        }

        private static Sprite GetArrowFillSprite(SpectatorArrowStyle style)
        {
            if (style == SpectatorArrowStyle.OutlineGlass)
            {
                return _outlineArrowFillSprite ?? (_outlineArrowFillSprite = CreateOutlineArrowSprite(true));
            }

            return _roundedArrowFillSprite ?? (_roundedArrowFillSprite = CreateRoundedArrowSprite(true));
        }

        /// <summary>
        /// Rasterises a 64×76 texture by sampling the arrow's signed distance at each pixel centre
        /// in 0–1 UV space. The edge is anti-aliased with a 0.021875 feather. The fill version
        /// multiplies in the glass gradient.
        /// </summary>
        private static Sprite CreateRoundedArrowSprite(bool fill)
        {
            const int width = 64;
            const int height = 76;
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = fill ? "PeakSpectatorRoundedGlassFill" : "PeakSpectatorRoundedGlassOuter";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            Color white = Color.white;
            Color clear = new Color(1f, 1f, 1f, 0f);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Vector2 uv = new Vector2((x + 0.5f) / width, (y + 0.5f) / height);
                    float coverage = CoverageFromSignedDistance(SignedDistanceRoundedArrow(uv), 0.021875f);
                    float alpha = fill ? coverage * GetGlassAlpha(uv, 0.94f) : coverage;
                    // Pixels stay white and only alpha varies, so the Image colour tints the whole
                    // shape.
                    texture.SetPixel(x, y, alpha > 0f ? new Color(white.r, white.g, white.b, alpha) : clear);
                }
            }

            // Uploads once without mipmaps and drops the CPU-side copy, so the texture can't be
            // read or edited afterward.
            texture.Apply(false, true);
            // Pivot at the centre and 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// The outer sprite is a band about 0.058 wide on each side of the polygon edge. The fill
        /// is the polygon shrunk inward by 0.0696 with a weaker glass gradient. Both use a 0.01875
        /// feather on a 72×86 texture.
        /// </summary>
        private static Sprite CreateOutlineArrowSprite(bool fill)
        {
            const int width = 72;
            const int height = 86;
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = fill ? "PeakSpectatorOutlineGlassFill" : "PeakSpectatorOutlineGlassOuter";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            Color white = Color.white;
            Color clear = new Color(1f, 1f, 1f, 0f);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Vector2 uv = new Vector2((x + 0.5f) / width, (y + 0.5f) / height);
                    float distance = SignedDistancePolygon(uv, OutlineArrowPoints);
                    float alpha = fill
                        ? CoverageFromSignedDistance(distance + 0.0696f, 0.01875f) * GetGlassAlpha(uv, 0.72f)
                        : CoverageFromSignedDistance(Mathf.Abs(distance) - 0.058f, 0.01875f);
                    texture.SetPixel(x, y, alpha > 0f ? new Color(white.r, white.g, white.b, alpha) : clear);
                }
            }

            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Union (min) of a rounded-rectangle shaft in the upper part and a triangle head pointing
        /// down toward y 0.1. The head's distance minus 0.06 grows and rounds the triangle.
        /// </summary>
        private static float SignedDistanceRoundedArrow(Vector2 point)
        {
            float shaft = SignedDistanceRoundedBox(point, new Vector2(0.5f, 0.66f), new Vector2(0.15f, 0.31f), 0.13f);
            float head = SignedDistanceTriangle(point, new Vector2(0.16f, 0.45f), new Vector2(0.84f, 0.45f), new Vector2(0.5f, 0.1f)) - 0.06f;
            return Mathf.Min(shaft, head);
        }

        /// <summary>
        /// Standard rounded-box distance: negative inside, zero on the rounded edge. The half size
        /// already includes the radius, so shrinking by it before adding it back rounds the corners
        /// without changing the outer extent.
        /// </summary>
        private static float SignedDistanceRoundedBox(Vector2 point, Vector2 center, Vector2 halfSize, float radius)
        {
            Vector2 q = new Vector2(Mathf.Abs(point.x - center.x), Mathf.Abs(point.y - center.y)) - halfSize + new Vector2(radius, radius);
            return Mathf.Min(Mathf.Max(q.x, q.y), 0f) + new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude - radius;
        }

        /// <summary>
        /// Unsigned distance to the nearest edge, made negative when the point lies inside or on
        /// the triangle.
        /// </summary>
        private static float SignedDistanceTriangle(Vector2 point, Vector2 a, Vector2 b, Vector2 c)
        {
            float distance = Mathf.Min(DistanceToSegment(point, a, b), Mathf.Min(DistanceToSegment(point, b, c), DistanceToSegment(point, c, a)));
            return IsInsideTriangle(point, a, b, c) ? -distance : distance;
        }

        /// <summary>
        /// A point is inside when all three edge cross products share a sign, with zeros allowed.
        /// This works for either vertex winding.
        /// </summary>
        private static bool IsInsideTriangle(Vector2 point, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(point - b, a - b);
            float d2 = Cross(point - c, b - c);
            float d3 = Cross(point - a, c - a);
            bool hasNegative = d1 < 0f || d2 < 0f || d3 < 0f;
            bool hasPositive = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(hasNegative && hasPositive);
        }

        /// <summary>
        /// Even-odd ray test toward +x for the sign, with the nearest edge distance as the
        /// magnitude. Vertex j is the previous point, so the loop also closes the last-to-first
        /// edge.
        /// </summary>
        private static float SignedDistancePolygon(Vector2 point, Vector2[] points)
        {
            bool inside = false;
            float minDistance = float.MaxValue;
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                Vector2 start = points[j];
                Vector2 end = points[i];
                minDistance = Mathf.Min(minDistance, DistanceToSegment(point, start, end));
                // This test also guarantees end.y ≠ start.y, so the division on the next line
                // can't be by zero.
                if ((start.y > point.y) != (end.y > point.y))
                {
                    float crossX = (end.x - start.x) * (point.y - start.y) / (end.y - start.y) + start.x;
                    if (point.x < crossX)
                    {
                        inside = !inside;
                    }
                }
            }

            return inside ? -minDistance : minDistance;
        }

        /// <summary>
        /// Maps distance to alpha linearly across one feather width centred on the edge. With
        /// feather 0.02, d = −0.01 gives 1, d = 0 gives 0.5, and d ≥ 0.01 gives 0.
        /// </summary>
        private static float CoverageFromSignedDistance(float signedDistance, float feather)
        {
            return Mathf.Clamp01(0.5f - signedDistance / feather);
        }

        /// <summary>
        /// Vertical gradient from 0.52 at the bottom to 0.9 at the top, plus a highlight in the
        /// upper area peaking at x 0.44, minus a shade below y 0.28. At (0.44, 0.88) with strength
        /// 0.94: (0.854 + 0.16) × 0.94 ≈ 0.953.
        /// </summary>
        private static float GetGlassAlpha(Vector2 point, float strength)
        {
            float baseAlpha = Mathf.Lerp(0.52f, 0.9f, Mathf.Clamp01(point.y));
            float highlight = 0.16f * Mathf.Clamp01((point.y - 0.56f) / 0.32f) * (1f - Mathf.Clamp01(Mathf.Abs(point.x - 0.44f) / 0.34f));
            float shade = 0.12f * Mathf.Clamp01((0.28f - point.y) / 0.18f);
            return Mathf.Clamp01(strength * (baseAlpha + highlight - shade));
        }

        /// <summary>
        /// The z component of the 3D cross product. Its sign gives which side of b lies a.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        /// <summary>
        /// Projects onto the segment with t clamped to 0–1, so points past an end measure to that
        /// endpoint. Near-zero-length segments are treated as a single point.
        /// </summary>
        private static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 segment = b - a;
            float lengthSquared = segment.sqrMagnitude;
            if (lengthSquared <= 0.0001f)
            {
                return Vector2.Distance(point, a);
            }

            float t = Mathf.Clamp01(Vector2.Dot(point - a, segment) / lengthSquared);
            return Vector2.Distance(point, a + segment * t);
        }

        /// <summary>
        /// A null or empty name becomes "Unknown", so the label always has a first line.
        /// </summary>
        private static string StripColorTags(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "Unknown";
            }

            return ColorTagRegex.Replace(text, string.Empty);
        }
    }
}
