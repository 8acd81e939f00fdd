using System;

namespace JALLETIX.Library;

/// <summary>Dispatches a dependent plugin's verified factory at live world admission.</summary>
[Serializable]
public sealed class JalletixPluginEntityBehavior : JalletixEntityBehavior
{
    /// <summary>
    /// Defaults to empty rather than null, as do FactoryId and Revision.
    /// </summary>
    public string PluginGuid = string.Empty;
    public string FactoryId = string.Empty;
    public string Revision = string.Empty;
}
