// Stand-in for the ghost-spectator plug-in: while enabled and the local character is fully passed out, it marks the local player as a spectator.
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;

namespace GhostSpectator
{
    [BepInPlugin("ExampleModder.GhostSpectator", "GhostSpectator", "1.0.0")]
    public sealed class GhostSpectatorPlugin : BaseUnityPlugin
    {
        private const string SpectatorProperty = "GhostSpectator.IsSpectator";
        private ConfigEntry<bool> _enabled;

        private void Awake()
        {
            _enabled = Config.Bind("Spectator", "Enabled", true, "Become a ghost spectator once fully passed out.");
        }

        private void Update()
        {
            Character local = Character.localCharacter;
            Photon.Realtime.Player player = PhotonNetwork.LocalPlayer;
            if (!_enabled.Value || local == null || player == null || !local.data.fullyPassedOut) return;
            if (!(player.CustomProperties[SpectatorProperty] is true)) player.SetCustomProperties(new Hashtable { [SpectatorProperty] = true });
        }
    }
}
