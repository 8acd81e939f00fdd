// Stands in for the game's class Peak.Afflictions.Affliction: an effect an area can put on a scout.
using System;

namespace Peak.Afflictions
{
    [Serializable]
    public partial class Affliction
    {
    }
}
