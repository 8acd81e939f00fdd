// Stand-in for the Photon room server: the rooms this machine hosts, kept in memory. It checks expected property
// values, applies property changes, keeps buffered RPCs and routes events back to the client.

namespace Photon.Realtime
{
    using System.Collections;
    using System.Collections.Generic;
    using ExitGames.Client.Photon;
    using Hashtable = ExitGames.Client.Photon.Hashtable;

    internal sealed class ServerRoom
    {
        internal ServerRoom(string name, RoomOptions options)
        {
            Name = name;
            Options = options ?? new RoomOptions();
            if (Options.CustomRoomProperties != null)
                LocalRoomServer.Merge(Properties, PhotonCodec.Copy(Options.CustomRoomProperties) as Hashtable);
        }

        internal string Name { get; }
        internal RoomOptions Options { get; }
        internal Hashtable Properties { get; } = new Hashtable();
        internal Dictionary<int, Hashtable> PlayerProperties { get; } = new Dictionary<int, Hashtable>();
        internal List<(Hashtable Rpc, int Sender)> BufferedRpcs { get; } = new List<(Hashtable Rpc, int Sender)>();
        internal int MasterClientId { get; set; }
        internal int NextActorNumber { get; set; } = 1;
    }

    internal static class LocalRoomServer
    {
        private static readonly Dictionary<string, ServerRoom> Rooms = new Dictionary<string, ServerRoom>();

        internal static bool Exists(string name) => Rooms.ContainsKey(name);

        internal static ServerRoom Create(string name, RoomOptions options)
        {
            var room = new ServerRoom(name, options);
            Rooms.Add(name, room);
            return room;
        }

        internal static ServerRoom Find(string name) => Rooms.TryGetValue(name, out ServerRoom room) ? room : null;

        internal static int Join(ServerRoom room, Hashtable playerProperties)
        {
            int actor = room.NextActorNumber++;
            room.PlayerProperties[actor] = PhotonCodec.Copy(playerProperties ?? new Hashtable()) as Hashtable;
            if (room.MasterClientId == 0) room.MasterClientId = actor;
            return actor;
        }

        /// <summary>Removes an actor; an empty room closes.</summary>
        internal static void Leave(ServerRoom room, int actor)
        {
            // An emptied room is removed at once, whatever RoomOptions.EmptyRoomTtl and PlayerTtl
            // say. On the Photon server, these keep the room, or the actor's slot, for that many
            // milliseconds.
            room.PlayerProperties.Remove(actor);
            if (room.PlayerProperties.Count == 0)
            {
                Rooms.Remove(room.Name);
                return;
            }
            if (room.MasterClientId == actor)
            {
                int lowest = int.MaxValue;
                foreach (int other in room.PlayerProperties.Keys)
                    if (other < lowest) lowest = other;
                room.MasterClientId = lowest;
            }
        }

        /// <summary>True when each expected key holds the expected value (null meaning the key is absent).</summary>
        internal static bool Matches(Hashtable current, Hashtable expected)
        {
            if (expected == null) return true;
            foreach (DictionaryEntry entry in expected)
                if (!PhotonCodec.ValuesEqual(current[entry.Key], entry.Value)) return false;
            return true;
        }

        /// <summary>Writes changes into a property set; a null value removes its key.</summary>
        internal static void Merge(Hashtable target, Hashtable changes)
        {
            if (changes == null) return;
            foreach (DictionaryEntry entry in changes)
            {
                // Always drops a key set to null, whatever RoomOptions.DeleteNullProperties says.
                // The Photon server keeps null values unless that option is on.
                if (entry.Value == null) target.Remove(entry.Key);
                else target[entry.Key] = entry.Value;
            }
        }

        internal static bool RpcMatches(Hashtable rpc, int viewId, string methodName, IList<string> rpcList, int[] callers, int sender)
        {
            if (viewId != 0 && !(rpc[(byte)0] is int id && id == viewId)) return false;
            if (methodName != null)
            {
                string name = rpc[(byte)3] as string;
                if (name == null && rpc[(byte)5] is byte index && index < rpcList.Count) name = rpcList[index];
                if (name != methodName) return false;
            }
            if (callers != null && System.Array.IndexOf(callers, sender) < 0) return false;
            return true;
        }
    }
}
