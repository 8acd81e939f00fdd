// Stands in for the game's connection states (ConnectionState and its HostState, JoinSpecificRoomState, InRoomState, DisconnectingState) that the network connector steps through.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public abstract class ConnectionState
{
}

public class HostState : ConnectionState
{
    public string RoomName;

    public HostState(string roomName)
    {
        RoomName = roomName;
    }
}

public class JoinSpecificRoomState : ConnectionState
{
    public string RoomName;

    public JoinSpecificRoomState(string roomName)
    {
        RoomName = roomName;
    }
}

public class InRoomState : ConnectionState
{
}

public class DisconnectingState : ConnectionState
{
}
