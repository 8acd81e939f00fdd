// Stands in for the game's class NetworkConnector: moves the client through its connection states (host, join, in room, disconnecting).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class NetworkConnector : MonoBehaviour
{
    public static ConnectionState CurrentConnectionState;

    public static void ChangeConnectionState(ConnectionState state)
    {
        NetworkConnector connector = UnityEngine.Object.FindAnyObjectByType<NetworkConnector>();
        if (connector != null)
            connector.HandleConnectionState(state);
        else
            CurrentConnectionState = state;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleConnectionState(ConnectionState state)
    {
        CurrentConnectionState = state;
    }
}
