namespace Photoport.Engine;

// One photo on disk as the library and the queue list it.
public sealed record PhotoFile(string Path, string Name, long Bytes, DateTime Modified)
{
    public string Badge => Formats.Badge(Path);
}
