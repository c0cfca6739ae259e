/*
 * Lets the spectator show or hide another mod's player trails with a key while the free camera is
 * active. A static ShowTrails field and an UpdateLocalTrailControls method are found by
 * reflection, and a Harmony prefix skips that method while spectating controls the trails. The
 * player's own trail setting is saved on the first spectating frame and written back when
 * spectating ends. UpdateInput is called once per frame from the plugin.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace PeakSpectatorMode
{
// 小型第三方模组兼容类，只影响观战体验，不修改主游戏逻辑。
internal sealed class PeakTrailsCompatibility
{
    private readonly Harmony _harmony;
    private FieldInfo _showTrailsField;
    private bool _initialized;
    private bool _initAttempted;
    private bool _available;
    private bool _overrideVisible;
    /// <summary>
    /// Null means no player value is saved. A value means spectating has begun and this setting
    /// must be restored when it ends.
    /// </summary>
    private bool? _savedShowTrails;
    private bool _loggedMissing;

    internal PeakTrailsCompatibility(Harmony harmony)
    {
        _harmony = harmony;
    }

    /// <summary>
    /// Checked by the Harmony prefix. It is true only with compatibility enabled, patching done and
    /// the free camera active.
    /// </summary>
    internal bool ShouldControlTrails
    {
        get
        {
            return Configuration.EnablePeakTrailsCompatibility
                && _available
                && Plugin.CameraController != null
                && Plugin.CameraController.IsActive;
        }
    }

    internal void UpdateInput(bool spectatorActive)
    {
        if (!Configuration.EnablePeakTrailsCompatibility)
        {
            _overrideVisible = false;
            return;
        }

        EnsureInitialized();
        if (!_available)
        {
            return;
        }

        if (!spectatorActive)
        {
            // Leaving spectator resets the toggle, so each session starts with trails hidden, and
            // gives back the trail setting that the player had before the session.
            _overrideVisible = false;
            if (_savedShowTrails.HasValue)
            {
                SetShowTrails(_savedShowTrails.Value);
                _savedShowTrails = null;
            }
            return;
        }

        // The player's setting is captured only once per session, before this class starts
        // overwriting the field.
        if (!_savedShowTrails.HasValue)
        {
            _savedShowTrails = (bool)_showTrailsField.GetValue(null);
        }

        // GetKeyDown is true only on the frame the key is pressed, so holding the key flips
        // visibility once.
        if (Input.GetKeyDown(Configuration.PeakTrailsToggleKey.Value))
        {
            _overrideVisible = !_overrideVisible;
        }

        // The toggle state is written every spectating frame, so changes made by the other mod
        // itself are overwritten.
        ApplySpectatorTrailState();
    }

    internal void ApplySpectatorTrailState()
    {
        SetShowTrails(_overrideVisible);
    }

    private void EnsureInitialized()
    {
        if (_initialized || _initAttempted)
        {
            return;
        }

        Type patchType = AccessTools.TypeByName("PEAKTrails.Patching+PlayerVisualUpdatePatch");
        if (patchType == null)
        {
            _initAttempted = true;
            LogMissingOnce();
            return;
        }

        // _initialized is set before the member checks, and a failure below also sets
        // _initAttempted. Either way, a partial mismatch is not retried on later frames.
        _initialized = true;
        _showTrailsField = AccessTools.Field(patchType, "ShowTrails");
        MethodInfo updateMethod = AccessTools.Method(patchType, "UpdateLocalTrailControls");
        MethodInfo prefixMethod = AccessTools.Method(typeof(PeakTrailsCompatibility), nameof(UpdateLocalTrailControlsPrefix));
        if (_showTrailsField == null || updateMethod == null || prefixMethod == null)
        {
            _initAttempted = true;
            LogMissingOnce();
            return;
        }

        _harmony.Patch(updateMethod, prefix: new HarmonyMethod(prefixMethod));
        _available = true;
        L10n.LogInfo(
            "PEAKTrails free-camera trail compatibility enabled. Use the configured key to toggle trail display in the spectator camera.",
            "已启用 PEAKTrails 自由相机轨迹兼容。按配置按键可在观战相机中切换轨迹显示。"
        );
    }

    /// <summary>
    /// Swallows any exception from the reflection write, so a failing field never stops spectator
    /// input.
    /// </summary>
    private void SetShowTrails(bool value)
    {
        try
        {
            _showTrailsField?.SetValue(null, value);
        }
        catch
        {
            // PEAKTrails 更新状态若暂不可用，保持观战输入和 HUD 继续工作。
            // If PEAKTrails state is temporarily unavailable, keep spectator input and HUD working.
        }
    }

    private void LogMissingOnce()
    {
        if (_loggedMissing)
        {
            return;
        }

        _loggedMissing = true;
        L10n.LogInfo(
            "No compatible PEAKTrails 1.1.3 detected; skipped trail compatibility.",
            "未检测到可兼容的 PEAKTrails 1.1.3，已跳过轨迹兼容。"
        );
    }

    /// <summary>
    /// Returning false skips the other mod's own trail controls and applies the spectator's choice
    /// instead.
    /// </summary>
    private static bool UpdateLocalTrailControlsPrefix()
    {
        if (Plugin.PeakTrails != null && Plugin.PeakTrails.ShouldControlTrails)
        {
            Plugin.PeakTrails.ApplySpectatorTrailState();
            return false;
        }

        return true;
    }
}
}
