// Stand-in for Photon.Pun.PhotonNetwork: the static face of the one client. It connects offline or to the room
// server held in memory on this machine, keeps the view list and allocates view ids, instantiates and destroys
// networked objects, and sends RPCs and events, delivering them to this client where the target includes it.

namespace Photon.Pun
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using ExitGames.Client.Photon;
    using Photon.Realtime;
    using UnityEngine;
    using Debug = UnityEngine.Debug;
    using Hashtable = ExitGames.Client.Photon.Hashtable;
    using Object = UnityEngine.Object;

    /// <summary>
    /// Keeps all state in static fields that every call shares: the view list, which ViewID
    /// setters, Destroy and room cleanup keep in step; the two sub-id counters; and the objects
    /// instantiated with an event, which are destroyed when the room is left. Unlike real PUN,
    /// nothing reaches other players: RPCs and instantiation act only on this client, and the
    /// in-memory room server only holds buffered RPCs and echoes ViaServer calls back.
    /// </summary>
    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;

        public static LoadBalancingClient NetworkingClient;
        public static ServerSettings PhotonServerSettings = new ServerSettings();
        public static IPunPrefabPool PrefabPool = new DefaultPool();
        public static bool IsMessageQueueRunning = true;

        private static NonAllocDictionary<int, PhotonView> photonViewList = new NonAllocDictionary<int, PhotonView>();
        private static int lastUsedViewSubId;
        private static int lastUsedViewSubIdStatic;
        private static readonly List<GameObject> instantiatedObjects = new List<GameObject>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly Dictionary<Type, MethodInfo[]> rpcMethods = new Dictionary<Type, MethodInfo[]>();

        static PhotonNetwork()
        {
            NetworkingClient = new LoadBalancingClient();
            NetworkingClient.RoomLeft += CleanUpRoomObjects;
        }

        // ---- state ----

        public static ClientState NetworkClientState => NetworkingClient.State;
        public static bool OfflineMode
        {
            get { return NetworkingClient.IsOffline; }
            set
            {
                if (value) _ = PhotonHandler.Instance;
                NetworkingClient.SetOffline(value);
            }
        }
        public static bool IsConnected => OfflineMode || NetworkingClient.IsConnected;
        public static bool IsConnectedAndReady => OfflineMode || NetworkingClient.IsConnectedAndReady;
        public static bool InRoom => NetworkingClient.InRoom;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => OfflineMode || (CurrentRoom != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber);
        public static string NickName { get { return NetworkingClient.NickName; } set { NetworkingClient.NickName = value; } }
        public static Player[] PlayerList
        {
            get
            {
                if (CurrentRoom == null) return new Player[0];
                var players = new List<Player>(CurrentRoom.Players.Values);
                players.Sort((a, b) => a.ActorNumber.CompareTo(b.ActorNumber));
                return players.ToArray();
            }
        }

        /// <summary>Seconds on the room server's clock.</summary>
        public static double Time => (uint)ServerTimestamp / 1000.0d;
        /// <summary>
        /// Real PUN gives the server's synchronized timestamp; this stub counts the milliseconds of
        /// a local stopwatch started when the class is first used, so Time is seconds since then.
        /// </summary>
        public static int ServerTimestamp => unchecked((int)clock.ElapsedMilliseconds);

        public static IEnumerable<PhotonView> PhotonViewCollection => new List<PhotonView>(photonViewList.Values);
        public static int ViewCount => photonViewList.Count;

        // ---- connection and rooms ----

        public static bool ConnectUsingSettings()
        {
            // Unlike real PUN, which connects with the app settings held in PhotonServerSettings,
            // this stub reads nothing from those settings here and just asks the client to
            // connect.
            _ = PhotonHandler.Instance;
            return NetworkingClient.ConnectToMasterServer();
        }

        public static void Disconnect() => NetworkingClient.Disconnect();

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null)
        {
            _ = PhotonHandler.Instance;
            // typedLobby and expectedUsers are ignored here, whereas real PUN passes them on with
            // the room request.
            return NetworkingClient.OpCreateRoom(roomName, roomOptions);
        }

        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
        {
            _ = PhotonHandler.Instance;
            return NetworkingClient.OpJoinRoom(roomName);
        }

        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby, string[] expectedUsers = null)
        {
            _ = PhotonHandler.Instance;
            return NetworkingClient.OpJoinOrCreateRoom(roomName, roomOptions);
        }

        /// <summary>
        /// becomeInactive is ignored; real PUN passes it on so that the player can stay in the room
        /// as inactive.
        /// </summary>
        public static bool LeaveRoom(bool becomeInactive = true) => NetworkingClient.OpLeaveRoom();

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);
        public static void RemoveCallbackTarget(object target) => NetworkingClient.RemoveCallbackTarget(target);

        public static void SendAllOutgoingCommands()
        {
            // Real PUN loops until nothing is left to send; this stub stops after 64 rounds.
            for (int round = 0; round < 64 && NetworkingClient.LoadBalancingPeer.SendOutgoingCommands(); round++) { }
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Real PUN also refuses event codes of 200 and up, which it reserves; this stub passes
            // any code on.
            if (!InRoom)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Check if your are in a Room.");
                return false;
            }
            return NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);
        }

        // ---- view list and view ids ----

        public static PhotonView GetPhotonView(int viewID)
        {
            if (photonViewList.TryGetValue(viewID, out PhotonView view) && view) return view;
            return null;
        }

        /// <summary>Enters a view into the list under its id; an id held by another live view is refused.</summary>
        public static void RegisterPhotonView(PhotonView netView)
        {
            int id = netView.viewIdField;
            if (id == 0) return;
            // Real PUN logs the duplicate, destroys the old entry and adds the new one; this stub
            // keeps the old view and leaves the new one out of the list.
            if (photonViewList.TryGetValue(id, out PhotonView holder) && holder && !ReferenceEquals(holder, netView))
            {
                Debug.LogError("PhotonView ID duplicate found: " + id + ". New: " + netView + " old: " + holder + ". Maybe one wasn't destroyed on scene load?!");
                return;
            }
            photonViewList[id] = netView;
            netView.removedFromLocalViewList = false;
        }

        internal static void RemoveFromViewList(PhotonView view)
        {
            int id = view.viewIdField;
            if (id != 0 && photonViewList.TryGetValue(id, out PhotonView holder) && ReferenceEquals(holder, view))
                photonViewList.Remove(id);
        }

        /// <summary>
        /// A free view id for the given owner (0 for room objects): the next sub-id after the last one handed out
        /// that no view in the list holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int AllocateViewID(int ownerId)
        {
            if (ownerId == 0)
            {
                int newSubId = lastUsedViewSubIdStatic;
                int newViewId;
                for (int i = 1; i < MAX_VIEW_IDS; i++)
                {
                    newSubId = (newSubId + 1) % MAX_VIEW_IDS;
                    if (newSubId == 0) continue;
                    newViewId = newSubId;
                    if (!photonViewList.ContainsKey(newViewId))
                    {
                        lastUsedViewSubIdStatic = newSubId;
                        return newViewId;
                    }
                }
                throw new Exception(string.Format("AllocateViewID() failed. The room (user {0}) is out of 'room' viewIDs. It seems all available are in use.", ownerId));
            }
            else
            {
                int newSubId = lastUsedViewSubId;
                int newViewId;
                int ownerIdOffset = ownerId * MAX_VIEW_IDS;
                for (int i = 1; i < MAX_VIEW_IDS; i++)
                {
                    newSubId = (newSubId + 1) % MAX_VIEW_IDS;
                    if (newSubId == 0) continue;
                    newViewId = newSubId + ownerIdOffset;
                    if (!photonViewList.ContainsKey(newViewId))
                    {
                        lastUsedViewSubId = newSubId;
                        return newViewId;
                    }
                }
                throw new Exception(string.Format("AllocateViewID() failed. User {0} is out of viewIDs. It seems all available are in use.", ownerId));
            }
        }

        public static bool AllocateViewID(PhotonView view)
        {
            if (view.ViewID != 0)
            {
                Debug.LogError("AllocateViewID() can't be used for PhotonViews that already have a viewID. This view is: " + view);
                return false;
            }
            view.ViewID = AllocateViewID(LocalPlayer.ActorNumber);
            return true;
        }

        public static bool AllocateRoomViewID(PhotonView view)
        {
            if (!IsMasterClient)
            {
                Debug.LogError("Only the Master Client can AllocateRoomViewID(). Check PhotonNetwork.IsMasterClient!");
                return false;
            }
            if (view.ViewID != 0)
            {
                Debug.LogError("AllocateRoomViewID() can't be used for PhotonViews that already have a viewID. This view is: " + view);
                return false;
            }
            view.ViewID = AllocateViewID(0);
            return true;
        }

        /// <summary>Gives an id back: the view holding it leaves the list, so the id is free again.</summary>
        public static void UnAllocateViewID(int viewID)
        {
            if (photonViewList.TryGetValue(viewID, out PhotonView view))
            {
                photonViewList.Remove(viewID);
                if (view) view.removedFromLocalViewList = true;
            }
        }

        // ---- instantiation ----

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (CurrentRoom == null)
            {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects when connected to a Game Server. Client should call it only after OnJoinedRoom() got called. Current state: " + NetworkClientState);
                return null;
            }
            var parameters = new InstantiateParameters(prefabName, position, rotation, group, data, 0, null, LocalPlayer, ServerTimestamp);
            return NetworkInstantiate(parameters, false, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (CurrentRoom == null)
            {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject() can only instantiate objects when connected to a Game Server. Client should call it only after OnJoinedRoom() got called. Current state: " + NetworkClientState);
                return null;
            }
            if (!IsMasterClient)
            {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject() can only be called by the Master Client.");
                return null;
            }
            var parameters = new InstantiateParameters(prefabName, position, rotation, group, data, 0, null, LocalPlayer, ServerTimestamp);
            return NetworkInstantiate(parameters, true, true);
        }

        /// <summary>Instantiates an item prefab by name, as a room object when roomObject is set.</summary>
        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool roomObject)
        {
            return roomObject ? InstantiateRoomObject(itemName, position, rotation) : Instantiate(itemName, position, rotation);
        }

        /// <summary>
        /// Creates the object from the prefab pool, gives each of its views an id (allocated here unless the
        /// parameters carry them), the instantiation data and its owner, then activates it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject NetworkInstantiate(InstantiateParameters parameters, bool roomObject = false, bool instantiateEvent = false)
        {
            GameObject go = PrefabPool.Instantiate(parameters.prefabName, parameters.position, parameters.rotation);
            if (go == null)
            {
                Debug.LogError("Failed to network-Instantiate: " + parameters.prefabName);
                return null;
            }
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            if (views.Length == 0)
            {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects with a PhotonView component. This prefab does not have one: " + parameters.prefabName);
                PrefabPool.Destroy(go);
                return null;
            }
            int owner = roomObject ? 0 : parameters.creator?.ActorNumber ?? LocalPlayer.ActorNumber;
            int[] viewIDs = parameters.viewIDs;
            if (viewIDs == null)
            {
                viewIDs = new int[views.Length];
                for (int i = 0; i < views.Length; i++)
                {
                    views[i].viewIdField = 0;
                    viewIDs[i] = AllocateViewID(owner);
                    views[i].ViewID = viewIDs[i];
                }
            }
            for (int i = 0; i < views.Length; i++)
            {
                PhotonView view = views[i];
                view.sceneViewId = 0;
                view.InstantiationId = viewIDs[0];
                view.InstantiationData = parameters.data;
                view.Group = parameters.group;
                view.Prefix = parameters.objLevelPrefix;
                if (view.ViewID != viewIDs[i]) view.ViewID = viewIDs[i];
                view.OwnerActorNr = owner;
                view.ControllerActorNr = roomObject ? CurrentRoom?.MasterClientId ?? owner : owner;
            }
            // Real PUN sends an instantiate event to the other players and calls
            // OnPhotonInstantiate on the new object's IPunInstantiateMagicCallback components. In
            // this stub, instantiateEvent only records the object for cleanup when the room is
            // left, and no callback runs.
            if (instantiateEvent) instantiatedObjects.Add(go);
            go.SetActive(true);
            return go;
        }

        /// <summary>Network-destroys an object this client owns (or, as master, a room object) and its views.</summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            PhotonView root = targetGo.GetComponent<PhotonView>();
            if (root == null)
            {
                Debug.LogError("Failed to 'network-remove' GameObject because has no PhotonView components: " + targetGo);
                return;
            }
            if (!root.IsMine && !IsMasterClient)
            {
                Debug.LogError("Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: " + root);
                return;
            }
            var ids = new List<int>();
            foreach (PhotonView view in targetGo.GetComponentsInChildren<PhotonView>(true))
            {
                ids.Add(view.ViewID);
                RemoveFromViewList(view);
                view.removedFromLocalViewList = true;
            }
            instantiatedObjects.Remove(targetGo);
            // Real PUN also sends a destroy event so that other clients remove the object; this
            // stub only drops the views' buffered RPCs on the room server.
            ServerRoom room = NetworkingClient.ServerRoom;
            if (room != null)
                NetworkingClient.SendToServer(() => room.BufferedRpcs.RemoveAll(entry => entry.Rpc[(byte)0] is int id && ids.Contains(id)));
            PrefabPool.Destroy(targetGo);
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null) Destroy(targetView.gameObject);
        }

        private static void CleanUpRoomObjects(Room left)
        {
            foreach (GameObject go in instantiatedObjects.ToArray())
            {
                if (!go) continue;
                foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
                {
                    RemoveFromViewList(view);
                    view.removedFromLocalViewList = true;
                }
                Object.Destroy(go);
            }
            instantiatedObjects.Clear();
        }

        // ---- RPCs ----

        /// <summary>
        /// Sends an RPC. This client runs it at once for All, AllBuffered, MasterClient (it is the master) and a
        /// target player that is itself; AllViaServer and AllBufferedViaServer come back from the room server.
        /// Buffered calls stay on the room server until removed.
        /// </summary>
        internal static void RPC(PhotonView view, string methodName, RpcTarget target, Player player, object[] parameters)
        {
            if (!InRoom)
            {
                Debug.LogWarning("RPC method '" + methodName + "' not sent: RPCs can only be sent in rooms.");
                return;
            }
            if (view.ViewID == 0)
            {
                Debug.LogError("Illegal view ID:0 method: " + methodName + " GO:" + view.gameObject.name);
                return;
            }
            var rpc = new Hashtable { [(byte)0] = view.ViewID, [(byte)2] = ServerTimestamp };
            if (view.Prefix > 0) rpc[(byte)1] = (short)view.Prefix;
            int index = PhotonServerSettings.RpcList.IndexOf(methodName);
            if (index >= 0 && index <= byte.MaxValue) rpc[(byte)5] = (byte)index;
            else rpc[(byte)3] = methodName;
            if (parameters != null && parameters.Length > 0) rpc[(byte)4] = parameters;

            Player local = LocalPlayer;
            // Others, OthersBuffered and a remote target player reach no other client in this
            // stub, whereas real PUN sends those calls to the players.
            if (player != null)
            {
                if (player.IsLocal) ExecuteRpc(rpc, local);
                return;
            }
            switch (target)
            {
                case RpcTarget.All:
                    ExecuteRpc(rpc, local);
                    break;
                case RpcTarget.AllBuffered:
                    Buffer(rpc);
                    ExecuteRpc(rpc, local);
                    break;
                case RpcTarget.Others:
                    break;
                case RpcTarget.OthersBuffered:
                    Buffer(rpc);
                    break;
                case RpcTarget.MasterClient:
                    if (IsMasterClient) ExecuteRpc(rpc, local);
                    break;
                case RpcTarget.AllViaServer:
                    Echo(rpc);
                    break;
                case RpcTarget.AllBufferedViaServer:
                    Buffer(rpc);
                    Echo(rpc);
                    break;
            }
        }

        private static void Buffer(Hashtable rpc)
        {
            ServerRoom room = NetworkingClient.ServerRoom;
            if (room == null || OfflineMode) return;
            Hashtable copy = PhotonCodec.Copy(rpc) as Hashtable;
            int sender = LocalPlayer.ActorNumber;
            NetworkingClient.SendToServer(() => room.BufferedRpcs.Add((copy, sender)));
        }

        private static void Echo(Hashtable rpc)
        {
            ServerRoom room = NetworkingClient.ServerRoom;
            Hashtable copy = PhotonCodec.Copy(rpc) as Hashtable;
            Player sender = LocalPlayer;
            NetworkingClient.SendToServer(() => NetworkingClient.Reply(() =>
            {
                if (ReferenceEquals(NetworkingClient.ServerRoom, room)) ExecuteRpc(PhotonCodec.Copy(copy) as Hashtable, sender);
            }));
        }

        /// <summary>Removes buffered RPCs of a view (0: any) and method (null: any); true when the request was sent.</summary>
        public static bool RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
        {
            ServerRoom room = NetworkingClient.ServerRoom;
            if (room == null || OfflineMode) return false;
            List<string> rpcList = PhotonServerSettings.RpcList;
            NetworkingClient.SendToServer(() => room.BufferedRpcs.RemoveAll(entry => LocalRoomServer.RpcMatches(entry.Rpc, viewId, methodName, rpcList, callersActorNumbers, entry.Sender)));
            return true;
        }

        /// <summary>
        /// Runs a received RPC: finds the view by id and calls each [PunRPC] method of that name on its behaviours
        /// whose parameters fit, adding a PhotonMessageInfo where the method takes one last.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            if (rpcData == null || !(rpcData[(byte)0] is int netViewID))
            {
                Debug.LogError("Malformed RPC; this should never occur. Content: " + rpcData);
                return;
            }
            string inMethodName = rpcData[(byte)3] as string;
            if (inMethodName == null && rpcData[(byte)5] is byte rpcIndex)
            {
                if (rpcIndex >= PhotonServerSettings.RpcList.Count)
                {
                    Debug.LogError("Could not find RPC with index: " + rpcIndex + ". Going to ignore!");
                    return;
                }
                inMethodName = PhotonServerSettings.RpcList[rpcIndex];
            }
            if (inMethodName == null)
            {
                Debug.LogError("Malformed RPC; this should never occur. Content: " + rpcData);
                return;
            }
            object[] arguments = rpcData[(byte)4] as object[] ?? new object[0];
            int timestamp = rpcData[(byte)2] is int sent ? sent : 0;
            int prefix = rpcData[(byte)1] is short level ? level : 0;

            PhotonView photonNetview = GetPhotonView(netViewID);
            if (photonNetview == null)
            {
                Debug.LogWarning("Received RPC \"" + inMethodName + "\" for viewID " + netViewID + " but this PhotonView does not exist!");
                return;
            }
            if (photonNetview.Prefix != prefix)
            {
                Debug.LogError("Received RPC \"" + inMethodName + "\" on viewID " + netViewID + " with a prefix of " + prefix + ", our prefix is " + photonNetview.Prefix + ". The RPC has been ignored.");
                return;
            }

            int found = 0;
            foreach (MonoBehaviour behaviour in photonNetview.GetComponents<MonoBehaviour>())
            {
                if (!behaviour) continue;
                foreach (MethodInfo method in RpcMethodsOf(behaviour.GetType()))
                {
                    if (method.Name != inMethodName) continue;
                    ParameterInfo[] declared = method.GetParameters();
                    object[] call = arguments;
                    if (declared.Length == arguments.Length + 1 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    {
                        call = new object[arguments.Length + 1];
                        Array.Copy(arguments, call, arguments.Length);
                        call[arguments.Length] = new PhotonMessageInfo(sender, timestamp, photonNetview);
                    }
                    if (!Fits(declared, call)) continue;
                    found++;
                    object result = method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, call, null);
                    if (result is IEnumerator routine) behaviour.StartCoroutine(routine);
                }
            }
            if (found == 0)
                Debug.LogError("PhotonView with ID " + netViewID + " has no (non-static) method \"" + inMethodName + "\" marked with [PunRPC] that takes " + arguments.Length + " argument(s).");
        }

        private static MethodInfo[] RpcMethodsOf(Type type)
        {
            if (rpcMethods.TryGetValue(type, out MethodInfo[] cached)) return cached;
            var methods = new List<MethodInfo>();
            for (Type current = type; current != null && current != typeof(MonoBehaviour); current = current.BaseType)
                foreach (MethodInfo method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.IsDefined(typeof(PunRPC), false)) methods.Add(method);
            cached = methods.ToArray();
            rpcMethods[type] = cached;
            return cached;
        }

        private static bool Fits(ParameterInfo[] declared, object[] arguments)
        {
            if (declared.Length != arguments.Length) return false;
            for (int i = 0; i < declared.Length; i++)
            {
                Type type = declared[i].ParameterType;
                if (type.IsByRef) type = type.GetElementType();
                object argument = arguments[i];
                if (argument == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(argument)) return false;
            }
            return true;
        }
    }
}
