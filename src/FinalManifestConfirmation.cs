using System;
using Photon.Realtime;

namespace JALLETIX.Library;

/// <summary>
/// The confirmed manifest round of a room at the moment it was captured: the room, the manifest
/// revision, the local actor and the actors that confirmed it.
/// </summary>
internal sealed class FinalManifestConfirmation
{
    private readonly int[] Actors;

    internal FinalManifestConfirmation(Room Room, string Revision, int LocalActor, int[] Actors)
    {
        this.Room = Room ?? throw new ArgumentNullException(nameof(Room));
        this.Revision = Revision ?? throw new ArgumentNullException(nameof(Revision));
        this.LocalActor = LocalActor;
        // The round may replace its actor list later, so the captured list is copied.
        this.Actors = (int[])(Actors ?? throw new ArgumentNullException(nameof(Actors))).Clone();
    }

    internal Room Room { get; }
    internal string Revision { get; }
    internal int LocalActor { get; }

    /// <summary>
    /// A fresh copy on every call, so callers cannot change the captured list.
    /// </summary>
    internal int[] SnapshotActors() => (int[])Actors.Clone();
}
