// Stand-in for Photon.Realtime.Player: one actor in a room, with its custom properties.

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Player
    {
        internal Player(LoadBalancingClient client, int actorNumber, bool isLocal, string nickName)
        {
            Client = client;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
            NickName = nickName;
        }

        internal LoadBalancingClient Client { get; }
        internal Room RoomReference { get; set; }

        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        public string NickName { get; set; }
        public string UserId { get; internal set; }
        public bool IsInactive { get; internal set; }
        public Hashtable CustomProperties { get; internal set; } = new Hashtable();

        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;

        /// <summary>
        /// Sets this player's properties. In a room the change goes to the room host, which applies it when every
        /// expected value still matches and sends it back to the room; outside a room only the local player's own
        /// properties change, at once.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            Room room = RoomReference;
            if (room == null || !ReferenceEquals(Client.CurrentRoom, room))
            {
                if (!IsLocal) return false;
                LocalRoomServer.Merge(CustomProperties, PhotonCodec.Copy(propertiesToSet) as Hashtable);
                return true;
            }
            return Client.SetPlayerProperties(this, propertiesToSet, expectedValues);
        }

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }
}
