/*
 * Adds extra rows to an existing boarding pass by cloning its own UI objects and keeps them in
 * step with the static TerminalLayoutSelection state. TryInitialize must run first: it clones the
 * controls into Created, wires their clicks, subscribes Refresh and then calls Relayout, which
 * positions the clones against the pass's originals and ends in Refresh. A click never writes text
 * itself; it asks TerminalLayoutSelection for a change and, when the request is refused, calls
 * Refresh so the rows show the unchanged state again. Dispose, also reached through OnDestroy,
 * unregisters from TerminalLayoutSelector, unsubscribes and destroys every clone, after which
 * Relayout and Refresh do nothing.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALLETIX.Library;

/// <summary>
/// The layout choice on the boarding pass. It copies the pass's own ascent row (its two arrow
/// buttons and title) into a layout row below it, which steps through the configured layout,
/// Library Base and every registered layout, and an ordering row that turns the configured order
/// on or off. Choices go through TerminalLayoutSelection, which only lets the host or an offline
/// player change them; both rows follow its Changed event.
/// </summary>
[DisallowMultipleComponent]
internal sealed class BoardingPassLayoutSelector : MonoBehaviour
{
    private const string ConfiguredTitle = "Configured layout";
    private const string LibraryBaseTitle = "Library Base";
    /// <summary>
    /// Every clone made by Copy, so Clear destroys exactly what this component added and never the
    /// pass's own ascent row.
    /// </summary>
    private readonly List<GameObject> Created = new();
    private BoardingPass Pass;
    private Button LayoutPrevious;
    private Button LayoutNext;
    private TMP_Text LayoutTitle;
    private Button OrderToggle;
    private TMP_Text OrderTitle;
    /// <summary>
    /// Tracks the Changed subscription so Clear removes Refresh once, even when Clear runs both
    /// from a repeated TryInitialize and from Dispose.
    /// </summary>
    private bool Subscribed;
    /// <summary>
    /// Set by Dispose and cleared by TryInitialize; while it is set, Relayout and Refresh return at
    /// once.
    /// </summary>
    private bool Disposed;

    internal bool TryInitialize(BoardingPass BoardingPass, out string Message)
    {
        // Unity's bool conversion also treats a destroyed pass as false here, not only a null
        // reference.
        if (!BoardingPass) throw new ArgumentNullException(nameof(BoardingPass));
        // A repeated Initialize on the same pass rebuilds the rows from the current pass.
        Clear();
        Disposed = false;
        Pass = BoardingPass;
        Button Previous = BoardingPass.decrementAscentButton;
        Button Next = BoardingPass.incrementAscentButton;
        TMP_Text Title = BoardingPass.ascentTitle;
        // Each clone gets its source's parent and is placed by anchoredPosition, so the buttons
        // must be RectTransforms with the same parent as the title, or Relayout's offsets would
        // mix coordinate spaces. On this failure nothing has been cloned, so later Relayout and
        // Refresh calls stop at their LayoutTitle check.
        if (!Previous || !Next || !Title ||
            !(Previous.transform is RectTransform) || !(Next.transform is RectTransform) ||
            Previous.transform.parent != Title.transform.parent || Next.transform.parent != Title.transform.parent)
        {
            Message = "JALLETIX Library could not add the layout choice: the boarding pass has no ascent row to copy.";
            return false;
        }
        LayoutPrevious = Copy(Previous, "JALLETIX Layout Previous");
        LayoutNext = Copy(Next, "JALLETIX Layout Next");
        LayoutTitle = Copy(Title, "JALLETIX Layout Title");
        // The order toggle is a second copy of the next-arrow button, so it sits in that column;
        // Relayout puts it and its title one step below the layout row.
        OrderToggle = Copy(Next, "JALLETIX Order Toggle");
        OrderTitle = Copy(Title, "JALLETIX Order Title");
        LayoutPrevious.onClick.AddListener(() => Step(-1));
        LayoutNext.onClick.AddListener(() => Step(1));
        OrderToggle.onClick.AddListener(ToggleOrder);
        // Subscribed only after all five clones exist, so Refresh never sees a partly built set of
        // rows.
        TerminalLayoutSelection.Changed += Refresh;
        Subscribed = true;
        Relayout(BoardingPass);
        Message = string.Empty;
        return true;
    }

    /// <summary>
    /// Places the rows under the ascent row again and refreshes their text; the ascent text can
    /// change height whenever the ascent changes.
    /// </summary>
    internal void Relayout(BoardingPass BoardingPass)
    {
        if (Disposed || !LayoutTitle || BoardingPass != Pass) return;
        RectTransform Title = (RectTransform)Pass.ascentTitle.transform;
        // Row spacing is one and a half title heights, never less than 1.5 units: a title 40 high
        // gives a step of 60.
        float Step = Mathf.Max(Title.sizeDelta.y, 1f) * 1.5f;
        // Below the description when it shares the row's parent, otherwise one step below the title.
        float Below = Step;
        if (Pass.ascentDescription && Pass.ascentDescription.transform.parent == Title.parent)
        {
            RectTransform Description = (RectTransform)Pass.ascentDescription.transform;
            // The distance from the title's anchored y down to the description's, plus the
            // description's height. Example: title y 0, description y -50 and height 30 give 0 +
            // 50 + 30 = 80, which wins over a step of 60.
            Below = Mathf.Max(Below, Title.anchoredPosition.y - Description.anchoredPosition.y + Description.sizeDelta.y);
        }
        Place(LayoutPrevious.transform, Pass.decrementAscentButton.transform, Below);
        Place(LayoutNext.transform, Pass.incrementAscentButton.transform, Below);
        Place(LayoutTitle.transform, Title, Below);
        // The order row has no previous button; its toggle goes in the increment button's column,
        // one more step down.
        Place(OrderToggle.transform, Pass.incrementAscentButton.transform, Below + Step);
        Place(OrderTitle.transform, Title, Below + Step);
        Refresh();
    }

    internal void Dispose()
    {
        if (Disposed) return;
        Disposed = true;
        TerminalLayoutSelector.Unregister(this);
        Clear();
        Pass = null;
    }

    private void OnDestroy() => Dispose();

    /// <summary>
    /// Rebuilds the choice list on every click, finds the entry that is current and moves one place
    /// with wrap-around. A selection that matches no entry counts as index 0, the configured
    /// layout.
    /// </summary>
    private void Step(int Direction)
    {
        List<Choice> Choices = AvailableChoices();
        int Index = Choices.FindIndex(Entry => Entry.IsCurrent());
        if (Index < 0) Index = 0;
        // The list always holds the configured entry, so Count is at least 1 and the modulo is
        // defined. Example: 4 choices, current index 0 and Direction -1 give (0 - 1 + 4) % 4 = 3,
        // the last registered layout.
        Index = (Index + Direction + Choices.Count) % Choices.Count;
        Choice Target = Choices[Index];
        // Library Base takes the configured order and ordering flag as arguments; every other
        // entry, including the configured layout, is selected by its id.
        bool Applied = Target.LibraryBase
            ? TerminalLayoutSelection.TrySelectLibraryBase(FileManager.LayoutOrder.Value, FileManager.DoOrder.Value)
            : TerminalLayoutSelection.TrySelect(Target.Id);
        if (!Applied) Refresh();
    }

    private void ToggleOrder()
    {
        bool Configured = FileManager.DoOrder.Value;
        // Requests the opposite of the effective order state, which IsOrderEnabled derives from
        // the configured DoOrder value.
        if (!TerminalLayoutSelection.TrySetOrderEnabled(!TerminalLayoutSelection.IsOrderEnabled(Configured), Configured))
            Refresh();
    }

    private void Refresh()
    {
        if (Disposed || !LayoutTitle || !OrderTitle) return;
        LayoutTitle.text = CurrentTitle();
        bool Ordered = TerminalLayoutSelection.IsOrderEnabled(FileManager.DoOrder.Value);
        OrderTitle.text = Ordered ? "Layout order: on" : "Layout order: off";
        bool CanSelect = TerminalLayoutSelection.CanSelect;
        LayoutPrevious.interactable = CanSelect;
        LayoutNext.interactable = CanSelect;
        // Named layouts and Library Base always order, so the toggle only acts on the configured
        // layout.
        OrderToggle.interactable = CanSelect && TerminalLayoutSelection.SelectedId.IsDefault &&
            !TerminalLayoutSelection.IsLibraryBaseSelected;
    }

    private static string CurrentTitle()
    {
        if (TerminalLayoutSelection.IsLibraryBaseSelected) return LibraryBaseTitle;
        LayoutId Selected = TerminalLayoutSelection.SelectedId;
        if (Selected.IsDefault) return ConfiguredTitle;
        // When the registry has no definition for the selected id, the id's own text is shown, so
        // the title is never empty for a named selection.
        return LayoutRegistry.TryGet(Selected, out LayoutDefinition Definition) && Definition != null
            ? Definition.DisplayName
            : Selected.ToString();
    }

    private static List<Choice> AvailableChoices()
    {
        // The configured layout and Library Base both carry LayoutId.Default and differ only in
        // the LibraryBase flag; registered definitions with the default id are skipped so that
        // entry never appears twice.
        var Choices = new List<Choice> { new(LayoutId.Default, false) };
        if (TerminalLayoutSelection.CanSelectLibraryBase(FileManager.LayoutOrder.Value, FileManager.DoOrder.Value))
            Choices.Add(new(LayoutId.Default, true));
        foreach (LayoutDefinition Definition in LayoutRegistry.Snapshot())
            if (!Definition.Id.IsDefault) Choices.Add(new(Definition.Id, false));
        return Choices;
    }

    private T Copy<T>(T Source, string Name) where T : Component
    {
        // Instantiated under the same parent with worldPositionStays false, so the clone keeps the
        // source's local layout until Place moves it.
        GameObject Clone = Instantiate(Source.gameObject, Source.transform.parent, false);
        Clone.name = Name;
        Created.Add(Clone);
        T Copied = Clone.GetComponent<T>();
        if (Copied is Button Clicked) Clicked.onClick.RemoveAllListeners();
        return Copied;
    }

    private static void Place(Transform Target, Transform Source, float Below)
    {
        RectTransform TargetRect = (RectTransform)Target;
        RectTransform SourceRect = (RectTransform)Source;
        // The source rect is copied first; then only the anchored position is overwritten, moving
        // the clone Below units under its source in the same column.
        TerminalPresentation.CopyRect(TargetRect, SourceRect);
        TargetRect.anchoredPosition = SourceRect.anchoredPosition - new Vector2(0f, Below);
    }

    /// <summary>
    /// Shared by TryInitialize and Dispose. Dropping the control references makes Refresh and
    /// Relayout no-ops until the next successful TryInitialize, and the Unity null check skips
    /// clones that were already destroyed with the pass's hierarchy.
    /// </summary>
    private void Clear()
    {
        if (Subscribed)
        {
            TerminalLayoutSelection.Changed -= Refresh;
            Subscribed = false;
        }
        foreach (GameObject Owned in Created)
            if (Owned) Destroy(Owned);
        Created.Clear();
        LayoutPrevious = LayoutNext = OrderToggle = null;
        LayoutTitle = OrderTitle = null;
    }

    /// <summary>
    /// One entry in the cycle. IsCurrent reads the live selection, so a list rebuilt on each click
    /// still finds its place; the configured entry counts as current only while Library Base is not
    /// selected, because both entries share LayoutId.Default.
    /// </summary>
    private readonly struct Choice
    {
        internal Choice(LayoutId Id, bool LibraryBase)
        {
            this.Id = Id;
            this.LibraryBase = LibraryBase;
        }

        internal LayoutId Id { get; }
        internal bool LibraryBase { get; }

        internal bool IsCurrent() => LibraryBase
            ? TerminalLayoutSelection.IsLibraryBaseSelected
            : !TerminalLayoutSelection.IsLibraryBaseSelected && TerminalLayoutSelection.SelectedId == Id;
    }
}
