namespace JALLETIX.Library;

/// <summary>
/// A settings row whose label is looked up by a localisation key that the menu assigns.
/// </summary>
internal interface IKeyed
{
    string Key { get; set; }
}
