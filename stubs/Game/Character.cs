// Stand-in for the game's characters: Character with its data, refs, stats, customization, body parts, voice (IsLookedAt, AudioLevels) and owner.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public sealed class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public bool isBot;
    public CharacterData data;
    public CharacterRefs refs;
    public Player player;
    public PhotonView photonView;

    public string characterName => photonView != null && photonView.Owner != null ? photonView.Owner.NickName : string.Empty;
    public Vector3 Center => transform.position + Vector3.up * 1f;
    public Vector3 Head => transform.position + Vector3.up * 1.7f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        data = GetComponent<CharacterData>();
        photonView = GetComponent<PhotonView>();
        player = GetComponent<Player>();
        refs = new CharacterRefs
        {
            view = photonView,
            stats = GetComponent<CharacterStats>(),
            customization = GetComponent<CharacterCustomization>(),
            hip = GetComponentInChildren<Bodypart>(true),
        };
        AllCharacters.Add(this);
        if (photonView != null && photonView.IsMine) localCharacter = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    // Kills the local character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Die()
    {
        localCharacter.data.dead = true;
    }
}

public sealed class CharacterData : MonoBehaviour
{
    public bool dead;
    public bool fullyPassedOut;
    public Vector3 lookDirection = Vector3.forward;
}

public sealed class CharacterRefs
{
    public PhotonView view;
    public CharacterStats stats;
    public Bodypart hip;
    public CharacterCustomization customization;
}

public sealed class CharacterStats : MonoBehaviour
{
    // Game metres in one world unit.
    public static float unitsToMeters = 1.6f;

    // The character's altitude in game metres.
    public float heightInMeters => transform.position.y * unitsToMeters;
}

public sealed class CharacterCustomization : MonoBehaviour
{
    public Color PlayerColor = Color.white;
}

public sealed class Bodypart : MonoBehaviour
{
    public Rigidbody Rig => GetComponent<Rigidbody>();
}

// The game's player object; its view's owner identifies the user.
public sealed class Player : MonoBehaviour
{
    public PhotonView photonView => GetComponent<PhotonView>();
}

public sealed class IsLookedAt : MonoBehaviour
{
    public AnimatedMouth mouth;
}

public sealed class AnimatedMouth : MonoBehaviour
{
    // 0 while quiet; higher while speaking louder.
    public int amplitudeIndex;
}

public static class AudioLevels
{
    private static readonly Dictionary<string, float> Levels = new Dictionary<string, float>();

    // The voice level that the local user set for a player; 0 mutes.
    public static float GetPlayerLevel(string userId) => userId != null && Levels.TryGetValue(userId, out float level) ? level : 0.5f;

    public static void SetPlayerLevel(string userId, float level) => Levels[userId] = level;
}

namespace Peak.Network
{
    public static class NetworkingUtilities
    {
        public static string GetUserId(global::Player player) =>
            player != null && player.photonView != null && player.photonView.Owner != null ? player.photonView.Owner.UserId : null;
    }
}
