// Stands in for the game's class Peak.TowerStacker: stacks randomly chosen parts on top of each other into a tower.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Peak
{
    public partial class TowerStacker : LevelGenStep
    {
        public List<GameObject> parts = new List<GameObject>();
        public List<GameObject> stack = new List<GameObject>();
        public int stackHeight = 5;
        public Vector3 direction = Vector3.up;
        public float offset = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator Execute()
        {
            Clear();
            for (int i = 0; i < stackHeight && parts.Count > 0; i++)
            {
                GameObject part = parts[UnityEngine.Random.Range(0, parts.Count)];
                stack.Add(UnityEngine.Object.Instantiate(part, transform.position + direction * offset * i, transform.rotation, transform));
                yield return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ExecuteImmediately()
        {
            IEnumerator routine = Execute();
            while (routine.MoveNext())
            {
            }
        }

        public override void Clear()
        {
            delete();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void delete()
        {
            foreach (GameObject part in stack)
            {
                if (part != null)
                    UnityEngine.Object.DestroyImmediate(part);
            }
            stack.Clear();
        }
    }
}
