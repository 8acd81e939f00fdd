// Stands in for the game's Zorro.UI.UIPage: one page of a menu, shown and hidden by its UIPageHandler.
using UnityEngine;

namespace Zorro.UI
{
    public class UIPage : MonoBehaviour
    {
        protected UIPageHandler pageHandler;

        public UIPageHandler PageHandler => pageHandler;

        public void Init(UIPageHandler handler)
        {
            pageHandler = handler;
        }

        public virtual void OnPageEnter()
        {
        }

        public virtual void OnPageExit()
        {
        }
    }
}
