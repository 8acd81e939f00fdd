namespace JALLETIX.Library;

/// <summary>
/// The room item a Peak operation hands out. Decoding accepts the byte range Campfire to Honor, so
/// 0 is invalid and the members stay contiguous.
/// </summary>
internal enum PeakRoomItemKind : byte
{
    Campfire = 1,
    Marshmallow,
    Backpack,
    StatueReward,
    Honor,
}

/// <summary>
/// A Peak statue reward's progress. PeakCompletionProjection packs it into two bits above the
/// campfire and honor bits, so the values run from 0 to 4.
/// </summary>
internal enum PeakRewardState : byte
{
    Available,
    Opening,
    OpeningReward,
    OpeningRevive,
    Spent,
}
