/*
 * Plugin entry point: loads the configuration, applies Harmony patches and creates the spectator
 * modules. Each module is stored in a static field so the static patch methods can reach it.
 * Unity's Update and LateUpdate drive the modules each frame in a fixed order, and OnDestroy
 * restores changed state and removes patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
namespace PeakSpectatorMode
{
// 插件入口：初始化配置、补丁和兼容性模块。
[BepInPlugin("com.IxlaVik.peakspectatormode", "PeakSpectatorMode", "1.2.2")]
public sealed class Plugin : BaseUnityPlugin
{
    static internal ManualLogSource Log;
    static internal SpectatorCameraController CameraController;
    static internal SpectatorOverlay Overlay;
    static internal XraySilhouetteManager Xray;
    static internal PeakTrailsCompatibility PeakTrails;
    static internal PeakStatsExCompatibility PeakStatsEx;
    static internal SummitRosterCompatibility SummitRoster;
    static internal SpectatorHudManager HudManager;
    static internal ForceDeathController ForceDeath;
    static internal GhostSpectatorIntegration GsIntegration;
    static internal BetterPlayerDistanceIntegration BpdIntegration;

    Harmony _harmony = null;

    private void Awake()
    {
        Log = Logger;
        try
        {
            // A configuration failure turns off this component, so Unity stops calling Update and
            // LateUpdate. _harmony also stays null, which makes OnDestroy return early.
            Configuration.Initialize(Config);
        }
        catch (System.Exception e)
        {
            Log.LogError("Config initialization failed; spectator plugin disabled: " + e.Message);
            enabled = false;
            return;
        }

        _harmony = new Harmony("com.IxlaVik.peakspectatormode");
        // Applies the attribute-based patches in this assembly. The compatibility modules add
        // their own patches lazily through the same Harmony instance.
        _harmony.PatchAll();

        CameraController = new SpectatorCameraController();
        Overlay = new SpectatorOverlay();
        Xray = new XraySilhouetteManager();
        PeakTrails = new PeakTrailsCompatibility(_harmony);
        PeakStatsEx = new PeakStatsExCompatibility(_harmony);
        SummitRoster = new SummitRosterCompatibility(_harmony);
        HudManager = new SpectatorHudManager();

        ForceDeath = new ForceDeathController();
        GsIntegration = new GhostSpectatorIntegration();
        // Each integration detects its target once at load time.
        GsIntegration.TryDetect();
        BpdIntegration = new BetterPlayerDistanceIntegration();
        BpdIntegration.TryDetect();

        L10n.LogInfo("PeakSpectatorMode v1.2.2 loaded.", "更好的观战视角 v1.2.2 已加载。");
    }

    private void Start()
    {
        Overlay.TryInitialize();
    }

    private void Update()
    {
        // Camera input is handled first, so the modules called after it see this frame's IsActive
        // value.
        CameraController.UpdateInput();
        Overlay.UpdateInput(CameraController.IsActive);
        PeakTrails.UpdateInput(CameraController.IsActive);
        PeakStatsEx.Update(CameraController.IsActive);
        ForceDeath.Update();
    }

    private void LateUpdate()
    {
        // 主游戏的 CameraEffectUpdate 等 LateUpdate 逻辑会覆盖相机状态，
        // 让 CameraController 在它们之后重新应用位置。
        // Vanilla LateUpdate handlers (CameraEffectUpdate et al.) can override the
        // camera state; let the controller re-apply its position afterwards.
        CameraController.LateUpdate();
        // Soft follow runs after the camera's LateUpdate re-applies its position; the HUD-related
        // modules follow in order.
        CameraController.UpdateSoftFollow();
        Overlay.LateUpdate(CameraController.IsActive);
        Xray.LateUpdate(CameraController.IsActive);
        HudManager.LateUpdate(CameraController.IsActive);
        SummitRoster.LateUpdate(CameraController.IsActive);
    }

    private void OnDestroy()
    {
        // Null only when Awake stopped at the configuration step, in which case no module was
        // created.
        if (_harmony == null)
        {
            return;
        }

        // The camera is switched off before the modules restore their changes, and patches are
        // removed last.
        CameraController.SetActive(false);
        BpdIntegration?.Restore();
        HudManager.Restore();
        PeakStatsEx.Restore();
        SummitRoster?.Dispose();
        ForceDeath.Dispose();
        Overlay.Dispose();
        Xray.Dispose();
        _harmony?.UnpatchSelf();
    }
}
}
