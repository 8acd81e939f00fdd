// Stands in for the game's class Peak.LevelGeneration.PhysicsSimStep: lets loose props settle under physics for a while during generation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Peak.LevelGeneration
{
    public partial class PhysicsSimStep : LevelGenStep
    {
        public int simulationSteps = 50;
        public List<Rigidbody> bodies = new List<Rigidbody>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator Execute()
        {
            bodies.Clear();
            bodies.AddRange(GetComponentsInChildren<Rigidbody>());
            for (int i = 0; i < simulationSteps; i++)
            {
                foreach (Rigidbody body in bodies)
                {
                    if (body != null && !body.isKinematic)
                        body.position += body.linearVelocity * Time.fixedDeltaTime;
                }
                Physics.SyncTransforms();
                yield return null;
            }
        }

        public override void ExecuteImmediately()
        {
            IEnumerator routine = Execute();
            while (routine.MoveNext())
            {
            }
        }
    }
}
