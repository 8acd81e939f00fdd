namespace JALLETIX.Library;

public enum JalletixRestPointProfile : byte
{
    NativeSafePermanent,
    NativeFragileMountedTool,
}

public enum JalletixRestPointPlacement : byte
{
    Explicit,
    GeneratedTerrain,
}

public enum JalletixMountedToolModel : byte
{
    Native,
    Jungle,
}

public enum JalletixFixturePresentation : byte
{
    None,
    Native,
    Custom,
}

public enum JalletixRopeAnchorBehavior : byte
{
    NativeSafePermanent,
    NativeBreakableAnchor,
}

public enum JalletixRopeAppearance : byte
{
    Default,
    AutomaticSkin,
    CustomMesh,
    NativeRole = Default,
}

/// <summary>
/// The collision a climb surface authoring asks for. No code branches on its members.
/// </summary>
public enum JalletixCollisionMode : byte
{
}
