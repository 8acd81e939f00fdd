// Stands in for the game's interfaces ISpawner, ILevelGenFinalizer, IValidationConstraint, IGenConfigStep, IInteractible and ICollisionModifierEvent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public interface ISpawner
{
    List<PhotonView> TrySpawnItems();
}

public interface ILevelGenFinalizer
{
    void OnLevelGenFinished();
}

public interface IValidationConstraint
{
}

public interface IGenConfigStep
{
    void RunStep();
}

public interface IInteractible
{
}

public interface ICollisionModifierEvent
{
}
