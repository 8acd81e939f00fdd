// Stands in for the game's enum ItemState: where an item is - on the ground, in a hand, or in a backpack.
public enum ItemState
{
    Ground,
    Held,
    InBackpack
}
