/*
 * Moves and extends the Summit Roster altitude-bar UI, which it finds by reflection and by object
 * names. It can pin the bar to the right edge, hide labels of stale, permanent-spectator or
 * out-of-bounds characters, rewrite each label as rank plus height, add eight-way text shadows,
 * and mark the spectated player's label with an arrow. LateUpdate is the single entry point and is
 * reached from the owner, from Canvas.willRenderCanvases and from a Harmony postfix; a frame-count
 * guard lets only the first call in a frame do work. Each processed frame keeps or finds the
 * canvas, copies the roster's Character-to-label dictionary, then runs layout, visibility,
 * ranking, shadows and arrow in that order. Every RectTransform that MoveLayoutRight touches is
 * snapshotted first, so RestoreLayout can undo it; a canvas switch, disabling the feature and
 * Dispose all restore and then drop the cached bindings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakSpectatorMode;

/// <summary>
/// Owned by the plugin, which constructs it with a Harmony instance, calls LateUpdate each frame
/// and calls Dispose on shutdown; all state below is tied to the currently bound canvas unless
/// noted.
/// </summary>
internal sealed class SummitRosterCompatibility
{
    /// <summary>
    /// FindSummitRosterType tries this full type name before the next one in each loaded assembly,
    /// so the first assembly holding either name wins.
    /// </summary>
    private const string ProgressMapTypeName = "ProgressMap.ProgressMap";
    private const string SummitRosterTypeName = "SummitRoster.SummitRoster";
    /// <summary>
    /// The canvas GameObject must carry this exact name and have a direct child named BarName to be
    /// accepted.
    /// </summary>
    private const string CanvasName = "ProgressMap";
    private const string BarName = "AltitudeBar";
    private const string PeakTextName = "PeakText";
    private const string LabelPrefix = "Label_";
    private const string TickName = "Tick";
    private const string FocusArrowName = "PeakSpectatorFocusArrow";
    /// <summary>
    /// Horizontal distance, in anchored units, of the bar from the canvas's right edge; negative x
    /// moves it inward from the right anchor.
    /// </summary>
    private const float LeftOffset = 60f;
    /// <summary>
    /// Gap between a label's right-aligned text and the bar line when the layout is moved right.
    /// </summary>
    private const float TextPadding = 20f;
    private const float MarkerWidth = 10f;
    private const float MarkerHeight = 5f;
    private const float FocusArrowScale = 0.5f;
    /// <summary>
    /// World-space distance from the camera beyond which the focus arrow is hidden.
    /// </summary>
    private const float FocusArrowMaxDistance = 30f;
    private const float FocusArrowGap = 10f;
    /// <summary>
    /// Compared against Center.y multiplied by 1.6, so any character whose Center.y exceeds 1875
    /// counts as out of bounds.
    /// </summary>
    private const float OutOfBoundsAltitude = 3000f;

    private readonly Harmony _harmony;
    /// <summary>
    /// Set once a patch was tried with a found type; a missing target or postfix method is not
    /// retried.
    /// </summary>
    private bool _patchAttempted;
    /// <summary>
    /// True once the roster type or its canvas has been seen; it never goes back to false.
    /// </summary>
    private bool _available;
    private bool _loggedCanvasFound;
    private bool _layoutAuditLogged;
    /// <summary>
    /// Consecutive processed frames with neither the type nor a canvas; three of them trigger
    /// GiveUpPermanently.
    /// </summary>
    private int _unavailableFrames;
    /// <summary>
    /// Once set, LateUpdate returns immediately for the rest of this object's life, including calls
    /// from the Harmony postfix.
    /// </summary>
    private bool _giveUp;
    private Canvas _canvas;
    /// <summary>
    /// Instance id of the bound canvas, 0 when none, used by SetCanvas to tell a real canvas switch
    /// from a re-found same canvas.
    /// </summary>
    private int _canvasInstanceId;
    private GameObject _focusArrow;

    private Type _cachedSummitRosterType;
    private FieldInfo _characterLabelsField;
    private Component _cachedSummitRosterInstance;
    private bool _labelMapValid;
    /// <summary>
    /// Frame number of the last processed call; starts at -1 so the first frame is always
    /// processed.
    /// </summary>
    private int _lastProcessedFrame = -1;

    // Dedup diagnostic logging: each character logs a filter toggle at most
    // once per canvas binding, not per filter pass.
    private readonly HashSet<int> _loggedFilterIds = new();

    // Cache of SR's label objects: Character -> label root.
    // Rebuilt each processed frame from SR's own dictionary.
    private readonly Dictionary<Character, GameObject> _labelMapCache = new();

    // SR's original position/anchor/sizeDelta/alignment snapshots. Cleared on
    // restore and canvas rebuild so stale RectTransform references are
    // recaptured instead of resurrected.
    private readonly Dictionary<RectTransform, RectState> _originalStates = new();

    /// <summary>
    /// Four edge and four diagonal unit directions; scaled by ShadowSpread, the diagonal (1,1)
    /// becomes (1.5,1.5).
    /// </summary>
    private static readonly Vector2[] _shadowOffsets =
    [
        new Vector2(0f, 1f), new Vector2(0f, -1f), new Vector2(-1f, 0f), new Vector2(1f, 0f),
        new Vector2(-1f, 1f), new Vector2(1f, 1f), new Vector2(-1f, -1f), new Vector2(1f, -1f)
    ];
    private static readonly Color _shadowColor = new(0.267f, 0.275f, 0.216f, 0.8f);
    private const float ShadowSpread = 1.5f;
    private const string ShadowNamePrefix = "PeakSpec_Shadow_";
    /// <summary>
    /// One pool of eight shadow texts per label text component, created by EnsureShadows and
    /// destroyed only by DestroyShadows.
    /// </summary>
    private readonly Dictionary<TextMeshProUGUI, TextMeshProUGUI[]> _shadows = new();

    /// <summary>
    /// Subscribing here means the pre-render pass drives updates even before the first external
    /// LateUpdate call; the patch is attempted at once in case the roster assembly is already
    /// loaded.
    /// </summary>
    internal SummitRosterCompatibility(Harmony harmony)
    {
        _harmony = harmony;
        Canvas.willRenderCanvases += OnWillRenderCanvases;
        TryPatch();
    }

    /// <summary>
    /// The first caller in a frame supplies spectatorActive; later calls in the same frame return
    /// without work, so each frame's pass runs once whatever the call order.
    /// </summary>
    internal void LateUpdate(bool spectatorActive)
    {
        if (_giveUp)
            return;

        int frame = Time.frameCount;
        if (frame == _lastProcessedFrame)
            return;
        _lastProcessedFrame = frame;

        // Turning the option off undoes all layout changes and forgets the canvas bindings, so
        // turning it back on re-snapshots from the roster's current state.
        if (!Configuration.EnableSummitRosterCompatibility)
        {
            HideFocusArrow();
            RestoreLayout();
            ClearRuntimeBindings();
            return;
        }

        // A missing type only starts the miss counter below when no canvas is found either; a
        // canvas alone also sets _available.
        EnsureAvailable();

        Canvas foundCanvas = FindSummitRosterCanvas();
        if (foundCanvas != _canvas)
            SetCanvas(foundCanvas);

        // With nothing found on three processed frames in a row, for example at startup without
        // the roster installed, probing stops; any frame that finds something resets the counter.
        if (!_available && _canvas == null)
        {
            _unavailableFrames++;
            if (_unavailableFrames >= 3)
            {
                GiveUpPermanently();
                return;
            }

            HideFocusArrow();
            return;
        }

        _unavailableFrames = 0;

        // The type can be loaded while its canvas is absent or inactive, for example outside a
        // level, in which case only the arrow is hidden.
        if (_canvas == null)
        {
            HideFocusArrow();
            return;
        }

        // The map must be rebuilt before the filter, ranking and arrow steps, because each of them
        // looks labels up through it.
        RebuildCharacterLabelsMap();

        if (Configuration.MoveSummitRosterRight)
            MoveLayoutRight();
        else
            RestoreLayout();

        // Visibility runs before ranking and shadows so hidden labels are skipped by the shadow
        // pass, and ranking runs before shadows so shadows copy this frame's text.
        ApplyLabelVisibilityFilters();
        RefreshRankedLabels();
        ApplyLabelShadows();
        UpdateFocusArrow(spectatorActive);
    }

    /// <summary>
    /// Unsubscribing stops the pre-render calls; the Harmony postfix stays installed but now
    /// returns through the _giveUp check.
    /// </summary>
    private void GiveUpPermanently()
    {
        if (_giveUp)
            return;

        _giveUp = true;
        Canvas.willRenderCanvases -= OnWillRenderCanvases;
        HideFocusArrow();
        L10n.LogInfo(
            "Summit Roster not detected; stopped per-frame probing for this compatibility layer (zero residual overhead).",
            "未检测到 Summit Roster，已停止该兼容层的每帧探测（零残余开销）。");
    }

    // Exact dictionary key equality keeps duplicate names and late joins separate; the
    // altitude fallback covers GhostSpec lag and late joins after SR removed its Character.
    private void ApplyLabelVisibilityFilters()
    {
        if (_canvas == null)
            return;

        Dictionary<Character, GameObject> map = GetCharacterLabelsMap();
        if (map != null)
        {
            foreach (KeyValuePair<Character, GameObject> entry in map)
            {
                Character character = entry.Key;
                GameObject labelRoot = entry.Value;
                if (labelRoot == null)
                    continue;

                RectTransform labelRect = labelRoot.GetComponent<RectTransform>();
                if (labelRect == null)
                    continue;

                // A destroyed Character key compares equal to null under Unity's operator, so
                // labels of departed players are treated as stale and hidden.
                bool isStale = character == null || character.gameObject == null || !character.gameObject.activeInHierarchy;
                bool isGhostSpec = !isStale && Plugin.GsIntegration != null && Plugin.GsIntegration.IsLoaded &&
                    Plugin.GsIntegration.IsCharacterPermaSpectator(character);
                bool isOutOfBounds = !isStale && IsAltitudeOutOfBounds(character);
                bool shouldHide = isStale || isGhostSpec || isOutOfBounds;

                // activeSelf equal to shouldHide means the label is in the wrong state; for
                // example an active label whose character is a permanent spectator gets
                // SetActive(false), and nothing is written when the state is already right.
                if (labelRoot.activeSelf == shouldHide)
                {
                    labelRoot.SetActive(!shouldHide);
                    LogFilterOnce(character, shouldHide, isGhostSpec, isOutOfBounds, isStale);
                }
            }

            return;
        }

        // Name-based fallback for when the roster's dictionary could not be read this frame; it
        // matches labels by name or text through FindLabelForCharacter.
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null)
                continue;

            RectTransform labelRect = FindLabelForCharacter(character);
            if (labelRect == null)
                continue;

            bool isStale = character.gameObject == null || !character.gameObject.activeInHierarchy;
            bool isGhostSpec = !isStale && Plugin.GsIntegration != null && Plugin.GsIntegration.IsLoaded &&
                Plugin.GsIntegration.IsCharacterPermaSpectator(character);
            bool isOutOfBounds = !isStale && IsAltitudeOutOfBounds(character);
            bool shouldHide = isStale || isGhostSpec || isOutOfBounds;
            if (labelRect.gameObject.activeSelf == shouldHide)
            {
                labelRect.gameObject.SetActive(!shouldHide);
                LogFilterOnce(character, shouldHide, isGhostSpec, isOutOfBounds, isStale);
            }
        }
    }

    private static bool IsAltitudeOutOfBounds(Character character)
    {
        if (character == null)
            return false;

        try
        {
            // Example: Center.y of 1900 gives 3040, above 3000, so the label is hidden; any
            // exception reading Center leaves the label visible.
            return character.Center.y * 1.6f > OutOfBoundsAltitude;
        }
        catch
        {
            return false;
        }
    }

    private void LogFilterOnce(Character character, bool hidden, bool isGhostSpec, bool isOutOfBounds, bool isStale = false)
    {
        if (character == null)
            return;

        int characterId = character.GetInstanceID();
        // HashSet.Add returns false for an id already logged, so only the first toggle per
        // character is logged until ClearRuntimeBindings empties the set.
        if (!_loggedFilterIds.Add(characterId))
            return;

        string name = GetNickname(character) ?? "?";
        // Reasons are checked in the order stale, permanent spectator, altitude; when none applies
        // the label was shown again.
        string reasonEn = isStale ? "disabled stale Character" : (isGhostSpec ? "permanent spectator" : (isOutOfBounds ? $"altitude>{OutOfBoundsAltitude:0}m fallback" : "restored"));
        string reasonZh = isStale ? "已禁用残留 Character" : (isGhostSpec ? "永久观察者" : (isOutOfBounds ? $"海拔>{OutOfBoundsAltitude:0}m 兜底" : "已恢复"));
        L10n.LogInfo(
            $"[GS Compat] Summit Roster label '{name}' {(hidden ? "hidden" : "restored")} ({reasonEn})",
            $"[GS兼容] Summit Roster 标签 '{name}' 已{(hidden ? "隐藏" : "恢复")}（{reasonZh}）");
    }

    /// <summary>
    /// Mirrors the disabled path in LateUpdate and also unsubscribes from the canvas event; the
    /// Harmony patch itself is left to the owner of the Harmony instance.
    /// </summary>
    internal void Dispose()
    {
        Canvas.willRenderCanvases -= OnWillRenderCanvases;
        HideFocusArrow();
        RestoreLayout();
        ClearRuntimeBindings();
    }

    // Runs our write in Unity's pre-render UI pass; LateUpdate remains a
    // same-frame fallback.
    private void OnWillRenderCanvases() => LateUpdate(
        Plugin.CameraController != null && Plugin.CameraController.IsActive);
    /// <summary>
    /// Retries the type lookup each call until found, then attempts the patch, which TryPatch turns
    /// into a no-op after its first real attempt.
    /// </summary>
    private bool EnsureAvailable()
    {
        if (!_available)
            _available = FindSummitRosterType() != null;

        if (_available)
            TryPatch();

        return _available;
    }

    private void TryPatch()
    {
        if (_patchAttempted || _harmony == null)
            return;

        Type summitRosterType = FindSummitRosterType();
        if (summitRosterType == null)
            return;

        MethodInfo targetMethod = AccessTools.Method(summitRosterType, "LateUpdate");
        MethodInfo patchMethod = AccessTools.Method(typeof(SummitRosterCompatibility), nameof(ProgressMapLateUpdatePostfix));
        // The flag is set before the method checks, so a type without a LateUpdate method is
        // looked at only once.
        _patchAttempted = true;
        if (targetMethod == null || patchMethod == null)
            return;

        // Our postfix runs after the roster's own LateUpdate, so its label positions and texts for
        // the frame are already written when we adjust them.
        _harmony.Patch(targetMethod, postfix: new HarmonyMethod(patchMethod));
    }

    private static Type FindSummitRosterType()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly == null)
                continue;

            // The false argument makes GetType return null instead of throwing when the name is
            // absent.
            Type type = assembly.GetType(ProgressMapTypeName, false);
            if (type != null)
                return type;

            type = assembly.GetType(SummitRosterTypeName, false);
            if (type != null)
                return type;
        }

        return null;
    }

    /// <summary>
    /// Static because Harmony needs a static postfix; it reaches this instance through
    /// Plugin.SummitRoster and does nothing while that is null.
    /// </summary>
    private static void ProgressMapLateUpdatePostfix() => Plugin.SummitRoster?.LateUpdate(
        Plugin.CameraController != null && Plugin.CameraController.IsActive);

    // SR maintains its own Dictionary<Character, GameObject> named characterLabels as the
    // single source of truth for Character->Label mapping. RebuildCharacterLabelsMap copies it
    // each processed frame; null here means the name-based fallback is used.
    private Dictionary<Character, GameObject> GetCharacterLabelsMap()
    {
        if (!_labelMapValid)
            return null;

        return _labelMapCache;
    }

    private void RebuildCharacterLabelsMap()
    {
        // Cleared and marked invalid first, so an early return or exception below leaves consumers
        // on the name-based fallback instead of last frame's entries.
        _labelMapCache.Clear();
        _labelMapValid = false;

        try
        {
            if (_cachedSummitRosterType == null)
                _cachedSummitRosterType = FindSummitRosterType();
            if (_cachedSummitRosterType == null)
                return;

            if (_characterLabelsField == null)
                _characterLabelsField = AccessTools.Field(_cachedSummitRosterType, "characterLabels");
            if (_characterLabelsField == null)
                return;

            // The cached component is replaced when destroyed, inactive, or belonging to a
            // different canvas than the bound one.
            if (_cachedSummitRosterInstance == null || _cachedSummitRosterInstance.gameObject == null ||
                !_cachedSummitRosterInstance.gameObject.activeInHierarchy || !IsInstanceForCurrentCanvas(_cachedSummitRosterInstance))
            {
                _cachedSummitRosterInstance = FindCurrentSummitRosterInstance();
            }
            if (_cachedSummitRosterInstance == null)
                return;

            // The pattern test fails, and the map stays invalid, if the field is null or holds
            // another dictionary type.
            if (_characterLabelsField.GetValue(_cachedSummitRosterInstance) is not Dictionary<Character, GameObject> dict)
                return;

            foreach (KeyValuePair<Character, GameObject> entry in dict)
            {
                // Entries with a destroyed key, a missing label or a label without a RectTransform
                // are dropped, so every cached value has a RectTransform when copied.
                if (entry.Key == null || entry.Value == null || entry.Value.GetComponent<RectTransform>() == null)
                    continue;
                _labelMapCache[entry.Key] = entry.Value;
            }
            // An empty but readable dictionary still counts as valid, which disables the name
            // fallback for that frame.
            _labelMapValid = true;
        }
        catch
        {
            _labelMapValid = false;
        }
    }

    private Component FindCurrentSummitRosterInstance()
    {
        if (_cachedSummitRosterType == null)
            return null;

        // Prefers a static Instance field when it exists and points to an active object.
        var instanceField = AccessTools.Field(_cachedSummitRosterType, "Instance");
        var currentInstance = instanceField?.GetValue(null) as Component;
        if (currentInstance != null && currentInstance.gameObject != null && currentInstance.gameObject.activeInHierarchy)
            return currentInstance;

        // FindObjectsOfTypeAll also returns inactive and non-scene objects, so each result is
        // filtered for being an active component below.
        UnityEngine.Object[] roots = Resources.FindObjectsOfTypeAll(_cachedSummitRosterType);
        if (roots == null)
            return null;

        Component sameSceneFallback = null;
        foreach (UnityEngine.Object root in roots)
        {
            if (root is not Component rosterComponent || rosterComponent == null || rosterComponent.gameObject == null)
                continue;

            if (rosterComponent.gameObject.activeInHierarchy)
            {
                if (IsInstanceForCurrentCanvas(rosterComponent))
                    return rosterComponent;
                // The first active instance not tied to the canvas is kept only as a fallback if
                // no instance matches the canvas.
                sameSceneFallback ??= rosterComponent;
            }
        }

        return sameSceneFallback;
    }

    private bool IsInstanceForCurrentCanvas(Component component)
    {
        if (component == null || _canvas == null)
            return false;

        // The search includes inactive children and the component's own GameObject; if any canvas
        // is found, it alone decides the match.
        Canvas nestedCanvas = component.GetComponentInChildren<Canvas>(true);
        if (nestedCanvas != null)
            return nestedCanvas == _canvas;

        // Otherwise the component counts when the bound canvas is itself or one of its ancestors.
        Transform current = component.transform;
        while (current != null)
        {
            if (current == _canvas.transform)
                return true;
            current = current.parent;
        }

        // SR can keep a positioned singleton outside the ProgressMap parent.
        // Scene ownership is enough because SetCanvas clears bindings per scene.
        return component.gameObject.scene == _canvas.gameObject.scene;
    }

    private void SetCanvas(Canvas canvas)
    {
        // When SR swaps its canvas, restore the old bar/labels before forgetting them.
        int instanceId = canvas != null ? canvas.GetInstanceID() : 0;
        if (instanceId == _canvasInstanceId)
        {
            _canvas = canvas;
            return;
        }

        // Layout is restored while the old RectTransforms are still recorded, then every cache
        // tied to the old canvas is dropped.
        RestoreLayout();
        ClearRuntimeBindings();
        _canvas = canvas;
        _canvasInstanceId = instanceId;
    }

    private void ClearRuntimeBindings()
    {
        // Resets the instance, logs, snapshots, label map, shadows and arrow together;
        // _loggedCanvasFound and the reflection caches survive.
        _cachedSummitRosterInstance = null;
        _loggedFilterIds.Clear();
        _layoutAuditLogged = false;
        _originalStates.Clear();
        _labelMapCache.Clear();
        _labelMapValid = false;
        DestroyShadows();
        if (_focusArrow != null)
        {
            // Object.Destroy is deferred to the end of the frame, so the reference is cleared now
            // to stop further use.
            UnityEngine.Object.Destroy(_focusArrow);
            _focusArrow = null;
        }
    }

    private void DestroyShadows()
    {
        foreach (TextMeshProUGUI[] shadowPool in _shadows.Values)
        {
            if (shadowPool == null)
                continue;

            foreach (TextMeshProUGUI shadowText in shadowPool)
            {
                if (shadowText != null)
                    UnityEngine.Object.Destroy(shadowText.gameObject);
            }
        }

        _shadows.Clear();
    }

    private Canvas FindSummitRosterCanvas()
    {
        // The bound canvas is kept while it is active, avoiding a scene-wide search every frame.
        if (_canvas != null && _canvas.gameObject != null && _canvas.gameObject.activeInHierarchy)
            return _canvas;

        Canvas[] canvases = Resources.FindObjectsOfTypeAll<Canvas>();
        foreach (Canvas candidate in canvases)
        {
            // Inactive canvases and those with other names are skipped; a name match without a
            // direct AltitudeBar child is also rejected.
            if (candidate == null || !candidate.gameObject.activeInHierarchy || candidate.gameObject.name != CanvasName)
                continue;

            Transform bar = candidate.transform.Find(BarName);
            if (bar == null)
                continue;

            // Finding the canvas marks the integration available even if the type lookup has not
            // succeeded.
            _available = true;
            if (!_loggedCanvasFound)
            {
                L10n.LogInfo(
                    "Summit Roster UI detected; runtime layout compatibility enabled.",
                    "已检测到 Summit Roster UI，启用运行时布局兼容。");
                // Logged once per object lifetime, not per canvas, since ClearRuntimeBindings
                // leaves this flag set.
                _loggedCanvasFound = true;
            }

            return candidate;
        }

        return null;
    }

    private void MoveLayoutRight()
    {
        RectTransform bar = FindChildRect(BarName);
        // Default used for labels and ticks when no bar exists, matching where the bar would be
        // placed.
        float barX = -LeftOffset;

        if (bar != null)
        {
            Remember(bar);
            // Keeps the bar's vertical position and pivot, only switching it to the right-middle
            // anchor at x = -60.
            SetRightAnchored(bar, new Vector2(-LeftOffset, bar.anchoredPosition.y), bar.pivot);
            // Read back after the write, so with the bar present barX is also -60; labels, text
            // and ticks all line up on it.
            barX = bar.anchoredPosition.x;
        }

        RectTransform peakText = FindChildRect(PeakTextName);
        if (peakText != null)
        {
            Remember(peakText);
            SetRightAnchored(peakText, new Vector2(barX, peakText.anchoredPosition.y), peakText.pivot);
        }

        // Only direct children of the canvas named Label_… or Tick are moved; both are re-placed
        // every frame because their y positions keep changing.
        foreach (RectTransform label in FindLabelRects())
            MoveLabelRight(label, barX);

        foreach (RectTransform tick in FindTickRects())
            MoveTickRight(tick, barX);

        LogLayoutAuditIfNeeded(bar);
    }

    private void MoveLabelRight(RectTransform label, float barX)
    {
        Remember(label);
        // Left-middle pivot plus zero width below make the label's left edge and its pivot sit
        // exactly on the bar line.
        SetRightAnchored(label, new Vector2(barX, label.anchoredPosition.y), new Vector2(0f, 0.5f));
        // Width 0 lets the marker and text below anchor to a single x that equals barX.
        label.sizeDelta = new Vector2(0f, label.sizeDelta.y);

        RectTransform marker = FindChildRect(label, "Marker");
        if (marker != null)
        {
            Remember(marker);
            // The marker is anchored at the label's left-middle, which is the bar line; pivot
            // (0.5,1) centers its 10 units of width on the line and hangs its 5 units of height
            // below the label's middle.
            marker.anchorMax = marker.anchorMin = new Vector2(0f, 0.5f);
            marker.pivot = new Vector2(0.5f, 1f);
            marker.sizeDelta = new Vector2(MarkerWidth, MarkerHeight);
            marker.anchoredPosition = Vector2.zero;
        }

        TextMeshProUGUI text = FindLabelText(label);
        if (text != null)
        {
            RectTransform textRect = text.rectTransform;
            Remember(textRect);
            // Right pivot anchored at the label's left edge with x = -20 ends the text 20 units
            // left of the bar, and right alignment keeps longer names growing leftward away from
            // the bar.
            textRect.anchorMax = textRect.anchorMin = new Vector2(0f, 0.5f);
            textRect.pivot = new Vector2(1f, 0.5f);
            textRect.anchoredPosition = new Vector2(-TextPadding, 0f);

            text.alignment = TextAlignmentOptions.Right;
        }
    }

    private void MoveTickRight(RectTransform tick, float barX)
    {
        Remember(tick);
        // A center pivot puts each tick's middle on the bar line.
        SetRightAnchored(tick, new Vector2(barX, tick.anchoredPosition.y), new Vector2(0.5f, 0.5f));
    }

    private void RestoreLayout()
    {
        // Destroyed RectTransforms compare equal to null and are skipped; the snapshot list is
        // cleared afterwards either way.
        foreach (KeyValuePair<RectTransform, RectState> entry in _originalStates)
        {
            if (entry.Key == null)
                continue;

            Vector2 currentAnchoredPosition = entry.Key.anchoredPosition;
            Vector2 currentSizeDelta = entry.Key.sizeDelta;
            // The roster moves labels up and down by altitude, so for labels only the original x
            // is restored and the current y is kept.
            bool restoreCurrentY = entry.Key.name.StartsWith(LabelPrefix);

            entry.Value.Apply(entry.Key);

            if (restoreCurrentY)
                entry.Key.anchoredPosition = new Vector2(entry.Value.AnchoredPosition.x, currentAnchoredPosition.y);

            // Text rects keep their current size, which RefreshRankedLabels sets from the rank
            // text, and get back their original alignment.
            TextMeshProUGUI text = entry.Key.GetComponent<TextMeshProUGUI>();
            if (text != null)
            {
                entry.Key.sizeDelta = currentSizeDelta;
                text.alignment = entry.Value.Alignment;
            }
        }

        _originalStates.Clear();
    }

    private void ApplyLabelShadows()
    {
        if (_canvas == null)
            return;

        foreach (RectTransform label in FindLabelRects())
        {
            // Labels hidden by the filter are skipped, so their shadows stop being repositioned
            // until the label is shown again.
            if (label == null || !label.gameObject.activeInHierarchy)
                continue;

            TextMeshProUGUI mainText = FindLabelText(label);
            if (mainText == null)
                continue;

            EnsureShadows(mainText);
            SyncShadows(mainText);
        }
    }

    private void EnsureShadows(TextMeshProUGUI mainText)
    {
        // A pool is reused when it has all eight entries and the first is still alive; otherwise a
        // fresh pool is made.
        if (_shadows.TryGetValue(mainText, out TextMeshProUGUI[] existing) && existing != null && existing.Length == _shadowOffsets.Length && existing[0] != null)
            return;

        RectTransform mainRect = mainText.rectTransform;
        Transform parent = mainRect.parent;
        int mainSibling = mainRect.GetSiblingIndex();

        TextMeshProUGUI[] pool = new TextMeshProUGUI[_shadowOffsets.Length];
        for (int i = 0; i < _shadowOffsets.Length; i++)
        {
            // Inserting each shadow at the text's original index pushes the text one place later
            // each time, so after eight inserts the text is drawn last, above all shadows.
            GameObject shadowObj = new(ShadowNamePrefix + i, typeof(RectTransform), typeof(TextMeshProUGUI));
            shadowObj.transform.SetParent(parent, false);
            shadowObj.transform.SetSiblingIndex(mainSibling);
            TextMeshProUGUI shadowText = shadowObj.GetComponent<TextMeshProUGUI>();
            // Shadows ignore raycasts so they cannot block clicks aimed at the label, and no
            // wrapping keeps their line breaks identical to a single-line main text.
            shadowText.raycastTarget = false;
            shadowText.textWrappingMode = TextWrappingModes.NoWrap;
            pool[i] = shadowText;
        }

        _shadows[mainText] = pool;
    }

    private void SyncShadows(TextMeshProUGUI mainText)
    {
        if (!_shadows.TryGetValue(mainText, out TextMeshProUGUI[] pool) || pool == null)
            return;

        RectTransform mainRect = mainText.rectTransform;
        Vector2 anchoredPos = mainRect.anchoredPosition;
        Vector2 anchorMin = mainRect.anchorMin;
        Vector2 anchorMax = mainRect.anchorMax;
        Vector2 pivot = mainRect.pivot;
        Vector2 sizeDelta = mainRect.sizeDelta;
        string textValue = mainText.text;
        TMP_FontAsset font = mainText.font;
        float fontSize = mainText.fontSize;
        TextAlignmentOptions alignment = mainText.alignment;
        FontStyles fontStyle = mainText.fontStyle;

        for (int i = 0; i < _shadowOffsets.Length; i++)
        {
            TextMeshProUGUI shadow = pool[i];
            if (shadow == null)
                continue;

            // Font, size, alignment, style, color and rect shape are recopied only when the text
            // differs, which the rank and height text does often.
            if (shadow.text != textValue)
            {
                shadow.text = textValue;
                if (font != null && shadow.font != font)
                    shadow.font = font;
                shadow.fontSize = fontSize;
                shadow.alignment = alignment;
                shadow.fontStyle = fontStyle;
                shadow.color = _shadowColor;

                RectTransform shadowRect = shadow.rectTransform;
                shadowRect.anchorMin = anchorMin;
                shadowRect.anchorMax = anchorMax;
                shadowRect.pivot = pivot;
                shadowRect.sizeDelta = sizeDelta;
            }

            // Position is synced every frame; for offset (-1,0) and a text at (-20,0) the shadow
            // sits at (-21.5,0).
            shadow.rectTransform.anchoredPosition = anchoredPos + _shadowOffsets[i] * ShadowSpread;
        }
    }

    private void UpdateFocusArrow(bool spectatorActive)
    {
        // The arrow is shown only while spectating with the option on and a focused player
        // available.
        Character focused = spectatorActive && Configuration.ShowSummitRosterFocusArrow
            ? Plugin.CameraController?.FocusedPlayer
            : null;
        // A missing or distant camera counts as too far, which hides the arrow.
        if (focused == null || _canvas == null || IsFocusTooFar(focused))
        {
            HideFocusArrow();
            return;
        }

        RectTransform label = FindLabelForCharacter(focused);
        if (label == null)
        {
            HideFocusArrow();
            return;
        }

        TextMeshProUGUI labelText = FindLabelText(label);
        if (labelText == null)
        {
            HideFocusArrow();
            return;
        }

        EnsureFocusArrow(label, labelText);
        PositionFocusArrow(label, labelText);

        // The arrow takes the player's color with alpha fixed at 0.95.
        Color color = PlayerOverlayLabel.GetPlayerColor(focused);
        color.a = 0.95f;
        Image arrowImage = _focusArrow.GetComponent<Image>();
        if (arrowImage != null)
            arrowImage.color = color;

        _focusArrow.SetActive(true);
    }

    private void EnsureFocusArrow(RectTransform label, TextMeshProUGUI labelText)
    {
        // The arrow is reused while it is still a child of the same label; switching focus
        // destroys it and builds a new one under the new label.
        if (_focusArrow != null && _focusArrow.transform.parent == label)
            return;

        if (_focusArrow != null)
            UnityEngine.Object.Destroy(_focusArrow);

        _focusArrow = new GameObject(FocusArrowName, typeof(RectTransform), typeof(Image));
        _focusArrow.transform.SetParent(label, false);

        Image arrowImage = _focusArrow.GetComponent<Image>();
        arrowImage.sprite = PlayerOverlayLabel.GetArrowOuterSprite(SpectatorArrowStyle.RoundedGlass);
        arrowImage.raycastTarget = false;
        arrowImage.preserveAspect = true;

        // Keep a small label-friendly footprint so SR's ranked rows stay readable.
        float arrowWidth = Mathf.Max(8f, labelText.fontSize * FocusArrowScale);
        // Example: font size 20 gives width max(8, 10) = 10 and height 10 × 19 / 16 = 11.875; font
        // size 12 would give 6, raised to the minimum of 8.
        float arrowHeight = arrowWidth * 19f / 16f;
        RectTransform rectTransform = _focusArrow.GetComponent<RectTransform>();
        rectTransform.sizeDelta = new Vector2(arrowWidth, arrowHeight);
        // Rotates the sprite a quarter turn about the screen axis.
        rectTransform.localEulerAngles = new Vector3(0f, 0f, 90f);
    }

    private void PositionFocusArrow(RectTransform label, TextMeshProUGUI labelText)
    {
        RectTransform arrowRect = _focusArrow.GetComponent<RectTransform>();
        RectTransform textRect = labelText.rectTransform;

        // The larger of the rect width and the text's preferred width is used, so a rect narrower
        // than its text still clears the text.
        float textWidth = Mathf.Max(textRect.sizeDelta.x, labelText.preferredWidth);
        // Example: font size 20 gives -3.6, nudging the arrow slightly below the label's middle.
        float yOffset = -labelText.fontSize * 0.18f;

        if (Configuration.MoveSummitRosterRight)
        {
            // The arrow points toward the bar, so place it to the left of its
            // right-aligned text.
            arrowRect.anchorMax = arrowRect.anchorMin = new Vector2(0f, 0.5f);
            arrowRect.pivot = new Vector2(0.5f, 0.5f);
            // With the text's right edge at x = -20 and a width of 80, the text starts at -100 and
            // the arrow center goes to -110.
            arrowRect.anchoredPosition = new Vector2(textRect.anchoredPosition.x - textWidth - FocusArrowGap, yOffset);
        }
        else
        {
            // Keep its near edge just left of SR's left-pivot text rectangle.
            arrowRect.anchorMax = arrowRect.anchorMin = new Vector2(0f, 0.5f);
            arrowRect.pivot = new Vector2(0.5f, 0.5f);
            // Uses the text's anchored x minus 12, so with the text at 0 the arrow center sits at
            // -12.
            arrowRect.anchoredPosition = new Vector2(textRect.anchoredPosition.x - FocusArrowGap - 2f, yOffset);
        }
    }

    private void RefreshRankedLabels()
    {
        // Uses the same exclusions as the visibility filter, so ranks count only the characters
        // whose labels stay visible.
        List<Character> activeCharacters = new();
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || character.gameObject == null || !character.gameObject.activeInHierarchy)
                continue;

            if (Plugin.GsIntegration != null && Plugin.GsIntegration.IsCharacterPermaSpectator(character))
                continue;

            if (IsAltitudeOutOfBounds(character))
                continue;

            activeCharacters.Add(character);
        }

        // Sorted by descending height, so the highest character gets rank 1; heights that cannot
        // be read sort as 0.
        activeCharacters.Sort((a, b) => GetHeightMeters(b).CompareTo(GetHeightMeters(a)));

        for (int i = 0; i < activeCharacters.Count; i++)
        {
            Character character = activeCharacters[i];
            RectTransform label = FindLabelForCharacter(character);
            if (label == null)
                continue;

            TextMeshProUGUI text = FindLabelText(label);
            if (text == null)
                continue;

            string name = GetNickname(character);
            if (string.IsNullOrEmpty(name))
                name = character.characterName;
            if (string.IsNullOrEmpty(name))
                name = "Unknown";

            // Example: heights 310.6 and 150.4 for players B and A yield "1.B 311m" and "2.A
            // 150m"; the name falls back to characterName, then "Unknown".
            text.text = $"{i + 1}.{name} {Mathf.RoundToInt(GetHeightMeters(character))}m";
            // Sizes the text rect to 110 percent of the preferred width and height, so the new
            // text fits without wrapping.
            text.rectTransform.sizeDelta = text.GetPreferredValues() * 1.1f;
        }
    }

    private static bool IsFocusTooFar(Character focused)
    {
        // Prefers the camera-movement singleton's transform and falls back to the main camera
        // component.
        Transform cameraTransform = Zorro.Core.Singleton<MainCameraMovement>.Instance != null
            ? Zorro.Core.Singleton<MainCameraMovement>.Instance.transform
            : MainCamera.instance != null && MainCamera.instance.cam != null
                ? MainCamera.instance.cam.transform
                : null;
        if (cameraTransform == null || focused == null)
            return true;

        Vector3 focusPoint = GetCharacterFocusPoint(focused);
        return Vector3.Distance(cameraTransform.position, focusPoint) > FocusArrowMaxDistance;
    }

    private void HideFocusArrow()
    {
        if (_focusArrow != null)
            _focusArrow.SetActive(false);
    }

    private RectTransform FindLabelForCharacter(Character character)
    {
        Dictionary<Character, GameObject> map = GetCharacterLabelsMap();
        if (map != null)
        {
            // Direct Character lookup — no RectTransform enumeration/getcomponent per character.
            if (character != null && map.TryGetValue(character, out GameObject labelObj) && labelObj != null)
            {
                RectTransform rt = labelObj.GetComponent<RectTransform>();
                if (rt != null)
                    return rt;
            }

            // When the map is valid, a missing entry means no label; the name search below is used
            // only when the map could not be read.
            return null;
        }

        // Either the player's nickname or the character name may match; both are null-tolerant in
        // MatchesLabel and StartsWithName.
        string playerName = GetNickname(character);
        string characterName = character != null ? character.characterName : null;

        foreach (RectTransform label in FindLabelRects())
        {
            if (label.gameObject == null || !label.gameObject.activeInHierarchy)
                continue;
            string labelName = label.gameObject.name;
            // First tries the label object's name, which must equal Label_ followed by the name
            // exactly.
            if (MatchesLabel(labelName, playerName) || MatchesLabel(labelName, characterName))
                return label;

            TextMeshProUGUI text = FindLabelText(label);
            // Then tries the visible text, which works both for the roster's own text and for the
            // ranked form written by RefreshRankedLabels.
            if (text != null && (StartsWithName(text.text, playerName) || StartsWithName(text.text, characterName)))
                return label;
        }

        return null;
    }

    private static string GetNickname(Character character)
    {
        try
        {
            // Null-conditional access returns null at any missing link, and the catch turns any
            // other failure into null as well.
            return character?.refs?.view?.Owner?.NickName;
        }
        catch
        {
            return null;
        }
    }

    private static float GetHeightMeters(Character character)
    {
        try
        {
            if (character?.refs?.stats != null)
                return character.refs.stats.heightInMeters;
        }
        catch
        {
        }

        // 0 is returned when stats are missing or reading them throws.
        return 0f;
    }

    private static Vector3 GetCharacterFocusPoint(Character character)
    {
        try
        {
            // Tries Head, then Center, then the transform position, each only if the previous one
            // throws.
            return character.Head;
        }
        catch
        {
            try
            {
                return character.Center;
            }
            catch
            {
                return character != null ? character.transform.position : Vector3.zero;
            }
        }
    }

    private static bool MatchesLabel(string labelName, string playerName)
    {
        // An empty name never matches, so a label called just "Label_" is not taken for a player
        // without a name.
        return !string.IsNullOrEmpty(playerName) && labelName == LabelPrefix + playerName;
    }

    private static bool StartsWithName(string text, string playerName)
    {
        if (string.IsNullOrEmpty(playerName) || string.IsNullOrEmpty(text))
            return false;

        // The trailing space stops "Al" from matching "Alice 120m" while "Alice 120m" still
        // matches "Alice".
        if (text.StartsWith(playerName + " "))
            return true;

        // Otherwise skips past the first dot, so "2.Alice 150m" matches "Alice"; text with no dot,
        // or ending at the dot, does not match.
        int separator = text.IndexOf('.');
        return separator >= 0 && separator + 1 < text.Length && text.Substring(separator + 1).StartsWith(playerName + " ");
    }

    private RectTransform FindChildRect(string name)
    {
        // Unity's bool conversion treats a destroyed canvas as missing.
        if (!_canvas)
            return null;

        return FindChildRect(_canvas.transform, name);
    }

    private static RectTransform FindChildRect(Transform parent, string name)
    {
        if (parent == null)
            return null;

        Transform child = parent.Find(name);
        return child != null ? child.GetComponent<RectTransform>() : null;
    }

    private static TextMeshProUGUI FindLabelText(RectTransform label)
    {
        RectTransform textRect = FindChildRect(label, "Text");
        return textRect != null ? textRect.GetComponent<TextMeshProUGUI>() : null;
    }

    private void LogLayoutAuditIfNeeded(RectTransform bar)
    {
        // Runs only in debug mode and once per canvas binding, since ClearRuntimeBindings resets
        // the flag.
        if (_layoutAuditLogged || !Configuration.DebugMode || bar == null)
            return;

        foreach (RectTransform label in FindLabelRects())
        {
            RectTransform marker = FindChildRect(label, "Marker");
            TextMeshProUGUI text = FindLabelText(label);
            if (marker == null || text == null)
                continue;

            // The first label with both a marker and a text is audited; labels lacking either are
            // skipped.
            _layoutAuditLogged = true;
            RectTransform tick = FindFirstTickRect();
            // World-space x difference between marker and bar centers; a value near zero means the
            // marker sits on the bar's center line.
            float xOffset = marker.TransformPoint(marker.rect.center).x - bar.TransformPoint(bar.rect.center).x;
            string tickAuditEn = tick != null
                ? $" Tick[{DescribeRect(tick)}] Tick center X - Bar center X={tick.TransformPoint(tick.rect.center).x - bar.TransformPoint(bar.rect.center).x:0.###}"
                : string.Empty;
            string tickAuditZh = tick != null
                ? $" Tick[{DescribeRect(tick)}] Tick中心X-Bar中心X={tick.TransformPoint(tick.rect.center).x - bar.TransformPoint(bar.rect.center).x:0.###}"
                : string.Empty;

            L10n.LogInfo(
                $"Summit Roster coordinate audit: Bar[{DescribeRect(bar)}] Label[{DescribeRect(label)}] Marker[{DescribeRect(marker)}] Text[{DescribeRect(text.rectTransform)}] Marker center X - Bar center X={xOffset:0.###}{tickAuditEn}",
                $"SummitRoster坐标审计: Bar[{DescribeRect(bar)}] Label[{DescribeRect(label)}] Marker[{DescribeRect(marker)}] Text[{DescribeRect(text.rectTransform)}] Marker中心X-Bar中心X={xOffset:0.###}{tickAuditZh}");
            return;
        }
    }

    private static string DescribeRect(RectTransform rect)
    {
        if (rect == null)
            return "null";

        return $"anchorMin={rect.anchorMin}, anchorMax={rect.anchorMax}, pivot={rect.pivot}, size={rect.sizeDelta}, pos={rect.anchoredPosition}";
    }

    private List<RectTransform> FindLabelRects()
    {
        List<RectTransform> labels = new();
        if (!_canvas)
            return labels;

        for (int i = 0; i < _canvas.transform.childCount; i++)
        {
            Transform child = _canvas.transform.GetChild(i);
            // Only direct children of the canvas are searched, not nested ones.
            if (child != null && child.name.StartsWith(LabelPrefix))
            {
                RectTransform rect = child.GetComponent<RectTransform>();
                if (rect != null)
                    labels.Add(rect);
            }
        }

        return labels;
    }

    private List<RectTransform> FindTickRects()
    {
        List<RectTransform> ticks = new();
        if (!_canvas)
            return ticks;

        for (int i = 0; i < _canvas.transform.childCount; i++)
        {
            Transform child = _canvas.transform.GetChild(i);
            // Tick names must match exactly, unlike labels, which match by prefix.
            if (child != null && child.name == TickName)
            {
                RectTransform rect = child.GetComponent<RectTransform>();
                if (rect != null)
                    ticks.Add(rect);
            }
        }

        return ticks;
    }

    private RectTransform FindFirstTickRect()
    {
        if (!_canvas)
            return null;

        // Transform.Find by a plain name checks direct children only and returns the first match.
        Transform tick = _canvas.transform.Find(TickName);
        return tick != null ? tick.GetComponent<RectTransform>() : null;
    }

    private void Remember(RectTransform rect)
    {
        // Only the first snapshot is kept, so the per-frame moves never overwrite the roster's
        // original state.
        if (rect != null && !_originalStates.ContainsKey(rect))
            _originalStates[rect] = new RectState(rect);
    }

    private static void SetRightAnchored(RectTransform rect, Vector2 anchoredPosition, Vector2 pivot)
    {
        // Anchoring both corners at the right-middle of the parent makes anchoredPosition an
        // offset from that point, so x = -60 means 60 units in from the right edge.
        rect.anchorMax = rect.anchorMin = new Vector2(1f, 0.5f);
        rect.pivot = pivot;
        rect.anchoredPosition = anchoredPosition;
    }

    /// <summary>
    /// Immutable snapshot of a RectTransform's layout values, plus text alignment when the same
    /// object carries a TextMeshProUGUI.
    /// </summary>
    private sealed class RectState
    {
        private readonly Vector2 _anchorMin;
        private readonly Vector2 _anchorMax;
        private readonly Vector2 _pivot;
        private readonly Vector2 _anchoredPosition;
        private readonly Vector2 _sizeDelta;

        internal RectState(RectTransform rect)
        {
            _anchorMin = rect.anchorMin;
            _anchorMax = rect.anchorMax;
            _pivot = rect.pivot;
            _anchoredPosition = rect.anchoredPosition;
            _sizeDelta = rect.sizeDelta;

            TextMeshProUGUI text = rect.GetComponent<TextMeshProUGUI>();
            // Left is stored for rects without text; RestoreLayout applies the alignment only when
            // a text component is present.
            Alignment = text != null ? text.alignment : TextAlignmentOptions.Left;
        }

        internal TextAlignmentOptions Alignment { get; }
        internal Vector2 AnchoredPosition => _anchoredPosition;

        /// <summary>
        /// Restores all five layout values; RestoreLayout then overrides y for labels and size for
        /// texts.
        /// </summary>
        internal void Apply(RectTransform rect)
        {
            rect.anchorMin = _anchorMin;
            rect.anchorMax = _anchorMax;
            rect.pivot = _pivot;
            rect.anchoredPosition = _anchoredPosition;
            rect.sizeDelta = _sizeDelta;
        }
    }
}
