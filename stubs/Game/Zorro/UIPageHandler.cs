// Stands in for the game's Zorro.UI.UIPageHandler: holds a menu's pages and moves between them.
using UnityEngine;

namespace Zorro.UI
{
    public class UIPageHandler : MonoBehaviour
    {
        public UIPage currentPage;

        public void TransistionToPage(UIPage page, PageTransistion transistion)
        {
            if (page == null) return;
            page.Init(this);
            UIPage previous = currentPage;
            currentPage = page;
            if (previous != null && previous != page) previous.OnPageExit();
            (transistion ?? new SetActivePageTransistion()).Transistion(previous, page);
            page.OnPageEnter();
        }
    }
}
