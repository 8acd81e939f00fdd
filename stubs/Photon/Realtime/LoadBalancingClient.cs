// Stand-in for Photon.Realtime.LoadBalancingClient and its peer: one client, connected either offline or to the
// room server held in memory on this machine. Operations go out when the peer sends (each frame, or when asked);
// replies and events come back when the peer dispatches, which PhotonHandler does while the message queue runs.

namespace Photon.Realtime
{
    using System;
    using System.Collections.Generic;
    using ExitGames.Client.Photon;
    using UnityEngine;

    /// <summary>
    /// Keeps two in-process queues of delegates instead of a network connection.
    /// SendOutgoingCommands runs queued server-side steps at once, and DispatchIncomingCommands
    /// runs one queued reply per call.
    /// </summary>
    public class LoadBalancingPeer
    {
        private readonly Queue<Action> outgoing = new Queue<Action>();
        private readonly Queue<Action> incoming = new Queue<Action>();

        public int DisconnectTimeout = 10000;
        public SerializationProtocol SerializationProtocolType = SerializationProtocol.GpBinaryV18;

        public int QueuedIncomingCommands => incoming.Count;
        public int QueuedOutgoingCommands => outgoing.Count;

        internal void Send(Action operation) => outgoing.Enqueue(operation);
        internal void Receive(Action message) => incoming.Enqueue(message);

        internal void ClearQueues()
        {
            outgoing.Clear();
            incoming.Clear();
        }

        /// <summary>Hands every queued operation to the room server; true if more were queued meanwhile.</summary>
        public bool SendOutgoingCommands()
        {
            int count = outgoing.Count;
            for (int i = 0; i < count && outgoing.Count > 0; i++) outgoing.Dequeue()();
            return outgoing.Count > 0;
        }

        /// <summary>Runs one received message; true if more wait.</summary>
        public bool DispatchIncomingCommands()
        {
            if (incoming.Count == 0) return false;
            incoming.Dequeue()();
            return incoming.Count > 0;
        }
    }

    public class LoadBalancingClient
    {
        private ClientState state = ClientState.PeerCreated;
        private readonly List<object> targets = new List<object>();
        private ServerRoom serverRoom;

        public LoadBalancingClient()
        {
            LocalPlayer = new Player(this, -1, true, string.Empty);
        }

        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();

        public SerializationProtocol SerializationProtocol
        {
            get { return LoadBalancingPeer.SerializationProtocolType; }
            set { LoadBalancingPeer.SerializationProtocolType = value; }
        }

        public event Action<ClientState, ClientState> StateChanged;

        public ClientState State
        {
            get { return state; }
            set
            {
                if (state == value) return;
                ClientState previous = state;
                state = value;
                StateChanged?.Invoke(previous, value);
            }
        }

        public Player LocalPlayer { get; }
        public Room CurrentRoom { get; private set; }
        public bool IsOffline { get; private set; }
        public string NickName { get { return LocalPlayer.NickName; } set { LocalPlayer.NickName = value; } }
        /// <summary>
        /// Gets a fresh GUID when the client is built. In Photon it stays null until it is set or
        /// until the server assigns one during authentication.
        /// </summary>
        public string UserId { get; set; } = Guid.NewGuid().ToString("N");

        public bool InRoom => state == ClientState.Joined && CurrentRoom != null;
        public bool IsConnected => state != ClientState.PeerCreated && state != ClientState.Disconnected;
        public bool IsConnectedAndReady => state == ClientState.ConnectedToMasterServer || state == ClientState.JoinedLobby || state == ClientState.Joined;

        /// <summary>Raised after the client leaves a room, before OnLeftRoom.</summary>
        internal event Action<Room> RoomLeft;

        internal ServerRoom ServerRoom => serverRoom;

        public void AddCallbackTarget(object target)
        {
            if (target != null && !targets.Contains(target)) targets.Add(target);
        }

        public void RemoveCallbackTarget(object target) => targets.Remove(target);

        internal void Callback<T>(Action<T> call) where T : class
        {
            foreach (object target in targets.ToArray())
            {
                if (!(target is T typed) || !targets.Contains(target)) continue;
                if (target is UnityEngine.Object unityObject && !unityObject) continue;
                try { call(typed); }
                catch (Exception failure) { Debug.LogException(failure); }
            }
        }

        // Delivery: offline there is no round trip, so messages run at once; online they wait for dispatch.
        private void Deliver(Action message)
        {
            if (IsOffline) message();
            else LoadBalancingPeer.Receive(message);
        }

        internal void SendToServer(Action operation)
        {
            if (IsOffline) operation();
            else LoadBalancingPeer.Send(operation);
        }

        internal void Reply(Action message) => Deliver(message);

        // ---- connection ----

        public bool ConnectToMasterServer()
        {
            // Never fails for lack of settings: no AppId, server address or region is read. The
            // client also skips Photon's Authenticating state and goes straight to
            // ConnectedToMasterServer once the reply is dispatched.
            if (IsOffline || (state != ClientState.PeerCreated && state != ClientState.Disconnected)) return false;
            State = ClientState.ConnectingToMasterServer;
            LoadBalancingPeer.Send(() => LoadBalancingPeer.Receive(() =>
            {
                if (state != ClientState.ConnectingToMasterServer) return;
                State = ClientState.ConnectedToMasterServer;
                Callback<IConnectionCallbacks>(c => c.OnConnected());
                Callback<IConnectionCallbacks>(c => c.OnConnectedToMaster());
            }));
            return true;
        }

        internal void SetOffline(bool offline)
        {
            if (offline == IsOffline) return;
            if (offline)
            {
                if (IsConnected) throw new InvalidOperationException("Offline mode cannot start while the client is connected.");
                IsOffline = true;
                State = ClientState.ConnectedToMasterServer;
                Callback<IConnectionCallbacks>(c => c.OnConnectedToMaster());
                return;
            }
            Disconnect();
        }

        public void Disconnect()
        {
            if (state == ClientState.Disconnected || state == ClientState.PeerCreated) return;
            if (IsOffline)
            {
                bool wasInRoom = CurrentRoom != null;
                if (wasInRoom) LeaveCurrent();
                IsOffline = false;
                State = ClientState.Disconnected;
                if (wasInRoom) Callback<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                Callback<IConnectionCallbacks>(c => c.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
                return;
            }
            State = ClientState.Disconnecting;
            LoadBalancingPeer.Send(() =>
            {
                bool wasInRoom = CurrentRoom != null;
                if (wasInRoom) LeaveCurrent();
                LoadBalancingPeer.ClearQueues();
                LoadBalancingPeer.Receive(() =>
                {
                    State = ClientState.Disconnected;
                    if (wasInRoom) Callback<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                    Callback<IConnectionCallbacks>(c => c.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
                });
            });
        }

        // ---- rooms ----

        private bool ReadyForMatchmaking => state == ClientState.ConnectedToMasterServer || state == ClientState.JoinedLobby;

        /// <summary>
        /// Takes a name and RoomOptions instead of Photon's EnterRoomParams, as do OpJoinRoom and
        /// OpJoinOrCreateRoom, so no lobby, expected users or other join parameters can be given.
        /// </summary>
        public bool OpCreateRoom(string roomName, RoomOptions roomOptions)
        {
            if (!ReadyForMatchmaking) return false;
            if (IsOffline)
            {
                EnterRoom(new ServerRoom(string.IsNullOrEmpty(roomName) ? "offline room" : roomName, roomOptions), true, true);
                return true;
            }
            string name = string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString() : roomName;
            HeadForGameServer();
            LoadBalancingPeer.Send(() =>
            {
                if (LocalRoomServer.Exists(name))
                {
                    Refuse(c => c.OnCreateRoomFailed(ErrorCode.GameIdAlreadyExists, "A game with the specified id already exist."));
                    return;
                }
                ServerRoom room = LocalRoomServer.Create(name, roomOptions);
                LoadBalancingPeer.Receive(() => EnterRoom(room, true, false));
            });
            return true;
        }

        public bool OpJoinRoom(string roomName)
        {
            if (!ReadyForMatchmaking || string.IsNullOrEmpty(roomName) || IsOffline) return false;
            HeadForGameServer();
            LoadBalancingPeer.Send(() =>
            {
                ServerRoom room = LocalRoomServer.Find(roomName);
                if (room == null)
                {
                    Refuse(c => c.OnJoinRoomFailed(ErrorCode.GameDoesNotExist, "Game does not exist"));
                    return;
                }
                if (!room.Options.IsOpen || (room.Options.MaxPlayers > 0 && room.PlayerProperties.Count >= room.Options.MaxPlayers))
                {
                    short code = room.Options.IsOpen ? ErrorCode.GameFull : ErrorCode.GameClosed;
                    Refuse(c => c.OnJoinRoomFailed(code, room.Options.IsOpen ? "Game full" : "Game closed"));
                    return;
                }
                LoadBalancingPeer.Receive(() => EnterRoom(room, false, false));
            });
            return true;
        }

        public bool OpJoinOrCreateRoom(string roomName, RoomOptions roomOptions)
        {
            if (!ReadyForMatchmaking || string.IsNullOrEmpty(roomName)) return false;
            if (IsOffline) return OpCreateRoom(roomName, roomOptions);
            HeadForGameServer();
            LoadBalancingPeer.Send(() =>
            {
                ServerRoom room = LocalRoomServer.Find(roomName);
                bool created = room == null;
                room ??= LocalRoomServer.Create(roomName, roomOptions);
                LoadBalancingPeer.Receive(() => EnterRoom(room, created, false));
            });
            return true;
        }

        /// <summary>
        /// Takes no arguments, unlike Photon's OpLeaveRoom(bool becomeInactive, ...). A player
        /// therefore never leaves as an inactive actor who could rejoin.
        /// </summary>
        public bool OpLeaveRoom()
        {
            if (CurrentRoom == null) return false;
            if (IsOffline)
            {
                LeaveCurrent();
                State = ClientState.ConnectedToMasterServer;
                Callback<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                return true;
            }
            State = ClientState.Leaving;
            LoadBalancingPeer.Send(() =>
            {
                LeaveCurrent();
                LoadBalancingPeer.Receive(() =>
                {
                    State = ClientState.DisconnectingFromGameServer;
                    State = ClientState.ConnectingToMasterServer;
                    Callback<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                    State = ClientState.ConnectedToMasterServer;
                    Callback<IConnectionCallbacks>(c => c.OnConnectedToMaster());
                });
            });
            return true;
        }

        private void HeadForGameServer()
        {
            State = ClientState.DisconnectingFromMasterServer;
            State = ClientState.ConnectingToGameServer;
        }

        private void Refuse(Action<IMatchmakingCallbacks> callback)
        {
            LoadBalancingPeer.Receive(() =>
            {
                State = ClientState.DisconnectingFromGameServer;
                State = ClientState.ConnectingToMasterServer;
                State = ClientState.ConnectedToMasterServer;
                Callback(callback);
            });
        }

        private void EnterRoom(ServerRoom room, bool created, bool offline)
        {
            if (!offline)
            {
                State = ClientState.ConnectedToGameServer;
                State = ClientState.Joining;
            }
            int actor = LocalRoomServer.Join(room, LocalPlayer.CustomProperties);
            serverRoom = room;
            var client = new Room(this, room.Name, room.Options, offline);
            client.CustomProperties = PhotonCodec.Copy(room.Properties) as Hashtable;
            client.MasterClientId = room.MasterClientId;
            LocalPlayer.ActorNumber = actor;
            LocalPlayer.RoomReference = client;
            LocalPlayer.CustomProperties = PhotonCodec.Copy(room.PlayerProperties[actor]) as Hashtable;
            client.Players[actor] = LocalPlayer;
            CurrentRoom = client;
            State = ClientState.Joined;
            if (created) Callback<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
            Callback<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
        }

        private void LeaveCurrent()
        {
            Room left = CurrentRoom;
            if (serverRoom != null && !left.IsOffline) LocalRoomServer.Leave(serverRoom, LocalPlayer.ActorNumber);
            serverRoom = null;
            CurrentRoom = null;
            LocalPlayer.RoomReference = null;
            LocalPlayer.ActorNumber = -1;
            RoomLeft?.Invoke(left);
        }

        // ---- properties ----

        internal bool SetRoomProperties(Room room, Hashtable properties, Hashtable expected)
        {
            if (!ReferenceEquals(room, CurrentRoom) || serverRoom == null) return false;
            Hashtable changes = PhotonCodec.Copy(properties) as Hashtable;
            Hashtable expectations = expected == null ? null : PhotonCodec.Copy(expected) as Hashtable;
            ServerRoom target = serverRoom;
            if (room.IsOffline)
            {
                if (!LocalRoomServer.Matches(target.Properties, expectations)) return false;
                LocalRoomServer.Merge(target.Properties, changes);
                LocalRoomServer.Merge(room.CustomProperties, PhotonCodec.Copy(changes) as Hashtable);
                Callback<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changes));
                return true;
            }
            if (!room.BroadcastPropertiesChangeToAll && expectations == null)
                LocalRoomServer.Merge(room.CustomProperties, PhotonCodec.Copy(changes) as Hashtable);
            LoadBalancingPeer.Send(() =>
            {
                if (!ReferenceEquals(serverRoom, target)) return;
                if (!LocalRoomServer.Matches(target.Properties, expectations))
                {
                    LoadBalancingPeer.Receive(() => Debug.LogWarning("Room properties were not set: an expected value no longer matches."));
                    return;
                }
                LocalRoomServer.Merge(target.Properties, changes);
                if (!room.BroadcastPropertiesChangeToAll && expectations == null) return;
                LoadBalancingPeer.Receive(() =>
                {
                    if (!ReferenceEquals(CurrentRoom, room)) return;
                    LocalRoomServer.Merge(room.CustomProperties, PhotonCodec.Copy(changes) as Hashtable);
                    Callback<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changes));
                });
            });
            return true;
        }

        internal bool SetPlayerProperties(Player player, Hashtable properties, Hashtable expected)
        {
            Room room = CurrentRoom;
            if (room == null || serverRoom == null || !room.Players.ContainsKey(player.ActorNumber)) return false;
            Hashtable changes = PhotonCodec.Copy(properties) as Hashtable;
            Hashtable expectations = expected == null ? null : PhotonCodec.Copy(expected) as Hashtable;
            ServerRoom target = serverRoom;
            int actor = player.ActorNumber;
            if (room.IsOffline)
            {
                if (!LocalRoomServer.Matches(target.PlayerProperties[actor], expectations)) return false;
                LocalRoomServer.Merge(target.PlayerProperties[actor], changes);
                LocalRoomServer.Merge(player.CustomProperties, PhotonCodec.Copy(changes) as Hashtable);
                Callback<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(player, changes));
                return true;
            }
            LoadBalancingPeer.Send(() =>
            {
                if (!ReferenceEquals(serverRoom, target) || !target.PlayerProperties.TryGetValue(actor, out Hashtable current)) return;
                if (!LocalRoomServer.Matches(current, expectations))
                {
                    LoadBalancingPeer.Receive(() => Debug.LogWarning("Player properties were not set: an expected value no longer matches."));
                    return;
                }
                LocalRoomServer.Merge(current, changes);
                LoadBalancingPeer.Receive(() =>
                {
                    if (!ReferenceEquals(CurrentRoom, room) || !room.Players.ContainsKey(actor)) return;
                    LocalRoomServer.Merge(player.CustomProperties, PhotonCodec.Copy(changes) as Hashtable);
                    Callback<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(player, changes));
                });
            });
            return true;
        }

        // ---- events ----

        /// <summary>
        /// Sends an event to the room. The only client in the room is this one, so it receives the event when the
        /// receivers include it: All, MasterClient (this client is the master) or a target list naming it.
        /// </summary>
        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // CachingOption, InterestGroup and sendOptions are ignored. Nothing is added to a room
            // cache for later joiners, no interest group filters delivery, and reliability or
            // channel settings have no effect.
            if (!InRoom) return false;
            RaiseEventOptions options = raiseEventOptions ?? RaiseEventOptions.Default;
            object content = PhotonCodec.Copy(customEventContent);
            int sender = LocalPlayer.ActorNumber;
            ServerRoom target = serverRoom;
            SendToServer(() =>
            {
                if (!ReferenceEquals(serverRoom, target)) return;
                if (!Receives(target, options)) return;
                Reply(() =>
                {
                    if (!ReferenceEquals(serverRoom, target)) return;
                    var data = new EventData { Code = eventCode, Sender = sender, CustomData = PhotonCodec.Copy(content) };
                    Callback<IOnEventCallback>(c => c.OnEvent(data));
                });
            });
            return true;
        }

        private bool Receives(ServerRoom room, RaiseEventOptions options)
        {
            int local = LocalPlayer.ActorNumber;
            if (options.TargetActors != null) return Array.IndexOf(options.TargetActors, local) >= 0;
            return options.Receivers == ReceiverGroup.All
                || (options.Receivers == ReceiverGroup.MasterClient && room.MasterClientId == local);
        }
    }
}
