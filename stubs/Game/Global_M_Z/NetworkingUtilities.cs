// Stands in for the game's class NetworkingUtilities: the room options a host creates its Photon room with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

using Photon.Realtime;

public static partial class NetworkingUtilities
{
    public static RoomOptions HostRoomOptions()
    {
        return new RoomOptions { MaxPlayers = 4, IsVisible = false, IsOpen = true, PublishUserId = true };
    }
}
