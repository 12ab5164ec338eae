// Stand-in for Photon Realtime and ExitGames types (Photon game service, not rebuilt): local players, rooms and settings.
using System.Collections.Generic;

namespace Photon.Realtime
{
    public enum DisconnectCause
    {
        None,
        DisconnectByClientLogic
    }

    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; } = string.Empty;
        public string UserId { get; internal set; }
        // Only the local player is ever master here.
        public bool IsMasterClient => this == Photon.Pun.PhotonNetwork.LocalPlayer && Photon.Pun.PhotonNetwork.IsMasterClient;
    }

    public class RoomOptions
    {
        public int MaxPlayers;
        public bool IsVisible = true;
        public bool IsOpen = true;
        public bool PublishUserId;
    }

    /// <summary>
    /// A room holds only the player it was made with, and no method adds or removes players, unlike
    /// Photon's Room, whose player list follows players joining and leaving.
    /// </summary>
    public class Room
    {
        private readonly Dictionary<int, Player> players = new Dictionary<int, Player>();

        internal Room(string _name, RoomOptions _options, Player _master)
        {
            Name = _name;
            Options = _options ?? new RoomOptions();
            players[_master.ActorNumber] = _master;
        }

        public string Name { get; private set; }
        public int PlayerCount { get { return players.Count; } }
        internal RoomOptions Options { get; private set; }
        internal IEnumerable<Player> Players { get { return players.Values; } }

        public Player GetPlayer(int _id)
        {
            Player player;
            return players.TryGetValue(_id, out player) ? player : null;
        }
    }

    public class AppSettings
    {
        public string AppIdRealtime;
        public string AppVersion;
        public string FixedRegion;
    }

    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
    }

    public class AuthenticationValues
    {
        public AuthenticationValues()
        {
        }

        public AuthenticationValues(string _userId)
        {
            UserId = _userId;
        }

        public string UserId { get; set; }
    }

    public class LoadBalancingClient
    {
        public string AppVersion { get; set; }
    }
}

namespace ExitGames.Client.Photon
{
    public class Hashtable : System.Collections.Generic.Dictionary<object, object>
    {
    }
}
