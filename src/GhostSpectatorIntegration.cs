/*
 * Detects the GhostSpectator plugin through BepInEx's loaded-plugin table and caches its
 * Spectator/Enabled config entry. TryDetect must run first: until it succeeds, both queries return
 * false. IsActive reads the cached entry live on each call and combines it with local settings and
 * the local character's state. IsCharacterPermaSpectator sends the local character to IsActive,
 * and for a remote character it reads a flag from the Photon owner's custom properties.
 * ForceDeathController stands down whenever IsActive is true.
 */
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakSpectatorMode;

/// <summary>
/// 兼容 GhostSpectator（以下简称 GS）。
///
/// 判定路径：
///   1. 读 GS 的 Spectator.Enabled 配置项（通过 ConfigFile.TryGetEntry&lt;bool&gt;），
///      开关关闭则被动降级。
///   2. 远端角色按其 owner 的 CustomProperties["GhostSpectator.IsSpectator"] 判定。
/// </summary>
internal sealed class GhostSpectatorIntegration
{
    /// <summary>
    /// Key into Chainloader.PluginInfos; it must match the other plugin's registered GUID exactly.
    /// </summary>
    private const string GhostSpectatorGuid = "ExampleModder.GhostSpectator";

    /// <summary>
    /// _detected and _spectatorEnabledEntry are set together only on a successful TryDetect and
    /// cleared together on exception.
    /// </summary>
    private bool _detected;
    private ConfigEntry<bool>? _spectatorEnabledEntry;
    /// <summary>
    /// Used only in log text; holds "(unknown)" when the plugin metadata has no version.
    /// </summary>
    private string? _detectedVersion;

    internal bool IsLoaded => _detected;
    internal string? DetectedVersion => _detectedVersion;

    /// <summary>
    /// 运行时判定：GS 是否激活 + 当前角色是否需要 PSM 接管。
    ///
    /// 条件（全部满足）：
    ///   - GS 已 detected（Spectator Enabled 配置项存在）
    ///   - 本地开关允许兼容
    ///   - GS 的 SpectatorEnabled 当前为 true
    ///   - localCharacter 存在且 data.fullyPassedOut == true
    ///   - 当前场景不是 Airport
    /// </summary>
    internal bool IsActive
    {
        get
        {
            // The entry's Value is read on every call, so toggling GhostSpectator's own setting
            // takes effect without detecting again.
            if (!_detected || _spectatorEnabledEntry == null) return false;
            if (!Configuration.EnableGhostSpectatorIntegration) return false;
            if (!_spectatorEnabledEntry.Value) return false;

            var character = Character.localCharacter;
            if (character == null || character.data == null) return false;
            if (!character.data.fullyPassedOut) return false;
            // A fully passed-out local character in the Airport scene still yields false.
            if (SceneManager.GetActiveScene().name == "Airport") return false;

            return true;
        }
    }

    /// <summary>
    /// 显式判定：目标角色是否被 GS 标记为 perma-spectator。
    ///
    /// 判定顺序：
    ///   1. character 是本地角色时：返回 IsActive。
    ///   2. character 是远端角色时：要求 refs.view != null 且 view.Owner != null，
    ///      再读 owner 的 GhostSpectator.IsSpectator 属性。
    ///   3. 任一条件缺失或读取异常 → false。
    /// </summary>
    internal bool IsCharacterPermaSpectator(Character character)
    {
        if (!_detected || character == null) return false;

        try
        {
            // The local answer depends on pass-out state and scene, not on the local player's own
            // network property.
            if (character == Character.localCharacter)
                return IsActive;

            var charRefs = character.refs;
            if (charRefs == null) return false;
            var charView = charRefs.view;
            if (charView == null) return false;
            var owner = charView.Owner;
            if (owner == null) return false;
            var props = owner.CustomProperties;
            if (props == null) return false;

            // A missing key or a non-bool value does not match the pattern and falls through to
            // false; a thrown exception also ends in false.
            if (props["GhostSpectator.IsSpectator"] is bool isSpectator)
                return isSpectator;
        }
        catch (Exception ex)
        {
            L10n.LogDebug(
                $"IsCharacterPermaSpectator exception: {ex.GetType().Name}: {ex.Message}",
                $"IsCharacterPermaSpectator 异常：{ex.GetType().Name}: {ex.Message}");
        }

        return false;
    }

    internal void TryDetect()
    {
        try
        {
            // A null Instance means the plugin is listed but has no live instance, which is
            // treated the same as absent.
            if (!Chainloader.PluginInfos.TryGetValue(GhostSpectatorGuid, out var info)
                || info == null
                || info.Instance == null)
            {
                L10n.LogDebug(
                    "GhostSpectator not detected; running in standalone mode (quiet fallback logging).",
                    "GhostSpectator 未检测到，运行在独立模式（无噪音降级日志）。");
                return;
            }

            _detectedVersion = info.Metadata?.Version?.ToString() ?? "(unknown)";

            var csharpConfig = info.Instance.Config;
            if (csharpConfig == null)
            {
                L10n.LogWarning(
                    $"GhostSpectator v{_detectedVersion} loaded, but its Config is inaccessible; compatibility mode cannot be enabled.",
                    $"GhostSpectator v{_detectedVersion} 已加载，但其 Config 不可访问，兼容模式无法启用。");
                return;
            }

            var def = new ConfigDefinition("Spectator", "Enabled");
            // The lookup is by section "Spectator" and key "Enabled"; if it is not found, the
            // method returns without setting _detected.
            if (!csharpConfig.TryGetEntry<bool>(def, out var entry) || entry == null)
            {
                L10n.LogWarning(
                    $"GhostSpectator v{_detectedVersion} loaded, but the Spectator/Enabled config entry was not found. The version may be incompatible.",
                    $"GhostSpectator v{_detectedVersion} 已加载，但未找到 Spectator/Enabled 配置项。可能是版本不兼容。");
                return;
            }

            _spectatorEnabledEntry = entry;
            _detected = true;

            L10n.LogInfo(
                $"GhostSpectator v{_detectedVersion} detected; compatibility mode enabled. " +
                $"Current SpectatorEnabled value={_spectatorEnabledEntry.Value}.",
                $"GhostSpectator v{_detectedVersion} 已检测到，兼容模式启用。" +
                $"SpectatorEnabled 当前值={_spectatorEnabledEntry.Value}。");
        }
        catch (Exception ex)
        {
            // Clears any partial state so neither query acts on a half-finished detection.
            _detected = false;
            _spectatorEnabledEntry = null;
            L10n.LogWarning(
                $"GhostSpectator compatibility detection failed: {ex.GetType().Name}: {ex.Message}. Running in standalone mode.",
                $"GhostSpectator 兼容检测失败：{ex.GetType().Name}: {ex.Message}。运行在独立模式。");
        }
    }
}
