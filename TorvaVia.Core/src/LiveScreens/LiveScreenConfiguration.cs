namespace TorvaVia.Core.LiveScreens;

/// <summary>
/// Live screen configuration consisting of identifier and widgets
/// </summary>
public class LiveScreenConfiguration(Guid id, string name)
{
    /// <summary>
    /// Settable so a stored screen can be read back and edited.
    /// </summary>
    public Guid Id { get; set; } = id;
    public string Name { get; set; } = name;
    public bool IsBuiltIn { get; set; } = false;

    public List<LiveScreenWidget> Widgets { get; set; } = [];

    public int SortOrder { get; set; } = 0;
}
