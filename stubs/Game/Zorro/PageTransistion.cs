// Stands in for the game's Zorro.UI page transitions (PageTransistion, SetActivePageTransistion) and IHaveParentPage.
using System;

namespace Zorro.UI
{
    public abstract class PageTransistion
    {
        public abstract void Transistion(UIPage from, UIPage to);
    }

    public class SetActivePageTransistion : PageTransistion
    {
        public override void Transistion(UIPage from, UIPage to)
        {
            if (from != null && from != to) from.gameObject.SetActive(false);
            if (to != null) to.gameObject.SetActive(true);
        }
    }

    public interface IHaveParentPage
    {
        ValueTuple<UIPage, PageTransistion> GetParentPage();
    }
}
