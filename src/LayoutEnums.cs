namespace JALLETIX.Library;

/// <summary>
/// How a run's layout is resolved; MapLayoutModeResolver picks one from the layout settings.
/// </summary>
internal enum MapLayoutMode
{
    Base,
    Ordered,
    Generative,
    Infinite,
}

/// <summary>
/// One edit of a layout modification. LayoutRegistry writes it as a single byte.
/// </summary>
public enum LayoutEditOperation : byte
{
    InsertBefore,
    InsertAfter,
    Remove,
}

/// <summary>
/// The role of an authored segment port.
/// </summary>
public enum SegmentPortKind : byte
{
    Start,
    Entry,
    Exit,
}

/// <summary>
/// The native boundary a map slot ends at, if any.
/// </summary>
internal enum NativeProgressionBoundaryKind : byte
{
    None,
    NadirGate,
    PeakBridge,
}

/// <summary>
/// Where a luggage placement comes from.
/// </summary>
internal enum LuggagePlacement : byte
{
    FixedCampfire,
    GeneratedCandidate,
}
