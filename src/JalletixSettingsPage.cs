/*
 * A settings page with a back button and a row of tabs, moved through PEAK's UIPageHandler.
 * Initialize wires the listeners and selects the first tab; OpenFrom records the launching page
 * and switches here. The back button and GetParentPage both return to that recorded page.
 * Selecting a tab recolors labels, toggles highlight objects and passes the index to
 * JalletixMenu.Show.
 */
namespace JALLETIX.Library;

using Photon.Pun;
using System;
using Zorro.ControllerSupport;
using Zorro.UI;

internal sealed class JalletixSettingsPage :
    UIPage,
    IHaveParentPage,
    INavigationPage
{
    UnityEngine.GameObject[] selected = [];
    UnityEngine.UI.Button backButton;
    TMPro.TextMeshProUGUI[] labels = [];
    UIPage returnPage;

    internal void Initialize(
        UIPageHandler owner,
        UnityEngine.UI.Button back,
        UnityEngine.UI.Button[] tabs,
        UnityEngine.GameObject[] selectedStates,
        TMPro.TextMeshProUGUI[] tabLabels)
    {
        pageHandler = owner;
        backButton = back;
        selected = selectedStates;
        labels = tabLabels;
        // Replacing the event drops any listeners the button already had, so a click runs only
        // BackClicked.
        backButton.onClick = new();
        backButton.onClick.AddListener(BackClicked);

        for (var index = 0; index < tabs.Length; index += 1)
        {
            // The for variable is shared across iterations; without this copy every listener would
            // select the final index.
            var captured = index;
            tabs[index].onClick.AddListener(
                () =>
                {
                    SelectTab(captured);
                });
        }

        SelectTab(index: 0);
    }

    internal void OpenFrom(UIPage source)
    {
        // Transitions run on pageHandler, so the source must belong to the same handler for the
        // return trip to work.
        if (source.GetComponentInParent<UIPageHandler>() != pageHandler)
        {
            throw new System.InvalidOperationException(
                "PEAK's settings launcher and JALLETIX page have different page handlers.");
        }

        returnPage = source;
        pageHandler.TransistionToPage(
            page: this,
            transistion: new SetActivePageTransistion());
    }

    void BackClicked()
    {
        pageHandler.TransistionToPage(
            returnPage,
            new SetActivePageTransistion());
    }

    void SelectTab(int index)
    {
        for (var tabIndex = 0; tabIndex < selected.Length; tabIndex += 1)
        {
            // The active tab gets black text and its highlight shown; every other tab gets white
            // text and no highlight.
            var active = tabIndex == index;
            labels[tabIndex].color = active ? UnityEngine.Color.black : UnityEngine.Color.white;
            selected[tabIndex].SetActive(active);
        }

        // Key the detail content by the tab that produced the selection.
        JalletixMenu.Show(
            page: this,
            index: index);
    }

    public ValueTuple<UIPage, PageTransistion>
        GetParentPage() =>
            (
                returnPage,
                new SetActivePageTransistion()
            );

    public UnityEngine.GameObject GetFirstSelectedGameObject() =>
        backButton.gameObject;
}
