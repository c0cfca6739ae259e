/*
 * Hides the game's HUD while the free camera is spectating and later puts every hidden piece back
 * as it was. LateUpdate picks Apply or Restore from its argument and the config flag. Apply
 * reaches HideGuiElements through GUIManager.instance. HideGuiElements records each object's
 * original activeSelf in _states and each faded CanvasGroup's original alpha in
 * _canvasGroupAlphas, then deactivates or zeroes them. Restore writes those recorded values back,
 * empties both maps and clears _applied. A value is recorded only the first time an object is
 * seen, so hiding again every frame keeps the state from before the hide.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakSpectatorMode;

internal sealed class SpectatorHudManager
{
    private readonly Dictionary<GameObject, bool> _states = [];
    private readonly Dictionary<CanvasGroup, float> _canvasGroupAlphas = [];
    private bool _applied;

    /// <summary>
    /// True only when a camera controller exists, is active and the config flag is set. LateUpdate
    /// does not call this and relies on its own argument instead.
    /// </summary>
    internal static bool ShouldHideHud()
    {
        return Plugin.CameraController != null
            && Plugin.CameraController.IsActive
            && Configuration.HideHudInFreeCamera;
    }

    internal void LateUpdate(bool spectatorActive)
    {
        // Once the maps are empty, the _applied guard in Restore makes this branch cost only a
        // flag check per call.
        if (!spectatorActive || !Configuration.HideHudInFreeCamera)
        {
            Restore();
            return;
        }

        Apply();
    }

    internal void Restore()
    {
        if (!_applied)
        {
            return;
        }

        foreach (KeyValuePair<GameObject, bool> pair in _states)
        {
            // Unity's overloaded equality makes destroyed objects compare equal to null, so
            // objects destroyed while hidden are skipped.
            if (pair.Key != null)
            {
                pair.Key.SetActive(pair.Value);
            }
        }

        // Clearing lets the next Apply record fresh original states instead of stale ones.
        _states.Clear();

        foreach (KeyValuePair<CanvasGroup, float> pair in _canvasGroupAlphas)
        {
            if (pair.Key != null)
            {
                pair.Key.alpha = pair.Value;
            }
        }

        _canvasGroupAlphas.Clear();
        _applied = false;
    }

    private void Apply()
    {
        GUIManager gui = GUIManager.instance;
        if (gui == null)
        {
            return;
        }

        HideGuiElements(gui);
    }

    internal void HideGuiElements(GUIManager gui)
    {
        if (gui == null)
        {
            return;
        }

        // Set before any hiding, so Restore still runs, and clears the maps, even if every field
        // below turns out to be null.
        _applied = true;

        // Falls back to a scene-wide lookup by name when playerNames is null. Find returns null if
        // nothing matches, and SetHidden ignores null.
        SetHidden(gui.playerNames != null ? gui.playerNames.gameObject : GameObject.Find("Canvas_Names"));
        SetHidden(gui.binocularOverlay != null ? gui.binocularOverlay.gameObject : null);
        SetHidden(gui.boardingPass != null ? gui.boardingPass.gameObject : null);
        SetHidden(gui.ui_rope != null ? gui.ui_rope.gameObject : null);
        SetHidden(gui.emoteWheel);
        SetHidden(gui.backpackWheel != null ? gui.backpackWheel.gameObject : null);
        SetHidden(gui.interactName);
        SetHidden(gui.interactPromptPrimary);
        SetHidden(gui.interactPromptSecondary);
        SetHidden(gui.interactPromptHold);
        SetHidden(gui.interactPromptLunge);
        SetHidden(gui.strugglePrompt != null ? gui.strugglePrompt.gameObject : null);
        SetHidden(gui.itemPromptMain != null ? gui.itemPromptMain.gameObject : null);
        SetHidden(gui.itemPromptScroll != null ? gui.itemPromptScroll.gameObject : null);
        SetHidden(gui.itemPromptSecondary != null ? gui.itemPromptSecondary.gameObject : null);
        SetHidden(gui.itemPromptDrop != null ? gui.itemPromptDrop.gameObject : null);
        SetHidden(gui.itemPromptThrow != null ? gui.itemPromptThrow.gameObject : null);
        SetHidden(gui.throwGO);
        SetHidden(gui.dyingBarObject);
        SetHidden(gui.dyingBarMushrooms);
        SetHidden(gui.spectatingObject);
        SetHidden(gui.spectatingInputs);
        SetHidden(gui.heroObject);
        SetHidden(gui.heroCanvasObject);
        SetHidden(gui.reticleDefault);
        SetHidden(gui.reticleX);
        SetHidden(gui.reticleClimb);
        SetHidden(gui.reticleClimbJump);
        SetHidden(gui.reticleThrow);
        SetHidden(gui.reticleReach);
        SetHidden(gui.reticleGrasp);
        SetHidden(gui.reticleSpike);
        SetHidden(gui.reticleRope);
        SetHidden(gui.reticleClimbTry);
        SetHidden(gui.reticleVine);
        SetHidden(gui.reticleBoost);
        SetHidden(gui.reticleShoot);
        SetHidden(gui.reticleKick);

        // Each inventory slot is hidden on its own; null slots pass null and are skipped.
        if (gui.items != null)
        {
            foreach (InventoryItemUI item in gui.items)
            {
                SetHidden(item != null ? item.gameObject : null);
            }
        }

        SetHidden(gui.backpack != null ? gui.backpack.gameObject : null);
        SetHidden(gui.temporaryItem != null ? gui.temporaryItem.gameObject : null);

        if (gui.friendUseItemProgressList != null)
        {
            foreach (UI_UseItemProgressFriend use in gui.friendUseItemProgressList)
            {
                SetHidden(use != null ? use.gameObject : null);
            }
        }

        // These two groups are faded through alpha rather than deactivated, and only while
        // GsIntegration reports itself active.
        if (Plugin.GsIntegration != null && Plugin.GsIntegration.IsActive)
        {
            ForceCanvasGroupAlphaZero(gui.staminaCanvasGroup);
            ForceCanvasGroupAlphaZero(gui.mushroomsCanvasGroup);
        }
    }

    private void ForceCanvasGroupAlphaZero(CanvasGroup group)
    {
        if (group == null)
        {
            return;
        }

        // Only the first alpha is kept. For example, 0.8 is stored, the next frame sees 0, and the
        // stored value stays 0.8, so Restore returns it to 0.8.
        if (!_canvasGroupAlphas.ContainsKey(group))
        {
            _canvasGroupAlphas.Add(group, group.alpha);
        }

        if (group.alpha != 0f)
        {
            group.alpha = 0f;
        }
    }

    private void SetHidden(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        if (!_states.ContainsKey(go))
        {
            // The same first-sighting rule applies here. An object already inactive is stored as
            // false and stays inactive after Restore.
            _states.Add(go, go.activeSelf);
        }

        if (go.activeSelf)
        {
            go.SetActive(false);
        }
    }
}
