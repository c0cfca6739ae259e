/*
 * Hides another plugin's overlay canvas while the free camera is active and puts it back
 * afterwards, reaching it only through reflection so that nothing fails when that plugin is
 * absent. TryDetect has to run first: it looks the plugin up in the BepInEx chainloader and caches
 * two FieldInfo objects. Only full success sets _detected, and every other method checks that
 * flag. Suppress and Restore work as a pair: Suppress records the canvas's enabled flag and turns
 * the canvas off, and Restore writes the recorded flag back. _suppressed makes a repeated call to
 * either one do nothing, and the canvas itself is fetched again through ResolveCanvas on every
 * call.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PeakSpectatorMode
{
    /// <summary>
    /// Soft adapter for BetterPlayerDistance v2.
    ///
    /// 检测：Chainloader.PluginInfos 中存在该插件实例，并能反射到
    ///       `BetterPlayerDistance.Plugin.Overlay`（静态字段）与其类型上的私有字段 `_canvas`。
    ///
    /// 兼容策略 = 切换模式：
    ///   Suppress()（进入观战）：暂存根 Overlay Canvas.enabled 并设为 false。
    ///   Restore()（退出观战）：恢复 Canvas.enabled 暂存值。
    ///
    /// 降级：BPD2 未安装或类型/字段缺失 → IsLoaded=false，所有 API 直接忽略。
    /// </summary>
    internal sealed class BetterPlayerDistanceIntegration
    {
        private const string BpdGuid = "com.AiAe.betterplayerdistance";
        private const string BpdPluginTypeName = "BetterPlayerDistance.Plugin";
        private const string OverlayFieldName = "Overlay";           // static OverlayManager on Plugin
        private const string CanvasFieldName = "_canvas";            // private Canvas on OverlayManager

        /// <summary>
        /// Set to true only at the very end of TryDetect, after all reflection lookups have
        /// succeeded. It stays false on any early return or exception.
        /// </summary>
        private bool _detected;
        private string _detectedVersion;
        private FieldInfo _overlayField;   // Plugin.Overlay
        private FieldInfo _canvasField;    // OverlayManager._canvas
        private bool _suppressed;
        /// <summary>
        /// Meaningful only while _suppressed is true, because Suppress overwrites it just before
        /// setting that flag.
        /// </summary>
        private bool _savedCanvasEnabled = true;

        internal bool IsLoaded => _detected;
        internal string DetectedVersion => _detectedVersion;

        /// <summary>
        /// 检测 + 反射缓存。
        /// </summary>
        internal void TryDetect()
        {
            try
            {
                // A missing dictionary entry, a null PluginInfo and a null plugin Instance are all
                // treated as not installed, so this case is logged at debug level only.
                if (!Chainloader.PluginInfos.TryGetValue(BpdGuid, out PluginInfo info) ||
                    info == null || info.Instance == null)
                {
                    L10n.LogDebug(
                        "BetterPlayerDistance not detected; skipping BPD2 compatibility (quiet fallback logging).",
                        "BetterPlayerDistance 未检测到，跳过 BPD2 兼容（无噪音降级日志）。");
                    return;
                }
                // The version string is used only in log messages.
                _detectedVersion = info.Metadata != null && info.Metadata.Version != null
                    ? info.Metadata.Version.ToString()
                    : "(unknown)";

                // AccessTools.TypeByName searches the loaded assemblies by full type name and
                // returns null when the type is not found.
                Type pluginType = AccessTools.TypeByName(BpdPluginTypeName);
                if (pluginType == null)
                {
                    L10n.LogWarning(
                        $"BetterPlayerDistance v{_detectedVersion} loaded, but type BetterPlayerDistance.Plugin was not found.",
                        $"BetterPlayerDistance v{_detectedVersion} 已加载，但找不到类型 BetterPlayerDistance.Plugin。");
                    return;
                }
                // ResolveCanvas later reads this field with a null target, so it is expected to be
                // static.
                _overlayField = AccessTools.Field(pluginType, OverlayFieldName);
                if (_overlayField == null)
                {
                    L10n.LogWarning(
                        $"BetterPlayerDistance v{_detectedVersion} loaded, but field BetterPlayerDistance.Plugin.Overlay was not found.",
                        $"BetterPlayerDistance v{_detectedVersion} 已加载，但找不到字段 BetterPlayerDistance.Plugin.Overlay。");
                    return;
                }
                // The field is looked up on the declared type of Overlay, so detection works even
                // before any overlay instance exists.
                Type overlayType = _overlayField.FieldType;
                _canvasField = AccessTools.Field(overlayType, CanvasFieldName);
                if (_canvasField == null)
                {
                    L10n.LogWarning(
                        $"BetterPlayerDistance v{_detectedVersion} loaded, but field _canvas was not found in OverlayManager.",
                        $"BetterPlayerDistance v{_detectedVersion} 已加载，但 OverlayManager 中找不到 _canvas 字段。");
                    return;
                }

                // A partial result, such as _overlayField found but _canvasField missing, leaves
                // _detected false, so Suppress and Restore stay inert.
                _detected = true;
                L10n.LogInfo(
                    $"BetterPlayerDistance v{_detectedVersion} detected; BPD2 compatibility enabled (Canvas.enabled switching mode).",
                    $"BetterPlayerDistance v{_detectedVersion} 已检测到，BPD2 兼容启用（Canvas.enabled 切换模式）。");
            }
            catch (Exception e)
            {
                // Any reflection failure leaves the adapter disabled instead of letting the
                // exception propagate.
                _detected = false;
                L10n.LogWarning(
                    $"BetterPlayerDistance compatibility detection failed: {e.GetType().Name}: {e.Message}",
                    $"BetterPlayerDistance 兼容检测失败：{e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Returns null in four cases: detection failed, the static overlay has not been assigned
        /// yet, the field value is not a Canvas, or reflection throws. Suppress and Restore handle
        /// that null differently.
        /// </summary>
        private Canvas ResolveCanvas()
        {
            if (!_detected || _overlayField == null || _canvasField == null)
            {
                return null;
            }
            try
            {
                // Read on each call instead of being cached, so the object currently held by the
                // static field is always the one used.
                object mgr = _overlayField.GetValue(null);   // static field
                if (mgr == null)
                {
                    return null;
                }
                return _canvasField.GetValue(mgr) as Canvas;
            }
            catch (Exception e)
            {
                L10n.LogDebug($"[BPD2 Compat] ResolveCanvas exception: {e.GetType().Name}: {e.Message}",
                              $"[BPD2兼容] ResolveCanvas 异常：{e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>进入自由相机：临时关闭 BPD2 Canvas。</summary>
        internal void Suppress()
        {
            // The early return on _suppressed keeps the first saved value. Without it, a second
            // Suppress would save false, and Restore would then leave the canvas off.
            if (!_detected || _suppressed)
            {
                return;
            }
            // Only Suppress checks this flag. Restore still undoes a suppression that was already
            // made.
            if (!Configuration.EnableBetterPlayerDistanceIntegration)
            {
                return;
            }
            Canvas c = ResolveCanvas();
            // Unity's == also treats a destroyed Canvas as null. _suppressed stays false here, so
            // a later Suppress call can try again.
            if (c == null)
            {
                L10n.LogDebug("[BPD2 Compat] Canvas is missing during Suppress (BPD2 may not be initialized yet); skipping.",
                              "[BPD2兼容] Suppress 时 Canvas 不存在（BPD2 可能尚未初始化），跳过。");
                return;
            }
            try
            {
                // Example: if the canvas is already off, false is saved and nothing is changed,
                // and Restore later writes false back, so the canvas stays off.
                _savedCanvasEnabled = c.enabled;
                if (c.enabled)
                {
                    c.enabled = false;
                }
                // This is set only after the change succeeds. If an exception occurs, the flag
                // stays false and Restore will not touch the canvas.
                _suppressed = true;
                L10n.LogInfo(
                    $"[BPD2 Compat] Temporarily disabled BPD2 Canvas (saved enabled={_savedCanvasEnabled})",
                    $"[BPD2兼容] 已临时关闭 BPD2 Canvas（暂存 enabled={_savedCanvasEnabled}）");
            }
            catch (Exception e)
            {
                L10n.LogWarning($"[BPD2 Compat] Suppress failed: {e.GetType().Name}: {e.Message}",
                                $"[BPD2兼容] Suppress 失败：{e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>退出自由相机：恢复 BPD2 Canvas.enabled。</summary>
        internal void Restore()
        {
            if (!_detected || !_suppressed)
            {
                return;
            }
            Canvas c = ResolveCanvas();
            if (c == null)
            {
                // The flag is cleared so that the next Suppress is not blocked and saves the new
                // canvas's state.
                _suppressed = false;
                L10n.LogDebug("[BPD2 Compat] Canvas is already missing during Restore (scene reload?); marking as reset.",
                              "[BPD2兼容] Restore 时 Canvas 已不存在（Scene 重载？），标记复位。");
                return;
            }
            try
            {
                c.enabled = _savedCanvasEnabled;
                // If the assignment throws, the flag stays true, so a later Restore call retries.
                _suppressed = false;
                L10n.LogInfo(
                    $"[BPD2 Compat] Restored BPD2 Canvas.enabled={_savedCanvasEnabled}",
                    $"[BPD2兼容] 已恢复 BPD2 Canvas.enabled={_savedCanvasEnabled}");
            }
            catch (Exception e)
            {
                L10n.LogWarning($"[BPD2 Compat] Restore failed: {e.GetType().Name}: {e.Message}",
                                $"[BPD2兼容] Restore 失败：{e.GetType().Name}: {e.Message}");
            }
        }
    }
}
