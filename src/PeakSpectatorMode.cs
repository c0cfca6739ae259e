/*
 * Hooks the game through Harmony so that characters are registered with the overlay and x-ray
 * components when they wake and unregistered when they are destroyed, the spectator camera can
 * take over GodCam's field-of-view step, and several HUD updates are skipped while the HUD is
 * hidden. RuntimeOverrideManager hands out tokens for temporary value overrides on a shared key,
 * and puts the first original value back once the last token for that key is released.
 * SpectatorCameraController turns the game's GodCam free camera on and off by writing
 * MainCameraMovement's private isGodCam flag, and tunes GodCam's private fields through
 * reflection. UpdateInput reads keys and applies tuning, the FOV patch calls TryOverrideGodCamFov,
 * LateUpdate plays the eased flight to a cycled player, and UpdateSoftFollow then carries the
 * camera along with that player. These steps share IsActive, the focused player, and the
 * transition and follow fields.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace PeakSpectatorMode
{
    /// <summary>
    /// Postfixes run after the character's own Awake and OnDestroy; the null-conditional calls do
    /// nothing while the Plugin components are unset.
    /// </summary>
    [HarmonyPatch(typeof(Character))]
    internal static class CharacterPatches
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void AwakePostfix(Character __instance)
        {
            Plugin.Overlay?.RegisterCharacter(__instance);
            Plugin.Xray?.RegisterCharacter(__instance);
        }

        [HarmonyPatch("OnDestroy")]
        [HarmonyPostfix]
        private static void OnDestroyPostfix(Character __instance)
        {
            Plugin.Overlay?.UnregisterCharacter(__instance);
            Plugin.Xray?.UnregisterCharacter(__instance);
        }
    }

    [HarmonyPatch(typeof(GodCam), "DoFOV")]
    internal static class GodCamFovPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(GodCam __instance, Transform transform, MainCamera cam)
        {
            // Returning true lets the original DoFOV run; it returns false only when the
            // controller is present and has handled the FOV itself this frame, which skips the
            // original.
            return Plugin.CameraController == null || !Plugin.CameraController.TryOverrideGodCamFov(__instance, transform, cam);
        }
    }

    [HarmonyPatch(typeof(GUIManager))]
    internal static class GuiManagerHudPatches
    {
        /// <summary>
        /// Priority.Last puts this prefix after other prefixes on the same method, and the same
        /// holds for the three prefixes below.
        /// </summary>
        [HarmonyPatch("UpdateDyingBar")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool UpdateDyingBarPrefix(GUIManager __instance)
        {
            return HideAndSkipIfNeeded(__instance);
        }

        [HarmonyPatch("UpdateSpectate")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool UpdateSpectatePrefix(GUIManager __instance)
        {
            return HideAndSkipIfNeeded(__instance);
        }

        [HarmonyPatch("UpdateItems")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool UpdateItemsPrefix(GUIManager __instance)
        {
            return HideAndSkipIfNeeded(__instance);
        }

        [HarmonyPatch("UpdateItemPrompts")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool UpdateItemPromptsPrefix(GUIManager __instance)
        {
            return HideAndSkipIfNeeded(__instance);
        }

        /// <summary>
        /// Returns true so the original HUD update runs normally; when the HUD should be hidden, it
        /// hides the GUI elements and returns false so the original update is skipped.
        /// </summary>
        private static bool HideAndSkipIfNeeded(GUIManager gui)
        {
            if (!SpectatorHudManager.ShouldHideHud())
            {
                return true;
            }

            Plugin.HudManager?.HideGuiElements(gui);
            return false;
        }
    }

    /// <summary>
    /// Keeps one reference-counted override per key; values of different types share the dictionary
    /// behind the non-generic interface.
    /// </summary>
    internal sealed class RuntimeOverrideManager
    {
        private readonly Dictionary<object, IRuntimeOverride> _overrides = new Dictionary<object, IRuntimeOverride>();

        internal RuntimeOverrideToken<T> Apply<T>(object key, System.Func<T> getter, System.Action<T> setter, T value)
        {
            // Invalid arguments give the inactive token, which Release ignores.
            if (key == null || getter == null || setter == null)
            {
                return RuntimeOverrideToken<T>.Inactive;
            }

            // The original is read only when the key is first seen, so later Apply calls on the
            // same key keep that first value as the one to restore, not any value set in between.
            if (!_overrides.TryGetValue(key, out IRuntimeOverride existing))
            {
                existing = new RuntimeOverride<T>(getter, setter);
                _overrides.Add(key, existing);
            }

            // If the key already holds an override of another type T, nothing is changed and an
            // inactive token is returned.
            if (!(existing is RuntimeOverride<T> runtimeOverride))
            {
                return RuntimeOverrideToken<T>.Inactive;
            }

            // Each Apply adds a reference and the newest value wins, e.g. Apply(k, 5) then
            // Apply(k, 7) leaves the value at 7 with two references; the first Release keeps 7,
            // and the second restores the original.
            runtimeOverride.AddRef();
            runtimeOverride.Set(value);
            return new RuntimeOverrideToken<T>(this, key, true);
        }

        internal void Release<T>(RuntimeOverrideToken<T> token)
        {
            if (!token.Active || token.Key == null)
            {
                return;
            }

            // A key that is no longer present, for instance after ReleaseAll, makes the release do
            // nothing.
            if (!_overrides.TryGetValue(token.Key, out IRuntimeOverride runtimeOverride))
            {
                return;
            }

            runtimeOverride.ReleaseRef();
            if (runtimeOverride.RefCount > 0)
            {
                return;
            }

            // The entry is removed after restoring, so the next Apply on this key captures the
            // original again.
            runtimeOverride.Restore();
            _overrides.Remove(token.Key);
        }

        /// <summary>
        /// Restores every override no matter how many tokens are still outstanding for it.
        /// </summary>
        internal void ReleaseAll()
        {
            foreach (IRuntimeOverride runtimeOverride in _overrides.Values)
            {
                runtimeOverride.Restore();
            }

            _overrides.Clear();
        }

        private interface IRuntimeOverride
        {
            int RefCount { get; }
            void AddRef();
            void ReleaseRef();
            void Restore();
        }

        /// <summary>
        /// Holds the setter and the value read at creation; Set writes through, and Restore writes
        /// the captured original back.
        /// </summary>
        private sealed class RuntimeOverride<T> : IRuntimeOverride
        {
            private readonly System.Action<T> _setter;
            private readonly T _original;
            private int _refCount;

            internal RuntimeOverride(System.Func<T> getter, System.Action<T> setter)
            {
                _setter = setter;
                _original = getter();
            }

            public int RefCount => _refCount;

            public void AddRef()
            {
                _refCount++;
            }

            public void ReleaseRef()
            {
                // The count never goes below zero.
                if (_refCount > 0)
                {
                    _refCount--;
                }
            }

            internal void Set(T value)
            {
                _setter(value);
            }

            public void Restore()
            {
                _setter(_original);
                // Restoring also zeroes the count, so ReleaseAll leaves no reference pending.
                _refCount = 0;
            }
        }
    }

    /// <summary>
    /// A struct handle for one Apply call; copies share the key, and each call to Release on any
    /// copy drops one reference.
    /// </summary>
    internal struct RuntimeOverrideToken<T>
    {
        private readonly RuntimeOverrideManager _manager;

        internal RuntimeOverrideToken(RuntimeOverrideManager manager, object key, bool active)
        {
            _manager = manager;
            Key = key;
            Active = active;
        }

        internal object Key { get; }
        internal bool Active { get; }

        internal void Release()
        {
            _manager?.Release<T>(this);
        }

        /// <summary>
        /// Has no manager, so calling Release on it does nothing.
        /// </summary>
        internal static readonly RuntimeOverrideToken<T> Inactive = new RuntimeOverrideToken<T>(null, null, false);
    }

    internal sealed class SpectatorCameraController
    {
        /// <summary>
        /// Keeps the pitch short of straight up or down, in degrees.
        /// </summary>
        private const float MaxCameraPitch = 89.5f;
        /// <summary>
        /// Switch flights last between 0.2 and 0.5 seconds, scaled by distance up to 80 units.
        /// </summary>
        private const float MinSwitchDuration = 0.2f;
        private const float MaxSwitchDuration = 0.5f;
        private const float MaxSwitchDistance = 80f;
        /// <summary>
        /// Fraction of the flight spent speeding up and also spent slowing down; it also sets how
        /// strongly FOV scrolling slows near narrow angles.
        /// </summary>
        private const float EaseEdgeRatio = 0.25f;
        /// <summary>
        /// Serves both as the per-second lerp rate of the Alt slow multiplier and as the divisor
        /// applied to FastSpeed while Shift is held.
        /// </summary>
        private const float AltSlowTransitionSpeed = 10f;

        private Character _focusedPlayer;
        private bool _switchTransitionActive;
        private Vector3 _switchStartPosition;
        private Vector3 _switchTargetPosition;
        private Quaternion _switchStartRotation;
        private Quaternion _switchTargetRotation;
        private float _switchElapsed;
        private float _switchDuration;
        private bool _hasFovState;
        private bool _followActive;
        private Character _followTarget;
        private Vector3 _followTargetPosSnapshot;
        /// <summary>
        /// Reflection handles on private game fields; each use goes through a null-conditional, so
        /// a missing field just skips that write.
        /// </summary>
        private readonly FieldInfo _isGodCamField = AccessTools.Field(typeof(MainCameraMovement), "isGodCam");
        private readonly FieldInfo _lookDataField = AccessTools.Field(typeof(GodCam), "lookData");
        private readonly FieldInfo _targetFovField = AccessTools.Field(typeof(GodCam), "targetFov");
        private readonly FieldInfo _forceField = AccessTools.Field(typeof(GodCam), "force");
        private readonly FieldInfo _dragField = AccessTools.Field(typeof(GodCam), "drag");
        private readonly FieldInfo _lookSensField = AccessTools.Field(typeof(GodCam), "lookSens");
        private readonly FieldInfo _lookDragField = AccessTools.Field(typeof(GodCam), "lookDrag");
        /// <summary>
        /// 70 is the fallback FOV when no camera can be found.
        /// </summary>
        private float _defaultFov = 70f;
        private float _scrollFovTarget = 70f;
        private float _altSlowMultiplier = 1f;

        internal bool IsActive { get; private set; }
        /// <summary>
        /// Becomes null as soon as the follow target is no longer an alive spectator target.
        /// </summary>
        internal Character FollowingTarget => _followActive && _followTarget != null && CharacterState.IsAliveSpectatorTarget(_followTarget) ? _followTarget : null;
        internal Character FocusedPlayer => IsActive && _focusedPlayer != null && CharacterState.IsAliveSpectatorTarget(_focusedPlayer) ? _focusedPlayer : null;

        /// <summary>
        /// Toggling is ignored while Alt is held, because Alt drives slow movement; Escape can only
        /// turn the mode off.
        /// </summary>
        internal void UpdateInput()
        {
            if (Input.GetKeyDown(Configuration.ToggleKey.Value) && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))
            {
                SetActive(!IsActive);
            }

            if (IsActive && Input.GetKeyDown(KeyCode.Escape))
            {
                SetActive(false);
            }

            if (IsActive && Input.GetKeyDown(Configuration.ResetKey.Value))
            {
                ResetToLocalPlayer();
            }

            if (IsActive && Input.GetKeyDown(Configuration.PreviousPlayerKey.Value))
            {
                CycleFocusedPlayer(-1);
            }

            if (IsActive && Input.GetKeyDown(Configuration.NextPlayerKey.Value))
            {
                CycleFocusedPlayer(1);
            }

            // Movement tuning is written into GodCam only while the mode is active.
            if (!IsActive)
            {
                return;
            }

            ApplyGodCamSettings();
        }

        internal void LateUpdate()
        {
            UpdateSwitchTransition();
        }

        /// <summary>
        /// Without a MainCameraMovement instance the mode is forced off and the isGodCam flag is
        /// not touched.
        /// </summary>
        internal void SetActive(bool active)
        {
            bool wasActive = IsActive;
            MainCameraMovement movement = Singleton<MainCameraMovement>.Instance;
            if (movement == null)
            {
                IsActive = false;
                _focusedPlayer = null;
                return;
            }

            IsActive = active;
            _isGodCamField?.SetValue(movement, active);
            if (active)
            {
                // The FOV baseline is captured only on the off-to-on change, so calling
                // SetActive(true) again while active keeps the current scroll zoom.
                if (!wasActive)
                {
                    InitializeFovState();
                }
                // Starts GodCam from the camera's current view and locks the cursor for mouse
                // look.
                SyncGodCamState(movement);
                ResetCursorForCamera();
            }
            else
            {
                // Clearing the FOV flag makes the next activation capture the camera's FOV again.
                _hasFovState = false;
                _focusedPlayer = null;
                _switchTransitionActive = false;
                _followActive = false;
                _followTarget = null;
                _altSlowMultiplier = 1f;
            }
        }

        private void ApplyGodCamSettings()
        {
            MainCameraMovement movement = Singleton<MainCameraMovement>.Instance;
            if (movement?.godcam == null)
            {
                return;
            }

            float normal = Configuration.NormalSpeed.Value;
            // With Shift held the force is max(normal, FastSpeed / 10), e.g. normal 5 and
            // FastSpeed 100 give 10, while normal 20 stays at 20.
            float fastHold = Input.GetKey(KeyCode.LeftShift) ? Mathf.Max(normal, Configuration.FastSpeed.Value / AltSlowTransitionSpeed) : normal;
            // The Alt multiplier is clamped to 0.05..1, so Alt can only slow movement and never
            // stops it completely.
            float altTarget = IsAltHeld() ? Mathf.Clamp(Configuration.AltSlowSpeedMultiplier.Value, 0.05f, 1f) : 1f;
            // Eases toward the target by deltaTime × 10 per frame, about 17% at 60 fps; Mathf.Lerp
            // clamps t, so a frame longer than 0.1 s jumps straight to the target.
            _altSlowMultiplier = Mathf.Lerp(_altSlowMultiplier, altTarget, Time.unscaledDeltaTime * AltSlowTransitionSpeed);
            _forceField?.SetValue(movement.godcam, fastHold * _altSlowMultiplier);
            _dragField?.SetValue(movement.godcam, Configuration.MoveDamping.Value);
            _lookSensField?.SetValue(movement.godcam, Configuration.TurnSpeed.Value);
            _lookDragField?.SetValue(movement.godcam, Configuration.TurnDamping.Value);
        }

        private static bool IsAltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }

        /// <summary>
        /// Returns true only when the mode is active and a camera exists; the patch then skips
        /// GodCam's own DoFOV.
        /// </summary>
        internal bool TryOverrideGodCamFov(GodCam godCam, Transform cameraTransform, MainCamera mainCamera)
        {
            if (!IsActive || godCam == null || mainCamera == null || mainCamera.cam == null)
            {
                return false;
            }

            ClampGodCamPitch(godCam, cameraTransform);
            EnsureFovState(mainCamera.cam);
            // The scroll step is scaled by lerp(fov / 70, 1, 0.25): at 70° one notch moves the
            // target by 2°, and at 14° the factor is 0.2 + 0.8 × 0.25 = 0.4, so a notch moves it
            // by 0.8°.
            float currentFov = Mathf.Clamp(mainCamera.cam.fieldOfView, 1f, 120f);
            float fovEase = Mathf.Lerp(currentFov / 70f, 1f, EaseEdgeRatio);
            // Positive scroll delta lowers the target FOV, which zooms in; the result is clamped
            // to 1..120.
            _scrollFovTarget += (-Input.mouseScrollDelta.y) * 2f * fovEase;
            _scrollFovTarget = Mathf.Clamp(_scrollFovTarget, 1f, 120f);
            if (Input.GetKeyDown(Configuration.ResetZoomKey))
            {
                _scrollFovTarget = Mathf.Clamp(_defaultFov, 1f, 120f);
            }

            float desiredFov = _scrollFovTarget;
            // The telescope narrows the view only while its key is held; the scroll target itself
            // is left unchanged.
            if (Input.GetKey(Configuration.TelescopeKey.Value))
            {
                desiredFov = CalculateZoomFov(_scrollFovTarget, Configuration.TelescopeMultiplier.Value);
            }
            // A floor of 0.01 keeps the FOV moving even when the configured speed is zero or
            // negative.
            float fovLag = Mathf.Max(0.01f, Configuration.TelescopeTransitionSpeed);
            mainCamera.cam.fieldOfView = Mathf.Lerp(currentFov, desiredFov, Time.unscaledDeltaTime * fovLag);
            // GodCam's targetFov receives the scroll target, not the telescope FOV.
            _targetFovField?.SetValue(godCam, _scrollFovTarget);
            return true;
        }

        /// <summary>
        /// Rewrites lookData only when the pitch is out of range, e.g. 95 becomes 89.5, and then
        /// rebuilds the camera rotation from the clamped yaw and pitch.
        /// </summary>
        private void ClampGodCamPitch(GodCam godCam, Transform cameraTransform)
        {
            if (_lookDataField == null || godCam == null || cameraTransform == null)
            {
                return;
            }

            object lookValue = _lookDataField.GetValue(godCam);
            // If the field does not hold a Vector2, nothing is changed.
            if (!(lookValue is Vector2 lookData))
            {
                return;
            }

            float clampedPitch = Mathf.Clamp(lookData.y, -MaxCameraPitch, MaxCameraPitch);
            if (Mathf.Approximately(clampedPitch, lookData.y))
            {
                return;
            }

            lookData.y = clampedPitch;
            _lookDataField.SetValue(godCam, lookData);
            Vector3 direction = HelperFunctions.LookToDirection(new Vector3(lookData.x, lookData.y, 0f), Vector3.forward);
            // Skips a near-zero direction, which LookRotation cannot turn into a rotation.
            if (direction.sqrMagnitude > 0.0001f)
            {
                cameraTransform.rotation = Quaternion.LookRotation(direction.normalized);
            }
        }

        /// <summary>
        /// Writes yaw and pitch taken from the camera's current forward vector, and the camera's
        /// current FOV, into GodCam, then applies the movement tuning again.
        /// </summary>
        private void SyncGodCamState(MainCameraMovement movement)
        {
            if (movement.godcam == null)
            {
                return;
            }

            Transform cameraTransform = movement.transform;
            Vector3 look = DirectionToLook(cameraTransform.forward);
            look.y = Mathf.Clamp(look.y, -MaxCameraPitch, MaxCameraPitch);
            _lookDataField?.SetValue(movement.godcam, new Vector2(look.x, look.y));

            var cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
            if (cam != null)
            {
                _targetFovField?.SetValue(movement.godcam, cam.fieldOfView);
            }
            ApplyGodCamSettings();
        }

        /// <summary>
        /// Called on activation; without a camera it leaves the FOV flag false, so EnsureFovState
        /// tries again later.
        /// </summary>
        private void InitializeFovState()
        {
            Camera cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
            if (cam == null)
            {
                _hasFovState = false;
                _defaultFov = 70f;
                _scrollFovTarget = 70f;
                return;
            }

            _defaultFov = Mathf.Clamp(cam.fieldOfView, 1f, 120f);
            _scrollFovTarget = _defaultFov;
            _hasFovState = true;
        }

        /// <summary>
        /// Lazily captures the FOV baseline on the first override frame when activation could not.
        /// </summary>
        private void EnsureFovState(Camera cam)
        {
            if (_hasFovState)
            {
                return;
            }

            if (cam == null)
            {
                _defaultFov = 70f;
                _scrollFovTarget = 70f;
            }
            else
            {
                _defaultFov = Mathf.Clamp(cam.fieldOfView, 1f, 120f);
                _scrollFovTarget = _defaultFov;
            }
            _hasFovState = true;
        }

        /// <summary>
        /// Divides the tangent of the half-angle by the multiplier, like an optical zoom: base 70°
        /// at ×2 gives tan 35° ≈ 0.700, halved to 0.350, atan ≈ 19.3°, so about 38.6°. Multipliers
        /// below 1 count as 1, so the view never widens.
        /// </summary>
        private static float CalculateZoomFov(float baseFov, float multiplier)
        {
            float clampedFov = Mathf.Clamp(baseFov, 1f, 120f);
            float clampedMultiplier = Mathf.Max(1f, multiplier);
            float radians = clampedFov * Mathf.Deg2Rad;
            float tangent = Mathf.Tan(radians * 0.5f);
            float zoomed = 2f * Mathf.Atan(tangent / clampedMultiplier) * Mathf.Rad2Deg;
            return Mathf.Clamp(zoomed, 1f, 120f);
        }

        /// <summary>
        /// Keeps the current orientation and puts the camera 2.4 units back along its own forward
        /// vector and 1.2 units above the local player's head, cancelling focus, flight and follow
        /// first.
        /// </summary>
        internal void ResetToLocalPlayer()
        {
            MainCameraMovement movement = Singleton<MainCameraMovement>.Instance;
            Character localCharacter = Character.localCharacter;
            if (movement == null || localCharacter == null)
            {
                return;
            }

            Transform cameraTransform = movement.transform;
            _focusedPlayer = null;
            _switchTransitionActive = false;
            _followActive = false;
            _followTarget = null;
            Vector3 focusPoint = GetCharacterResetPosition(localCharacter);
            cameraTransform.position = focusPoint - cameraTransform.forward * 2.4f + Vector3.up * 1.2f;
            SyncGodCamState(movement);
        }

        /// <summary>
        /// Wraps around the sorted targets, e.g. with 3 targets at index 0 and direction -1 the
        /// result is (0 - 1 + 3) % 3 = 2. A focus not in the list starts at the first target for
        /// next and the last for previous.
        /// </summary>
        private void CycleFocusedPlayer(int direction)
        {
            List<Character> targets = GetCycleTargets();
            if (targets.Count == 0)
            {
                _focusedPlayer = null;
                return;
            }

            int currentIndex = targets.IndexOf(_focusedPlayer);
            int nextIndex = currentIndex < 0
                ? (direction > 0 ? 0 : targets.Count - 1)
                : (currentIndex + direction + targets.Count) % targets.Count;

            _focusedPlayer = targets[nextIndex];
            // Both callers already require IsActive, so this keeps the FOV baseline while
            // resyncing GodCam and the cursor.
            SetActive(true);
            StartCameraSwitchTransition(_focusedPlayer);
        }

        /// <summary>
        /// Records the start pose, computes the target pose, and sets a duration that grows with
        /// the distance to cover.
        /// </summary>
        private void StartCameraSwitchTransition(Character target)
        {
            MainCameraMovement movement = Singleton<MainCameraMovement>.Instance;
            if (movement == null || target == null)
            {
                return;
            }

            Transform cameraTransform = movement.transform;
            if (!TryGetTargetCameraPose(target, cameraTransform, out Vector3 endPosition, out Quaternion endRotation))
            {
                return;
            }

            _switchStartPosition = cameraTransform.position;
            _switchStartRotation = cameraTransform.rotation;
            _switchTargetPosition = endPosition;
            _switchTargetRotation = endRotation;
            _switchElapsed = 0f;
            _switchDuration = CalculateSwitchDuration(Vector3.Distance(_switchStartPosition, _switchTargetPosition));
            _switchTransitionActive = true;
        }

        /// <summary>
        /// The start pose stays fixed while the end pose is recomputed each frame, so the flight
        /// tracks a moving player.
        /// </summary>
        private void UpdateSwitchTransition()
        {
            if (!_switchTransitionActive || !IsActive)
            {
                return;
            }

            MainCameraMovement movement = Singleton<MainCameraMovement>.Instance;
            Character target = FocusedPlayer;
            // If the focused player died or left, the flight stops and the camera stays where it
            // is.
            if (movement == null || target == null)
            {
                _switchTransitionActive = false;
                return;
            }

            _switchElapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(_switchElapsed / Mathf.Max(0.01f, _switchDuration));
            float eased = TripleEase(t);

            Transform cameraTransform = movement.transform;
            if (TryGetTargetCameraPose(target, cameraTransform, out Vector3 retargetPosition, out Quaternion retargetRotation))
            {
                _switchTargetPosition = retargetPosition;
                _switchTargetRotation = retargetRotation;
            }

            cameraTransform.position = Vector3.LerpUnclamped(_switchStartPosition, _switchTargetPosition, eased);
            cameraTransform.rotation = Quaternion.Slerp(_switchStartRotation, _switchTargetRotation, eased);
            // Keeps GodCam's look data in step with the rotation written here.
            SyncGodCamState(movement);

            // TripleEase(1) is exactly 1, so the camera lands on the pose; soft follow then takes
            // over.
            if (t >= 1f)
            {
                _switchTransitionActive = false;
                StartSoftFollow(target);
            }
        }

        /// <summary>
        /// Follow is armed only when enabled in the configuration; the snapshot is the baseline for
        /// the first movement delta.
        /// </summary>
        private void StartSoftFollow(Character target)
        {
            if (target == null || !Configuration.EnableSoftFollow.Value)
            {
                _followActive = false;
                _followTarget = null;
                return;
            }
            _followTarget = target;
            _followTargetPosSnapshot = SafeGetTargetCenter(target);
            _followActive = true;
        }

        /// <summary>
        /// Moves the camera by the target's movement since the previous call, leaving rotation and
        /// manual flying alone; it stops during a flight, when the target becomes invalid, or when
        /// the camera gets too far away.
        /// </summary>
        internal void UpdateSoftFollow()
        {
            if (!_followActive || !IsActive)
            {
                return;
            }

            if (_switchTransitionActive)
            {
                return;
            }

            if (_followTarget == null || !CharacterState.IsAliveSpectatorTarget(_followTarget))
            {
                _followActive = false;
                _followTarget = null;
                return;
            }

            MainCameraMovement movement = Singleton<MainCameraMovement>.Instance;
            if (movement == null)
            {
                return;
            }

            Transform cameraTransform = movement.transform;
            Vector3 currentTargetPos = SafeGetTargetCenter(_followTarget);

            float distFromFocus = Vector3.Distance(cameraTransform.position, currentTargetPos);
            // The configured maximum is divided by CharacterStats.unitsToMeters, with a floor of 1
            // unit.
            float max = Mathf.Max(1f, Configuration.SoftFollowMaxDistance.Value / CharacterStats.unitsToMeters);
            if (distFromFocus > max)
            {
                _followActive = false;
                _followTarget = null;
                return;
            }

            Vector3 delta = currentTargetPos - _followTargetPosSnapshot;
            if (delta.sqrMagnitude > 0f)
            {
                cameraTransform.position += delta;
            }

            // The snapshot is updated every call, so each delta covers only one frame.
            _followTargetPosSnapshot = currentTargetPos;
        }

        /// <summary>
        /// Falls back to the transform position if reading Center throws.
        /// </summary>
        private static Vector3 SafeGetTargetCenter(Character target)
        {
            if (target == null)
            {
                return Vector3.zero;
            }

            try
            {
                return target.Center;
            }
            catch
            {
                return target.transform != null ? target.transform.position : Vector3.zero;
            }
        }

        /// <summary>
        /// Maps distance 0..80 linearly onto 0.2..0.5 s: 40 units gives 0.35 s, and 80 or more
        /// gives 0.5 s.
        /// </summary>
        private static float CalculateSwitchDuration(float distance)
        {
            float normalized = Mathf.InverseLerp(0f, MaxSwitchDistance, Mathf.Max(0f, distance));
            return Mathf.Lerp(MinSwitchDuration, MaxSwitchDuration, normalized);
        }

        /// <summary>
        /// Integrates a trapezoid speed profile: speed rises linearly over the first 25%, holds at
        /// 1/(1 − 0.25) ≈ 1.333 for the middle half, and falls over the last 25%, so the total area
        /// is 1. At t = 0.25 the value is 0.1667, and at t = 0.5 it is 0.5.
        /// </summary>
        private static float TripleEase(float t)
        {
            t = Mathf.Clamp01(t);
            float edge = Mathf.Clamp(EaseEdgeRatio, 0.0001f, 0.4999f);
            float peakSpeed = 1f / (1f - edge);

            if (t <= edge)
            {
                return peakSpeed * (t * t) / (2f * edge);
            }

            if (t < 1f - edge)
            {
                float area1 = peakSpeed * edge / 2f;
                return area1 + peakSpeed * (t - edge);
            }

            float area1Total = peakSpeed * edge / 2f;
            float area2Total = peakSpeed * (1f - 2f * edge);
            float tail = t - (1f - edge);
            float area3 = peakSpeed * tail - peakSpeed * (tail * tail) / (2f * edge);
            return area1Total + area2Total + area3;
        }

        /// <summary>
        /// Places the camera 4 units behind the focus point along the character's look direction
        /// and 1.4 units up, aimed at the head; it returns false only for a null target.
        /// </summary>
        private static bool TryGetTargetCameraPose(Character target, Transform cameraTransform, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (target == null)
            {
                return false;
            }

            Vector3 focusPoint = GetCharacterFocusPoint(target);
            Vector3 backDirection = GetCharacterBackDirection(target, cameraTransform);
            position = focusPoint - backDirection * 4f + Vector3.up * 1.4f;

            Vector3 lookDirection = (focusPoint - position);
            if (lookDirection.sqrMagnitude > 0.001f)
            {
                rotation = Quaternion.LookRotation(lookDirection.normalized, Vector3.up);
                return true;
            }

            rotation = cameraTransform != null ? cameraTransform.rotation : Quaternion.identity;
            return true;
        }

        /// <summary>
        /// Sorting by Photon owner actor number keeps the cycling order the same from one call to
        /// the next.
        /// </summary>
        private static List<Character> GetCycleTargets()
        {
            List<Character> targets = new List<Character>();
            foreach (Character character in Character.AllCharacters)
            {
                if (CharacterState.IsAliveSpectatorTarget(character))
                {
                    targets.Add(character);
                }
            }

            targets.Sort((a, b) => GetSortKey(a).CompareTo(GetSortKey(b)));
            return targets;
        }

        /// <summary>
        /// Uses the instance ID when there is no photonView or reading it throws.
        /// </summary>
        private static int GetSortKey(Character character)
        {
            try
            {
                if (character.photonView != null)
                {
                    return character.photonView.OwnerActorNr;
                }
            }
            catch
            {
            }

            return character.GetInstanceID();
        }

        /// <summary>
        /// If reading Head throws, it uses a point 1.2 units above Center; a null character gives
        /// the origin.
        /// </summary>
        private static Vector3 GetCharacterResetPosition(Character character)
        {
            if (character == null)
            {
                return Vector3.zero;
            }

            try
            {
                return character.Head;
            }
            catch
            {
                return character.Center + Vector3.up * 1.2f;
            }
        }

        private static Vector3 GetCharacterFocusPoint(Character character)
        {
            try
            {
                return character.Head;
            }
            catch
            {
                return character.Center + Vector3.up * 1.2f;
            }
        }

        /// <summary>
        /// Tries the character's look direction, then the camera's forward vector, then world
        /// forward, skipping any that is near zero.
        /// </summary>
        private static Vector3 GetCharacterBackDirection(Character character, Transform cameraTransform)
        {
            Vector3 lookDirection = Vector3.zero;
            try
            {
                lookDirection = character.data.lookDirection;
            }
            catch
            {
            }

            if (lookDirection.sqrMagnitude <= 0.001f && cameraTransform != null)
            {
                lookDirection = cameraTransform.forward;
            }

            if (lookDirection.sqrMagnitude <= 0.001f)
            {
                lookDirection = Vector3.forward;
            }

            return lookDirection.normalized;
        }

        /// <summary>
        /// Unity reports pitch as 0..360 with positive looking down; wrapping to ±180 and negating
        /// gives upward-positive pitch, e.g. 330 becomes −30, so the pitch is 30.
        /// </summary>
        private static Vector3 DirectionToLook(Vector3 direction)
        {
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return Vector3.zero;
            }

            Vector3 euler = Quaternion.LookRotation(direction.normalized, Vector3.up).eulerAngles;
            while (euler.x > 180f)
            {
                euler.x -= 360f;
            }
            return new Vector3(euler.y, -euler.x, 0f);
        }

        /// <summary>
        /// Hides and locks the cursor so mouse movement drives GodCam's look.
        /// </summary>
        private static void ResetCursorForCamera()
        {
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }
}
