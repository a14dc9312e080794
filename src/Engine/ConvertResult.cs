namespace Photoport.Engine;

// What one conversion did; Converter fills it, the queue row and the batch summary read it.
public sealed class ConvertResult
{
    public string Source { get; set; } = "";
    public ItemState State { get; set; }
    public long InBytes { get; set; }
    public long OutBytes { get; set; }
    public string? Output { get; set; }
    public string? ErrorKey { get; set; }             // a text key: ERR_READ, ERR_WRITE, ...
    public string? ErrorDetail { get; set; }          // one line of the library's message
    public bool ColorConverted { get; set; }
    public bool TargetMissed { get; set; }
    public bool Downscaled { get; set; }
}
