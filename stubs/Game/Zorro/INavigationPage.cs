// Stands in for the game's Zorro.ControllerSupport.INavigationPage: a page that names the object a controller selects first.
using UnityEngine;

namespace Zorro.ControllerSupport
{
    public interface INavigationPage
    {
        GameObject GetFirstSelectedGameObject();
    }
}
