/*
 * Decides whether a character can be a spectator target. It must exist, be active in the
 * hierarchy, not be a bot and not be dead, and it must not be the local character unless DebugMode
 * is on.
 */
using UnityEngine;

namespace PeakSpectatorMode
{
    /// <summary>
    /// 角色状态判定工具：观战目标的存活判断。
    /// </summary>
    internal static class CharacterState
    {
        internal static bool IsAliveSpectatorTarget(Character character)
        {
            if (character == null || character.gameObject == null || !character.gameObject.activeInHierarchy || character.isBot)
            {
                return false;
            }
            if (!Configuration.DebugMode && character == Character.localCharacter)
            {
                return false;
            }

            return !IsDead(character);
        }

        /// <summary>
        /// A missing character or missing data counts as dead, and any exception raised while
        /// reading them also returns true.
        /// </summary>
        internal static bool IsDead(Character character)
        {
            try
            {
                return character == null || character.data == null || character.data.dead;
            }
            catch
            {
                return true;
            }
        }
    }
}
