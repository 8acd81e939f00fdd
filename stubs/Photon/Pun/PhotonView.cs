// Stand-in for Photon.Pun.PhotonView: the network identity of a GameObject (view id, owner, instantiation data)
// and the RPC entry points. A view is in PhotonNetwork's view list while it holds a non-zero id.

namespace Photon.Pun
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using Photon.Realtime;
    using UnityEngine;

    /// <summary>
    /// Keeps the network identity in plain public fields, and the ViewID setter derives creator,
    /// owner and controller from the id: 2005 gives actor 2 for all three, and any id below 1000
    /// marks a room view.
    /// </summary>
    public class PhotonView : MonoBehaviour
    {
        public enum ObservableSearch
        {
            Manual,
            AutoFindActive,
            AutoFindAll,
        }

        public byte Group;
        public int Prefix;
        public ViewSynchronization Synchronization = ViewSynchronization.UnreliableOnChange;
        public OwnershipOption OwnershipTransfer = OwnershipOption.Fixed;
        public ObservableSearch observableSearch = ObservableSearch.Manual;
        public List<Component> ObservedComponents = new List<Component>();

        public int viewIdField;
        public int sceneViewId;
        public int InstantiationId;
        public bool removedFromLocalViewList;
        public object[] InstantiationData;

        public int OwnerActorNr;
        public int ControllerActorNr;
        public int CreatorActorNr;

        /// <summary>Setting a non-zero id enters the view list under it; setting 0 leaves the list.</summary>
        public int ViewID
        {
            get { return viewIdField; }
            set
            {
                if (viewIdField != 0) PhotonNetwork.RemoveFromViewList(this);
                viewIdField = value;
                if (value == 0) return;
                CreatorActorNr = value / PhotonNetwork.MAX_VIEW_IDS;
                OwnerActorNr = CreatorActorNr;
                ControllerActorNr = CreatorActorNr;
                PhotonNetwork.RegisterPhotonView(this);
            }
        }

        public bool IsRoomView => CreatorActorNr == 0;
        public bool IsSceneView => sceneViewId != 0 && sceneViewId == viewIdField;

        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public bool AmOwner => IsMine;

        public Player Owner => OwnerActorNr == 0 ? PhotonNetwork.MasterClient : PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        public Player Controller => ControllerActorNr == 0 ? PhotonNetwork.MasterClient : PhotonNetwork.CurrentRoom?.GetPlayer(ControllerActorNr);

        public static PhotonView Get(Component component) => component.GetComponentInParent<PhotonView>();
        public static PhotonView Get(GameObject gameObj) => gameObj.GetComponentInParent<PhotonView>();
        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        /// <summary>A scene view takes its scene id; a view that already holds an id enters the list if the id is free.</summary>
        public void Awake()
        {
            if (viewIdField == 0 && sceneViewId != 0)
                ViewID = sceneViewId;
            else if (viewIdField != 0 && !removedFromLocalViewList && PhotonNetwork.GetPhotonView(viewIdField) == null)
                PhotonNetwork.RegisterPhotonView(this);
        }

        /// <summary>Fills ObservedComponents with this view's IPunObservable components, unless the search is Manual and not forced.</summary>
        public void FindObservables(bool force = false)
        {
            if (!force && observableSearch == ObservableSearch.Manual) return;
            ObservedComponents ??= new List<Component>();
            ObservedComponents.Clear();
            foreach (Component component in GetComponentsInChildren<Component>(observableSearch == ObservableSearch.AutoFindAll))
                if (component is IPunObservable && ReferenceEquals(component.GetComponentInParent<PhotonView>(true), this))
                    ObservedComponents.Add(component);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            if (!removedFromLocalViewList) PhotonNetwork.RemoveFromViewList(this);
            removedFromLocalViewList = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.RPC(this, methodName, target, null, parameters);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            PhotonNetwork.RPC(this, methodName, RpcTarget.Others, targetPlayer, parameters);
        }

        public override string ToString() => string.Format("View {0}{3} on {1} {2}", ViewID, gameObject != null ? gameObject.name : "GO==null", IsSceneView ? "(scene)" : string.Empty, Prefix > 0 ? "lvl" + Prefix : "");
    }
}
