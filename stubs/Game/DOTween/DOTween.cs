// Stand-in for DOTween (DG.Tweening): the tweens running on targets, and killing them by target.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public class Tween
    {
        public object target;
        public object id;
        public Action onComplete;
        public Action onKill;

        public bool IsActive() => DOTween.ActiveTweens.Contains(this);

        /// <summary>Stops the tween; with complete it first runs its completion.</summary>
        public void Kill(bool complete = false)
        {
            if (!DOTween.ActiveTweens.Remove(this)) return;
            if (complete) onComplete?.Invoke();
            onKill?.Invoke();
        }
    }

    public class Tweener : Tween
    {
    }

    public static class DOTween
    {
        internal static readonly List<Tween> ActiveTweens = new List<Tween>();

        /// <summary>Kills every tween whose target or id is the given object; returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            if (targetOrId == null) return 0;
            int killed = 0;
            foreach (Tween tween in ActiveTweens.ToArray())
            {
                if (!Equals(tween.target, targetOrId) && !Equals(tween.id, targetOrId)) continue;
                tween.Kill(complete);
                killed++;
            }
            return killed;
        }
    }

    public static class ShortcutExtensions
    {
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
    }
}
