// Stands in for the game's class SerializableRunBasedValues: the per-run statistics the achievement manager keeps and saves.
[System.Serializable]
public partial class SerializableRunBasedValues
{
}
