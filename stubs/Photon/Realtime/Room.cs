// Stand-in for Photon.Realtime.RoomInfo and Room: the room this client is in, as the client sees it.

namespace Photon.Realtime
{
    using System.Collections.Generic;
    using ExitGames.Client.Photon;

    public class RoomInfo
    {
        internal RoomInfo(string name) { Name = name; }

        public string Name { get; }
        public Hashtable CustomProperties { get; internal set; } = new Hashtable();
        public int MaxPlayers { get; internal set; }
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public bool RemovedFromList { get; internal set; }

        public override string ToString() => "Room: '" + Name + "'";
    }

    public class Room : RoomInfo
    {
        internal Room(LoadBalancingClient client, string name, RoomOptions options, bool isOffline) : base(name)
        {
            Client = client;
            IsOffline = isOffline;
            options ??= new RoomOptions();
            MaxPlayers = options.MaxPlayers;
            IsOpen = options.IsOpen;
            IsVisible = options.IsVisible;
            AutoCleanUp = options.CleanupCacheOnLeave;
            BroadcastPropertiesChangeToAll = options.BroadcastPropsChangeToAll;
            PlayerTtl = options.PlayerTtl;
            EmptyRoomTtl = options.EmptyRoomTtl;
            PublishUserId = options.PublishUserId;
        }

        internal LoadBalancingClient Client { get; }

        public bool IsOffline { get; }
        public bool AutoCleanUp { get; }
        public bool BroadcastPropertiesChangeToAll { get; }
        public int PlayerTtl { get; }
        public int EmptyRoomTtl { get; }
        public bool PublishUserId { get; }
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;

        /// <summary>
        /// Sets room properties. Offline the change applies at once (and fails when an expected value differs).
        /// Online it goes to the room host, which applies it only when every expected value still matches and then
        /// sends the change back to the room, raising OnRoomPropertiesUpdate; the return value tells whether it was sent.
        /// A null value removes its key.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            return Client.SetRoomProperties(this, propertiesToSet, expectedProperties);
        }
    }
}
