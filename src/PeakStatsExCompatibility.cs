/*
 * Adapts another mod's stamina bars and info displays to the spectator camera without referencing
 * its assembly. Its types, fields and config entries are found by name through reflection, and its
 * config entries are wrapped in ConfigValue objects. Harmony prefix/postfix pairs around that
 * mod's Update methods change selected config values for a single Update call. The tokens that
 * undo each change travel from prefix to postfix in Harmony's __state. Update runs once per frame
 * from the plugin: it initializes lazily, holds a longer full-info override while spectating, and
 * for a short time after leaving spectating clears leftover inventory slot UI.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
namespace PeakSpectatorMode
{
// 小型第三方模组兼容类，只影响观战体验，不修改主游戏逻辑。
internal sealed class PeakStatsExCompatibility
{
    /// <summary>
    /// Shared Harmony instance from the plugin; the same instance later undoes every patch added
    /// here when the plugin unpatches itself.
    /// </summary>
    private readonly Harmony _harmony;
    /// <summary>
    /// Every temporary config change passes through this manager, keyed by the underlying config
    /// entry object, so Restore can release all of them with one ReleaseAll call.
    /// </summary>
    private readonly RuntimeOverrideManager _overrides = new RuntimeOverrideManager();
    /// <summary>
    /// Wrapper for the teammate stamina bar proximity setting. Initialization stops if this entry
    /// is absent, while every other entry may be null and each override helper skips null entries.
    /// </summary>
    private ConfigValue<float> _proximityDistance;
    private ConfigValue<bool> _displayTimer;
    private ConfigValue<bool> _displayHeight;
    private ConfigValue<bool> _displayLevel;
    private ConfigValue<bool> _displayBiomes;
    private ConfigValue<bool> _displayDayNightCountdown;
    private ConfigValue<bool> _displayFog;
    private ConfigValue<bool> _displayLava;
    private ConfigValue<bool> _displayMapSeed;
    private ConfigValue<bool> _showInventorySlots;
    private ConfigValue<bool> _showStaminaInfo;
    private ConfigValue<bool> _staminaInfoShowAfflictionCountdown;
    /// <summary>
    /// Reflection handles into the other mod's private members. Each one stays null when its member
    /// cannot be found, and each use checks for that before calling it.
    /// </summary>
    private FieldInfo _staminaBarsField;
    private PropertyInfo _observedCharacterProperty;
    private FieldInfo _isEnabledField;
    private FieldInfo _animateDisableCoroutineField;
    /// <summary>
    /// Last proximity manager seen by the postfix. After spectating ends, no patch hands over an
    /// instance any more, so residual inventory clearing goes through this reference.
    /// </summary>
    private object _lastProximityManager;
    /// <summary>
    /// Either of the two flags below stops later attempts, so a missing mod is probed only once
    /// rather than on every frame.
    /// </summary>
    private bool _initialized;
    private bool _initAttempted;
    private bool _loggedMissing;
    /// <summary>
    /// Set while the full-info override from UpdateFullPeakStatsExInfoOverride is held across
    /// frames; _fullInfoState holds the tokens that end it.
    /// </summary>
    private bool _fullInfoOverrideActive;
    private PeakStatsExInfoOverrideState _fullInfoState;
    /// <summary>
    /// The previous frame's spectator state, used to spot the frame on which spectating ends.
    /// </summary>
    private bool _wasSpectatorActive;
    /// <summary>
    /// Time.time deadline until which leftover inventory slots keep being cleared after spectating
    /// ends.
    /// </summary>
    private float _clearInventoryUntil;

    internal PeakStatsExCompatibility(Harmony harmony)
    {
        _harmony = harmony;
    }

    /// <summary>
    /// Called every frame with the camera's active state. When compatibility is turned off, every
    /// override is released but the spectator state is still recorded, so turning it back on later
    /// does not register a stale exit from spectating.
    /// </summary>
    internal void Update(bool spectatorActive)
    {
        if (!Configuration.EnablePeakStatsExCompatibility)
        {
            Restore();
            _wasSpectatorActive = spectatorActive;
            return;
        }

        // Initialization runs before the spectator check, so the patches are in place even before
        // the first spectating session.
        EnsureInitialized();
        if (!spectatorActive)
        {
            if (_wasSpectatorActive)
            {
                // Only on the frame spectating ends: leaving at Time.time 100 sets the deadline to
                // 101.5, and every non-spectator frame up to then tries to clear leftover slots.
                _clearInventoryUntil = Time.time + 1.5f;
            }

            // Overrides are released before the clearing step, so the ShowInventorySlots check
            // below no longer reads a value set by an override.
            Restore();
            ClearResidualInventoryIfNeeded();
            _wasSpectatorActive = false;
            return;
        }

        _wasSpectatorActive = true;
        UpdateFullPeakStatsExInfoOverride();
    }

    /// <summary>
    /// Releases every override held by the manager and forgets the full-info tokens. It is called
    /// when compatibility is off, on every non-spectator frame, and from the plugin's OnDestroy.
    /// </summary>
    internal void Restore()
    {
        _overrides.ReleaseAll();
        _fullInfoOverrideActive = false;
        _fullInfoState = default(PeakStatsExInfoOverrideState);
    }

    private void EnsureInitialized()
    {
        if (_initialized || _initAttempted)
        {
            return;
        }

        Type pluginConfigType = AccessTools.TypeByName("PeakStatsEx.PluginConfig");
        if (pluginConfigType == null)
        {
            _initAttempted = true;
            LogMissingOnce();
            return;
        }

        // Only this entry decides whether the mod counts as present. Every display entry below may
        // come back null without stopping initialization.
        _proximityDistance = CreateConfigValue<float>(pluginConfigType, "TeammateStaminaBarProximity");
        if (_proximityDistance == null)
        {
            _initAttempted = true;
            LogMissingOnce();
            return;
        }

        _displayTimer = CreateConfigValue<bool>(pluginConfigType, "DisplayTimer");
        _displayHeight = CreateConfigValue<bool>(pluginConfigType, "DisplayHeight");
        _displayLevel = CreateConfigValue<bool>(pluginConfigType, "DisplayLevel");
        _displayBiomes = CreateConfigValue<bool>(pluginConfigType, "DisplayBiomes");
        _displayDayNightCountdown = CreateConfigValue<bool>(pluginConfigType, "DisplayDayNightCountdown");
        _displayFog = CreateConfigValue<bool>(pluginConfigType, "DisplayFog");
        _displayLava = CreateConfigValue<bool>(pluginConfigType, "DisplayLava");
        _displayMapSeed = CreateConfigValue<bool>(pluginConfigType, "DisplayMapSeed");
        _showInventorySlots = CreateConfigValue<bool>(pluginConfigType, "ShowInventorySlots");
        _showStaminaInfo = CreateConfigValue<bool>(pluginConfigType, "ShowStaminaInfo");
        _staminaInfoShowAfflictionCountdown = CreateConfigValue<bool>(pluginConfigType, "StaminaInfoShowAfflictionCountdown");

        Type proximityManagerType = AccessTools.TypeByName("PeakStatsEx.MonoBehaviours.ProximityStaminaManager");
        // Each lookup depends on its type having been found. A missing type leaves the matching
        // handles null, which later turns off only the features that need them.
        _staminaBarsField = proximityManagerType != null ? AccessTools.Field(proximityManagerType, "staminaBars") : null;

        Type characterStaminaBarType = AccessTools.TypeByName("PeakStatsEx.MonoBehaviours.CharacterStaminaBar");
        _observedCharacterProperty = characterStaminaBarType != null ? AccessTools.Property(characterStaminaBarType, "ObservedCharacter") : null;
        _isEnabledField = characterStaminaBarType != null ? AccessTools.Field(characterStaminaBarType, "isEnabled") : null;
        _animateDisableCoroutineField = characterStaminaBarType != null ? AccessTools.Field(characterStaminaBarType, "animateDisableCoroutine") : null;

        // PatchMethod skips any target it cannot resolve, so _initialized is set even when some of
        // the five patches were not applied.
        TryPatchPeakStatsEx();
        _initialized = true;
        L10n.LogInfo(
            "PeakStatsEx free-camera stamina bar distance compatibility enabled.",
            "已启用 PeakStatsEx 自由相机体力条距离兼容。"
        );
    }

    private void TryPatchPeakStatsEx()
    {
        PatchMethod("PeakStatsEx.MonoBehaviours.ProximityStaminaManager", "Update", nameof(ProximityManagerUpdatePrefix), nameof(ProximityManagerUpdatePostfix));
        PatchMethod("PeakStatsEx.MonoBehaviours.TimerHeightStats", "Update", nameof(TimerHeightStatsUpdatePrefix), nameof(TimerHeightStatsUpdatePostfix));
        PatchMethod("PeakStatsEx.MonoBehaviours.MapStats", "Update", nameof(MapStatsUpdatePrefix), nameof(MapStatsUpdatePostfix));
        PatchMethod("PeakStatsEx.MonoBehaviours.CharacterStaminaBar", "Update", nameof(CharacterStaminaBarUpdatePrefix), nameof(CharacterStaminaBarUpdatePostfix));
        PatchMethod("StaminaBar", "Update", nameof(StaminaBarUpdatePrefix), nameof(StaminaBarUpdatePostfix));
    }

    /// <summary>
    /// Applies one prefix/postfix pair. If the target type, the target method or either handler
    /// cannot be found, nothing is patched and nothing is logged.
    /// </summary>
    private void PatchMethod(string typeName, string methodName, string prefixName, string postfixName)
    {
        Type type = AccessTools.TypeByName(typeName);
        MethodInfo target = type != null ? AccessTools.Method(type, methodName) : null;
        MethodInfo prefix = AccessTools.Method(typeof(PeakStatsExCompatibility), prefixName);
        MethodInfo postfix = AccessTools.Method(typeof(PeakStatsExCompatibility), postfixName);
        if (target != null && prefix != null && postfix != null)
        {
            _harmony.Patch(target, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
        }
    }

    /// <summary>
    /// Distance override is used only while the free camera is active and the proximity entry was
    /// found.
    /// </summary>
    private bool ShouldOverrideDistance()
    {
        return Configuration.EnablePeakStatsExCompatibility
            && Plugin.CameraController != null
            && Plugin.CameraController.IsActive
            && _proximityDistance != null;
    }

    /// <summary>
    /// Compact mode applies only when full info is turned off and the spectator HUD manager wants
    /// the HUD hidden.
    /// </summary>
    private bool ShouldHidePeakStatsExExtras()
    {
        return Configuration.EnablePeakStatsExCompatibility
            && !Configuration.ShowFullPeakStatsExInfo.Value
            && SpectatorHudManager.ShouldHideHud();
    }


    private bool ShouldShowFullPeakStatsExInfo()
    {
        return Configuration.EnablePeakStatsExCompatibility
            && Configuration.ShowFullPeakStatsExInfo.Value
            && Plugin.CameraController != null
            && Plugin.CameraController.IsActive;
    }

    /// <summary>
    /// The inventory override is enabled by its own setting, independent of the full-info setting,
    /// but it also requires the free camera to be active.
    /// </summary>
    private bool ShouldForceInventoryInFreeCamera()
    {
        return Configuration.EnablePeakStatsExCompatibility
            && Configuration.ForcePeakStatsExInventoryInFreeCamera
            && Plugin.CameraController != null
            && Plugin.CameraController.IsActive;
    }

    /// <summary>
    /// Keeps the full-info override running across frames: it begins once when full info becomes
    /// wanted and ends once when it stops being wanted. Calling it again in the same state changes
    /// nothing.
    /// </summary>
    private void UpdateFullPeakStatsExInfoOverride()
    {
        if (ShouldShowFullPeakStatsExInfo())
        {
            if (!_fullInfoOverrideActive)
            {
                _fullInfoState = BeginFullPeakStatsExInfoOverride();
                _fullInfoOverrideActive = true;
            }
        }
        else if (_fullInfoOverrideActive)
        {
            EndPeakStatsExInfoOverride(_fullInfoState);
            _fullInfoState = default(PeakStatsExInfoOverrideState);
            _fullInfoOverrideActive = false;
        }
    }

    /// <summary>
    /// Converts the meter-based spectator setting into the other mod's units by dividing by
    /// CharacterStats.unitsToMeters. For example, a setting of 50 with a divisor of 2.5 would give
    /// 20. When the current value cannot be read as a float, 30 is used instead.
    /// </summary>
    private RuntimeOverrideToken<float> BeginTemporaryDistanceOverride()
    {
        if (_proximityDistance == null)
        {
            return RuntimeOverrideToken<float>.Inactive;
        }

        float observerDistance = Configuration.SpectatorTeammateStaminaDistance.Value / CharacterStats.unitsToMeters;
        return _overrides.Apply(GetOverrideKey(_proximityDistance), () => _proximityDistance.Get(30f), value => _proximityDistance.Set(value), observerDistance);
    }

    private void EndTemporaryDistanceOverride(RuntimeOverrideToken<float> token)
    {
        token.Release();
    }

    /// <summary>
    /// A null entry gives an Inactive token and leaves that config untouched. Otherwise the manager
    /// applies the given value, using the supplied getter and setter with a fallback of true.
    /// </summary>
    private RuntimeOverrideToken<bool> BeginBoolOverride(ConfigValue<bool> entry, bool value)
    {
        if (entry == null)
        {
            return RuntimeOverrideToken<bool>.Inactive;
        }

        return _overrides.Apply(GetOverrideKey(entry), () => entry.Get(true), current => entry.Set(current), value);
    }

    private void EndBoolOverride(RuntimeOverrideToken<bool> token)
    {
        token.Release();
    }

    /// <summary>
    /// Forces the inventory slots setting on. InfoState is left at its default here, and the Update
    /// prefix fills it in when full info is also wanted.
    /// </summary>
    private InventoryOverrideState BeginInventoryOverride()
    {
        InventoryOverrideState state = default(InventoryOverrideState);
        if (_showInventorySlots != null)
        {
            state.SlotsToken = _overrides.Apply(GetOverrideKey(_showInventorySlots), () => _showInventorySlots.Get(false), value => _showInventorySlots.Set(value), true);
        }

        return state;
    }

    /// <summary>
    /// Releases the slot token and then every info token. Fields that were never set hold default
    /// tokens, as in a state returned by a prefix that chose no override.
    /// </summary>
    private void EndInventoryOverride(InventoryOverrideState state)
    {
        state.SlotsToken.Release();
        EndPeakStatsExInfoOverride(state.InfoState);
    }

    /// <summary>
    /// The compact override hides only the height display. Every other token keeps its default.
    /// </summary>
    private PeakStatsExInfoOverrideState BeginCompactPeakStatsExInfoOverride()
    {
        return new PeakStatsExInfoOverrideState
        {
            DisplayHeightToken = BeginBoolOverride(_displayHeight, false)
        };
    }

    /// <summary>
    /// Turns on every display flag this class knows about, for the length of whichever override
    /// holds the returned state.
    /// </summary>
    private PeakStatsExInfoOverrideState BeginFullPeakStatsExInfoOverride()
    {
        return new PeakStatsExInfoOverrideState
        {
            DisplayTimerToken = BeginBoolOverride(_displayTimer, true),
            DisplayHeightToken = BeginBoolOverride(_displayHeight, true),
            DisplayLevelToken = BeginBoolOverride(_displayLevel, true),
            DisplayBiomesToken = BeginBoolOverride(_displayBiomes, true),
            DisplayDayNightCountdownToken = BeginBoolOverride(_displayDayNightCountdown, true),
            DisplayFogToken = BeginBoolOverride(_displayFog, true),
            DisplayLavaToken = BeginBoolOverride(_displayLava, true),
            DisplayMapSeedToken = BeginBoolOverride(_displayMapSeed, true),
            ShowStaminaInfoToken = BeginBoolOverride(_showStaminaInfo, true),
            StaminaInfoShowAfflictionCountdownToken = BeginBoolOverride(_staminaInfoShowAfflictionCountdown, true)
        };
    }

    private void EndPeakStatsExInfoOverride(PeakStatsExInfoOverrideState state)
    {
        state.DisplayTimerToken.Release();
        state.DisplayHeightToken.Release();
        state.DisplayLevelToken.Release();
        state.DisplayBiomesToken.Release();
        state.DisplayDayNightCountdownToken.Release();
        state.DisplayFogToken.Release();
        state.DisplayLavaToken.Release();
        state.DisplayMapSeedToken.Release();
        state.ShowStaminaInfoToken.Release();
        state.StaminaInfoShowAfflictionCountdownToken.Release();
    }

    /// <summary>
    /// The key is the config entry object itself, so the same entry maps to the same override key
    /// each time it is looked up.
    /// </summary>
    private static object GetOverrideKey<T>(ConfigValue<T> entry)
    {
        return entry == null ? null : entry.EntryObject;
    }

    /// <summary>
    /// Returns true only when the observed character is dead and the bar was disabled; the
    /// CharacterStaminaBar prefix then skips the original Update.
    /// </summary>
    private bool TryDisableDeadStaminaBar(object characterStaminaBar)
    {
        Character observed = GetObservedCharacter(characterStaminaBar);
        if (observed == null || !CharacterState.IsDead(observed))
        {
            return false;
        }

        ForceDisableStaminaBar(characterStaminaBar);
        return true;
    }

    /// <summary>
    /// The manager is recorded before the enable check, so residual clearing still has a reference
    /// even when compatibility is turned off. Bars are looked up in a dictionary keyed by
    /// Character, and entries whose key is not a Character are skipped.
    /// </summary>
    private void HideDeadStaminaBars(object proximityManager)
    {
        TrackProximityManager(proximityManager);
        if (!Configuration.EnablePeakStatsExCompatibility || proximityManager == null || _staminaBarsField == null)
        {
            return;
        }

        IDictionary bars = _staminaBarsField.GetValue(proximityManager) as IDictionary;
        if (bars == null)
        {
            return;
        }

        foreach (DictionaryEntry pair in bars)
        {
            Character observed = pair.Key as Character;
            if (observed != null && CharacterState.IsDead(observed))
            {
                ForceDisableStaminaBar(pair.Value);
            }
        }
    }

    private Character GetObservedCharacter(object characterStaminaBar)
    {
        if (characterStaminaBar == null || _observedCharacterProperty == null)
        {
            return null;
        }

        return _observedCharacterProperty.GetValue(characterStaminaBar, null) as Character;
    }

    /// <summary>
    /// Stops the bar's coroutines, marks it as disabled and clears its stored coroutine reference,
    /// so its own fields match a bar with nothing running. The GameObject is then deactivated only
    /// if it is still active.
    /// </summary>
    private void ForceDisableStaminaBar(object characterStaminaBar)
    {
        if (characterStaminaBar == null)
        {
            return;
        }

        (characterStaminaBar as MonoBehaviour)?.StopAllCoroutines();
        _isEnabledField?.SetValue(characterStaminaBar, false);
        _animateDisableCoroutineField?.SetValue(characterStaminaBar, null);

        Component component = characterStaminaBar as Component;
        if (component != null && component.gameObject != null && component.gameObject.activeSelf)
        {
            component.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Field lookups use the bar's runtime type on every call. It clears the inventory and backpack
    /// slot lists and then the single held-item slot.
    /// </summary>
    private void ClearInventorySlots(object characterStaminaBar)
    {
        if (characterStaminaBar == null)
        {
            return;
        }

        Type characterStaminaBarType = characterStaminaBar.GetType();
        ClearSlotList(characterStaminaBar, "inventorySlotUIs");
        ClearSlotList(characterStaminaBar, "backpackSlotUIs");
        FieldInfo heldItemSlotField = AccessTools.Field(characterStaminaBarType, "heldItemSlot");
        object heldItemSlot = heldItemSlotField != null ? heldItemSlotField.GetValue(characterStaminaBar) : null;
        ClearInventorySlot(heldItemSlot);
    }

    private void TrackProximityManager(object proximityManager)
    {
        if (proximityManager != null)
        {
            _lastProximityManager = proximityManager;
        }
    }

    /// <summary>
    /// Does nothing after the deadline has passed, or when the player's own setting already shows
    /// inventory slots. In that case the slots are meant to be visible.
    /// </summary>
    private void ClearResidualInventoryIfNeeded()
    {
        if (Time.time > _clearInventoryUntil)
        {
            return;
        }

        if (_showInventorySlots != null && _showInventorySlots.Get(false))
        {
            return;
        }

        ClearInventorySlotsFromManager(_lastProximityManager);
    }

    private void ClearInventorySlotsFromManager(object proximityManager)
    {
        if (proximityManager == null || _staminaBarsField == null)
        {
            return;
        }

        IDictionary bars = _staminaBarsField.GetValue(proximityManager) as IDictionary;
        if (bars == null)
        {
            return;
        }

        foreach (DictionaryEntry pair in bars)
        {
            ClearInventorySlots(pair.Value);
        }
    }

    /// <summary>
    /// Works on any enumerable field. A missing field or a null value means there is nothing to
    /// clear.
    /// </summary>
    private static void ClearSlotList(object owner, string fieldName)
    {
        FieldInfo field = AccessTools.Field(owner.GetType(), fieldName);
        IEnumerable slots = field != null ? field.GetValue(owner) as IEnumerable : null;
        if (slots == null)
        {
            return;
        }

        foreach (object slot in slots)
        {
            ClearInventorySlot(slot);
        }
    }

    /// <summary>
    /// Calls each slot's own Clear method by reflection. An exception thrown inside Clear arrives
    /// wrapped in TargetInvocationException, and the filter swallows it only when the inner
    /// exception is a null or missing-reference error; any other exception propagates.
    /// </summary>
    private static void ClearInventorySlot(object slot)
    {
        if (slot == null)
        {
            return;
        }

        MethodInfo clearMethod = AccessTools.Method(slot.GetType(), "Clear");
        if (clearMethod == null)
        {
            return;
        }

        try
        {
            clearMethod.Invoke(slot, null);
        }
        catch (TargetInvocationException error) when (error.InnerException is NullReferenceException || error.InnerException is MissingReferenceException)
        {
            // 残留 UI 槽位可能已被 PeakStatsEx 释放；兼容清理只忽略这种状态变化。
            // A stale PeakStatsEx UI slot may already be released; compatibility cleanup ignores only that state change.
        }
        catch (NullReferenceException)
        {
            // 残留 UI 槽位的内部图标或文字引用可能已被释放；忽略该状态变化。
            // A stale UI slot's icon or text reference may already be released; ignore that state change.
        }
        catch (MissingReferenceException)
        {
            // 同一槽位可能在多个兼容检查中被清理，后续重复清理应静默跳过。
            // Several compatibility paths may clear the same slot; repeated cleanup must skip silently.
        }
    }

    /// <summary>
    /// Reads the static config property, using a null target because it is static, and wraps the
    /// entry it returns. Null is returned when the property is missing, its value is null, or the
    /// entry has no Value property.
    /// </summary>
    private static ConfigValue<T> CreateConfigValue<T>(Type configType, string propertyName)
    {
        PropertyInfo property = AccessTools.Property(configType, propertyName);
        object entry = property != null ? property.GetValue(null, null) : null;
        if (entry == null)
        {
            return null;
        }

        ConfigValue<T> value = new ConfigValue<T>(entry);
        return value.IsValid ? value : null;
    }

    /// <summary>
    /// Reads and writes a config entry whose concrete type is only known at runtime. The backing
    /// field _typedValue is preferred when it exists, so reads and writes skip the Value property
    /// and anything its accessor does, such as BepInEx's setting-changed handling on ConfigEntry.
    /// </summary>
    private sealed class ConfigValue<T>
    {
        private readonly object _entry;
        private readonly PropertyInfo _valueProperty;
        private readonly FieldInfo _typedValueField;

        internal ConfigValue(object entry)
        {
            _entry = entry;
            if (_entry != null)
            {
                _valueProperty = _entry.GetType().GetProperty("Value");
                _typedValueField = AccessTools.Field(_entry.GetType(), "_typedValue");
            }
        }

        internal bool IsValid
        {
            get { return _entry != null && _valueProperty != null; }
        }

        internal object EntryObject
        {
            get { return _entry; }
        }

        /// <summary>
        /// Returns the fallback when the stored object is not a T. For example, reading a float
        /// entry through a bool wrapper gives the fallback.
        /// </summary>
        internal T Get(T fallback)
        {
            if (_entry == null)
            {
                return fallback;
            }

            object value = _typedValueField != null ? _typedValueField.GetValue(_entry) : _valueProperty?.GetValue(_entry, null);
            return value is T ? (T)value : fallback;
        }

        /// <summary>
        /// Tries three write paths in order: the backing field, then a typed BepInEx
        /// ConfigEntry&lt;T&gt;, then the Value property by reflection.
        /// </summary>
        internal void Set(T value)
        {
            if (_entry == null)
            {
                return;
            }

            if (_typedValueField != null)
            {
                _typedValueField.SetValue(_entry, value);
                return;
            }

            ConfigEntry<T> typed = _entry as ConfigEntry<T>;
            if (typed != null)
            {
                typed.Value = value;
            }
            else
            {
                _valueProperty?.SetValue(_entry, value, null);
            }
        }
    }

    /// <summary>
    /// The flag makes sure the missing-mod message is written at most once per plugin instance.
    /// </summary>
    private void LogMissingOnce()
    {
        if (_loggedMissing)
        {
            return;
        }

        _loggedMissing = true;
        L10n.LogInfo(
            "No compatible PeakStatsEx version detected (1.2.0 / 1.2.1); skipped stamina bar distance compatibility.",
            "未检测到可兼容的 PeakStatsEx（1.2.0 / 1.2.1），已跳过体力条距离兼容。"
        );
    }

    /// <summary>
    /// Holds one token per display flag. A default value means no override was begun for any of
    /// them.
    /// </summary>
    private struct PeakStatsExInfoOverrideState
    {
        internal RuntimeOverrideToken<bool> DisplayTimerToken;
        internal RuntimeOverrideToken<bool> DisplayHeightToken;
        internal RuntimeOverrideToken<bool> DisplayLevelToken;
        internal RuntimeOverrideToken<bool> DisplayBiomesToken;
        internal RuntimeOverrideToken<bool> DisplayDayNightCountdownToken;
        internal RuntimeOverrideToken<bool> DisplayFogToken;
        internal RuntimeOverrideToken<bool> DisplayLavaToken;
        internal RuntimeOverrideToken<bool> DisplayMapSeedToken;
        internal RuntimeOverrideToken<bool> ShowStaminaInfoToken;
        internal RuntimeOverrideToken<bool> StaminaInfoShowAfflictionCountdownToken;
    }

    private struct InventoryOverrideState
    {
        internal RuntimeOverrideToken<bool> SlotsToken;
        internal PeakStatsExInfoOverrideState InfoState;
    }

    /// <summary>
    /// Harmony passes this out parameter to the matching postfix for the same call, so the distance
    /// override covers only the original Update call.
    /// </summary>
    private static void ProximityManagerUpdatePrefix(out RuntimeOverrideToken<float> __state)
    {
        __state = RuntimeOverrideToken<float>.Inactive;
        if (Plugin.PeakStatsEx != null && Plugin.PeakStatsEx.ShouldOverrideDistance())
        {
            __state = Plugin.PeakStatsEx.BeginTemporaryDistanceOverride();
        }
    }

    /// <summary>
    /// The distance value is restored first. Dead bars are then hidden on the instance that just
    /// finished updating, on every call whether or not the override was applied.
    /// </summary>
    private static void ProximityManagerUpdatePostfix(object __instance, RuntimeOverrideToken<float> __state)
    {
        if (Plugin.PeakStatsEx != null)
        {
            Plugin.PeakStatsEx.EndTemporaryDistanceOverride(__state);
            Plugin.PeakStatsEx.HideDeadStaminaBars(__instance);
        }
    }

    /// <summary>
    /// Full info takes priority. The compact height-hiding override is used only when full info is
    /// not wanted.
    /// </summary>
    private static void TimerHeightStatsUpdatePrefix(out PeakStatsExInfoOverrideState __state)
    {
        __state = default(PeakStatsExInfoOverrideState);
        if (Plugin.PeakStatsEx == null)
        {
            return;
        }

        if (Plugin.PeakStatsEx.ShouldShowFullPeakStatsExInfo())
        {
            __state = Plugin.PeakStatsEx.BeginFullPeakStatsExInfoOverride();
        }
        else if (Plugin.PeakStatsEx.ShouldHidePeakStatsExExtras())
        {
            __state = Plugin.PeakStatsEx.BeginCompactPeakStatsExInfoOverride();
        }
    }

    private static void TimerHeightStatsUpdatePostfix(PeakStatsExInfoOverrideState __state)
    {
        if (Plugin.PeakStatsEx != null)
        {
            Plugin.PeakStatsEx.EndPeakStatsExInfoOverride(__state);
        }
    }

    private static void MapStatsUpdatePrefix(out PeakStatsExInfoOverrideState __state)
    {
        __state = default(PeakStatsExInfoOverrideState);
        if (Plugin.PeakStatsEx != null && Plugin.PeakStatsEx.ShouldShowFullPeakStatsExInfo())
        {
            __state = Plugin.PeakStatsEx.BeginFullPeakStatsExInfoOverride();
        }
    }

    private static void MapStatsUpdatePostfix(PeakStatsExInfoOverrideState __state)
    {
        if (Plugin.PeakStatsEx != null)
        {
            Plugin.PeakStatsEx.EndPeakStatsExInfoOverride(__state);
        }
    }

    private static void StaminaBarUpdatePrefix(out PeakStatsExInfoOverrideState __state)
    {
        __state = default(PeakStatsExInfoOverrideState);
        if (Plugin.PeakStatsEx != null && Plugin.PeakStatsEx.ShouldShowFullPeakStatsExInfo())
        {
            __state = Plugin.PeakStatsEx.BeginFullPeakStatsExInfoOverride();
        }
    }

    private static void StaminaBarUpdatePostfix(PeakStatsExInfoOverrideState __state)
    {
        if (Plugin.PeakStatsEx != null)
        {
            Plugin.PeakStatsEx.EndPeakStatsExInfoOverride(__state);
        }
    }

    /// <summary>
    /// Returning false skips the original Update for a dead character's bar. Harmony still runs the
    /// postfix in that case, with a default state that holds no active override.
    /// </summary>
    private static bool CharacterStaminaBarUpdatePrefix(object __instance, out InventoryOverrideState __state)
    {
        __state = default(InventoryOverrideState);
        if (Plugin.PeakStatsEx == null)
        {
            return true;
        }

        if (Plugin.PeakStatsEx.TryDisableDeadStaminaBar(__instance))
        {
            return false;
        }

        if (Plugin.PeakStatsEx.ShouldForceInventoryInFreeCamera())
        {
            __state = Plugin.PeakStatsEx.BeginInventoryOverride();
        }

        // Writes into InfoState on the state returned above, so the inventory override and the
        // full-info override can both be active in one call.
        if (Plugin.PeakStatsEx.ShouldShowFullPeakStatsExInfo())
        {
            __state.InfoState = Plugin.PeakStatsEx.BeginFullPeakStatsExInfoOverride();
        }

        return true;
    }

    private static void CharacterStaminaBarUpdatePostfix(InventoryOverrideState __state)
    {
        if (Plugin.PeakStatsEx == null)
        {
            return;
        }

        Plugin.PeakStatsEx.EndInventoryOverride(__state);
    }
}
}
