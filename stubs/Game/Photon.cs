// Stand-in for Photon (Photon.Pun, Photon.Realtime): players with actor numbers, nicknames and custom properties, and views that they own.
using System.Collections;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            UserId = "user-" + actorNumber;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsMasterClient => Pun.PhotonNetwork.MasterClient == this;

        // Merges the given properties into CustomProperties.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            // Merges at once and always returns true; Photon sends the change through the server,
            // where a null value deletes its key.
            foreach (DictionaryEntry entry in propertiesToSet) CustomProperties[entry.Key] = entry.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Realtime.Player LocalPlayer { get; set; }
        public static Realtime.Player MasterClient { get; set; }
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public Realtime.Player Owner { get; set; }
        public int OwnerActorNr => Owner != null ? Owner.ActorNumber : 0;
        public bool IsMine => Owner != null && Owner == PhotonNetwork.LocalPlayer;
    }
}
