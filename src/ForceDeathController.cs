/*
 * Shows a warning overlay and, after a sustained Alt+key hold, calls the game's Die method on the
 * local player. Update must run every frame. Each frame it either adds unscaled time to a hold
 * timer and fades the overlay in, or resets the timer and fades the overlay out. The overlay is
 * built lazily on the first qualifying frame and survives scene loads until Dispose destroys it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakSpectatorMode;

internal sealed class ForceDeathController
{
    /// <summary>
    /// Resolved once by reflection; if the method is missing this stays null and ForceDie silently
    /// does nothing.
    /// </summary>
    private readonly MethodInfo? _dieMethod = AccessTools.Method(typeof(Character), "Die");
    private GameObject? _root;
    private CanvasGroup? _group;
    private TextMeshProUGUI? _text;
    private float _holdTime;
    private bool _triggered;

    /// <summary>
    /// Guards run in order: feature disabled, GhostSpectator taking over, combo not held, no living
    /// local character. Any of these resets state, so releasing a key for a single frame restarts
    /// the countdown.
    /// </summary>
    internal void Update()
    {
        if (!Configuration.EnableForcedDeath)
        {
            ResetState();
            return;
        }

        // GhostSpectator 接管时（IsActive=true）不走本地强制死亡。
        if (Plugin.GsIntegration != null && Plugin.GsIntegration.IsActive)
        {
            ResetState();
            return;
        }

        bool holding = IsHoldingCombo();
        var character = Character.localCharacter;

        if (!holding || character == null || CharacterState.IsDead(character))
        {
            ResetState();
            return;
        }

        EnsureUi();
        // Unscaled time keeps the countdown running even while the game's time scale is zero or
        // slowed.
        _holdTime += Time.unscaledDeltaTime;
        // The hold time is clamped to at least one second: a configured 0.5 gives total 1, and
        // after 0.5 s held the progress is 0.5 and the text reads 0.5/1.0s.
        float total = Mathf.Max(1f, Configuration.ForcedDeathHoldSeconds);
        float progress = Mathf.Clamp01(_holdTime / total);
        // At a rate of 8 per second, a full fade from 0 to 1 takes about 0.125 s.
        _group!.alpha = Mathf.MoveTowards(_group.alpha, 1f, Time.unscaledDeltaTime * 8f);
        _text!.text = L10n.Game(
            $"Warning: keep holding Alt+{Configuration.ForcedDeathKey.Value} to force death\n{progress * total:0.0}/{total:0.0}s",
            $"警告：继续按住 Alt+{Configuration.ForcedDeathKey.Value} 将强制死亡\n{progress * total:0.0}/{total:0.0}s");

        // ResetState clears _triggered straight away and zeroes the timer, so another attempt
        // needs a new full hold.
        if (!_triggered && _holdTime >= total)
        {
            _triggered = true;
            ForceDie();
            ResetState();
        }
    }

    internal void Dispose()
    {
        if (_root != null)
            UnityEngine.Object.Destroy(_root);
    }

    private bool IsHoldingCombo()
    {
        return (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
            && Input.GetKey(Configuration.ForcedDeathKey.Value);
    }

    private void ForceDie()
    {
        try
        {
            _dieMethod?.Invoke(null, null);
        }
        catch (Exception ex)
        {
            L10n.LogWarning($"Alt+F3 forced death failed: {ex.Message}", $"Alt+F3 强制死亡失败：{ex.Message}");
        }
    }

    private void ResetState()
    {
        _holdTime = 0f;
        _triggered = false;
        if (_group != null)
            _group.alpha = Mathf.MoveTowards(_group.alpha, 0f, Time.unscaledDeltaTime * 8f);
    }

    private void EnsureUi()
    {
        if (_root != null)
            return;

        _root = new GameObject("PeakSpectatorForceDeathWarning");
        // The overlay persists across scene changes, which is why Dispose must destroy it
        // explicitly.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        _root.layer = 5; // UI

        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this canvas above overlay canvases with lower orders.
        canvas.sortingOrder = 1200;

        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);

        _group = _root.AddComponent<CanvasGroup>();
        _group.alpha = 0f;
        // Raycasts are disabled here and on each graphic, so the overlay never takes mouse input
        // from the game.
        _group.blocksRaycasts = false;
        _group.interactable = false;

        var panelObj = new GameObject("Panel");
        panelObj.layer = 5;
        panelObj.transform.SetParent(_root.transform, false);
        var panelRect = panelObj.AddComponent<RectTransform>();
        // Equal min and max anchors pin the panel centre at 82% of screen height. Its size is
        // 720x120 in 1920x1080 reference units and scales with the screen.
        panelRect.anchorMin = new Vector2(0.5f, 0.82f);
        panelRect.anchorMax = new Vector2(0.5f, 0.82f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.sizeDelta = new Vector2(720, 120);

        var bg = panelObj.AddComponent<Image>();
        bg.color = new Color(0.12f, 0.02f, 0.02f, 0.78f);
        bg.raycastTarget = false;

        var textObj = new GameObject("Text");
        textObj.layer = 5;
        textObj.transform.SetParent(panelObj.transform, false);
        var textRect = textObj.AddComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        // The text fills the panel, inset 20 units horizontally and 10 vertically.
        textRect.offsetMin = new Vector2(20, 10);
        textRect.offsetMax = new Vector2(-20, -10);
        _text = textObj.AddComponent<TextMeshProUGUI>();
        _text.alignment = TextAlignmentOptions.Center;
        _text.fontSize = 28f;
        _text.color = new Color(1f, 0.78f, 0.58f, 1f);
        _text.raycastTarget = false;
        _text.textWrappingMode = TextWrappingModes.NoWrap;
    }
}
