/*
 * Draws a name label for each player on a screen-space overlay canvas while spectating. The first
 * call creates one canvas that survives scene loads, together with an inactive label prefab. Each
 * non-bot Character gets a PlayerOverlayLabel, keyed by instance ID and cloned from that prefab.
 * Every LateUpdate registers newly seen characters and, on the frame spectating turns on or off,
 * suppresses or restores BpdIntegration. It then removes or updates each label with the camera,
 * visibility, cycle state and whether it is the followed target. UpdateInput toggles visibility
 * and cycles modes only while spectating. A scene load or Dispose destroys all labels.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PeakSpectatorMode;

internal sealed class SpectatorOverlay
{
    /// <summary>
    /// Keys are Unity instance IDs, so one Character never gets two labels.
    /// </summary>
    private readonly Dictionary<int, PlayerOverlayLabel> _labels = [];
    /// <summary>
    /// LateUpdate loops over this copy of the keys because it removes entries from _labels inside
    /// the loop. Enumerating the dictionary itself would throw on modification.
    /// </summary>
    private readonly List<int> _keyBuffer = [];
    private readonly List<TMP_FontAsset> _fonts = [];
    private Canvas? _canvas;
    private Transform? _canvasTransform;
    private GameObject? _labelPrefab;
    private TMP_FontAsset? _font;
    private bool _initialized;
    private OverlayCycleState _cycleState;
    /// <summary>
    /// Not reset when spectating ends, unlike _cycleState, so a hidden overlay stays hidden in the
    /// next session.
    /// </summary>
    private bool _runtimeOverlayVisible = true;
    private bool _wasSpectatorActive;

    internal SpectatorOverlay()
    {
        // The static event holds this handler until Dispose unsubscribes it.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    internal void Dispose()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        ClearAll();
        if (_canvas != null)
        {
            Object.Destroy(_canvas.gameObject);
        }
    }

    internal void TryInitialize()
    {
        if (_initialized)
        {
            return;
        }
        CreateCanvas();
        _initialized = true;
    }

    internal void RegisterCharacter(Character character)
    {
        if (character == null || character.isBot)
        {
            return;
        }
        // Lazy initialization makes sure the canvas and prefab exist before Instantiate uses them
        // below.
        if (!_initialized)
        {
            TryInitialize();
        }

        int id = character.GetInstanceID();
        if (_labels.ContainsKey(id))
        {
            return;
        }

        GameObject go = Object.Instantiate(_labelPrefab!, _canvasTransform!);
        go.name = "SpectatorPlayerLabel";
        // 420 by 150 is in reference units of the 1920x1080 scaler set up in CreateCanvas.
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(420f, 150f);
        go.SetActive(false);
        PlayerOverlayLabel overlay = new PlayerOverlayLabel(character, go, _font!);
        _labels.Add(id, overlay);
    }

    internal void UnregisterCharacter(Character character)
    {
        if (character == null)
        {
            return;
        }

        int id = character.GetInstanceID();
        if (_labels.TryGetValue(id, out PlayerOverlayLabel overlay))
        {
            overlay.Destroy();
            _labels.Remove(id);
        }
    }

    internal void UpdateInput(bool spectatorActive)
    {
        if (!spectatorActive)
        {
            return;
        }

        if (Input.GetKeyDown(Configuration.ToggleOverlayKey.Value))
        {
            _runtimeOverlayVisible = !_runtimeOverlayVisible;
        }

        if (Input.GetKeyDown(Configuration.OverlayCycleKey.Value))
        {
            // Wraps through three states. From state 2, 2 + 1 = 3, and 3 % 3 = 0.
            _cycleState = (OverlayCycleState)(((int)_cycleState + 1) % 3);
            L10n.LogDebug(
                "[Overlay] Cycle state -> " + _cycleState,
                "[Overlay] 循环状态 -> " + _cycleState);
        }
    }

    internal void LateUpdate(bool spectatorActive)
    {
        if (!_initialized)
        {
            TryInitialize();
        }

        EnsureAllCharactersRegistered();

        // Runs only on the frame the spectator flag flips. Leaving spectating resets the cycle to
        // All, so each session starts there.
        if (spectatorActive != _wasSpectatorActive)
        {
            if (spectatorActive)
            {
                Plugin.BpdIntegration?.Suppress();
            }
            else
            {
                Plugin.BpdIntegration?.Restore();
                _cycleState = OverlayCycleState.All;
            }
            _wasSpectatorActive = spectatorActive;
        }

        // Labels are not skipped when show is false. Every label still receives Update with that
        // value.
        bool show = spectatorActive && Configuration.ShowOverlay && _runtimeOverlayVisible;
        Camera? cam = GetCamera();
        Character? followingTarget = Plugin.CameraController?.FollowingTarget;

        _keyBuffer.Clear();
        _keyBuffer.AddRange(_labels.Keys);

        foreach (int key in _keyBuffer)
        {
            PlayerOverlayLabel label = _labels[key];
            // Checked before updating, so a label flagged for removal is destroyed and never
            // updated again.
            if (label.ShouldRemove())
            {
                label.Destroy();
                _labels.Remove(key);
                continue;
            }

            bool isFollowTarget = followingTarget != null && label.MatchesCharacter(followingTarget);
            label.Update(cam, show, _cycleState, isFollowTarget);
        }
    }

    private void EnsureAllCharactersRegistered()
    {
        // Scans every character each frame. The ContainsKey test limits this to one registration
        // per character, and RegisterCharacter repeats that check.
        foreach (Character character in Character.AllCharacters)
        {
            if (character != null && !character.isBot && !_labels.ContainsKey(character.GetInstanceID()))
            {
                RegisterCharacter(character);
            }
        }
    }

    private void CreateCanvas()
    {
        if (_canvas != null)
        {
            return;
        }

        InitializeFont();

        GameObject canvasGO = new GameObject("PeakSpectatorOverlayCanvas");
        // The canvas and prefab persist across scenes, while labels are cleared on each load, so
        // _initialized stays true and they are reused.
        Object.DontDestroyOnLoad(canvasGO);
        canvasGO.layer = 5;
        _canvas = canvasGO.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.sortingOrder = 1000;

        CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);

        canvasGO.AddComponent<GraphicRaycaster>();

        _canvasTransform = canvasGO.transform;

        // Create prefab
        _labelPrefab = new GameObject("SpectatorLabelPrefab");
        // As a child of the canvas, the prefab is destroyed along with it in Dispose.
        _labelPrefab.transform.SetParent(_canvasTransform, false);
        _labelPrefab.layer = 5;
        _labelPrefab.AddComponent<RectTransform>();
        CanvasGroup cg = _labelPrefab.AddComponent<CanvasGroup>();
        cg.blocksRaycasts = false;
        cg.interactable = false;
        _labelPrefab.SetActive(false);
    }

    private void InitializeFont()
    {
        _fonts.Clear();
        // FindObjectsOfTypeAll also returns loaded assets that are not in a scene. Fonts without
        // an atlas texture or a name are dropped.
        foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (font != null && font.atlasTexture != null && !string.IsNullOrEmpty(font.name))
            {
                _fonts.Add(font);
            }
        }

        // Sorting by name makes the pick deterministic: the alphabetically first match of the
        // earliest substring tier wins. The last fallback is the first font overall, or null if
        // none qualified.
        _fonts.Sort((a, b) => string.Compare(a.name, b.name));
        _font = _fonts.FirstOrDefault(f => f.name.ToLowerInvariant().Contains("daruma"))
             ?? _fonts.FirstOrDefault(f => f.name.ToLowerInvariant().Contains("noto"))
             ?? _fonts.FirstOrDefault(f => f.name.ToLowerInvariant().Contains("liberation"))
             ?? _fonts.FirstOrDefault();
    }

    private void ClearAll()
    {
        foreach (PlayerOverlayLabel label in _labels.Values)
        {
            label.Destroy();
        }
        _labels.Clear();
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Labels point at characters from the previous scene. Clearing them lets
        // EnsureAllCharactersRegistered rebuild the set from Character.AllCharacters.
        ClearAll();
    }

    private static Camera? GetCamera()
    {
        // Prefers MainCamera's own camera and falls back to Camera.main, which can itself be null.
        return MainCamera.instance != null && MainCamera.instance.cam != null
            ? MainCamera.instance.cam
            : Camera.main;
    }
}
