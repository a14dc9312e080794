namespace Photoport.Engine;

// Everything about how a batch is converted.
public sealed class ConvertOptions
{
    /// <summary>
    /// Callers apply it to Free batches.
    /// </summary>
    public const int FreeBatchLimit = 5;

    public OutFormat Format { get; set; }
    public int Quality { get; set; } = 90;
    public ResizeMode Resize { get; set; }
    public int LongEdge { get; set; } = 2048;
    public int Percent { get; set; } = 50;
    public int FitWidth { get; set; } = 1920;
    public int FitHeight { get; set; } = 1080;
    /// <summary>
    /// Normalized caps this at 1,000,000 KB, and zero turns the size search off.
    /// </summary>
    public int TargetKb { get; set; }            // 0 = no target size
    public MetaMode Metadata { get; set; }
    public bool ToSrgb { get; set; } = true;
    public OutputPlace Place { get; set; }
    public string SubfolderName { get; set; } = "Converted";
    public string CustomFolder { get; set; } = "";
    public bool KeepStructure { get; set; } = true;
    public Collision OnExisting { get; set; }
    public string NamePattern { get; set; } = "{name}";
    public bool KeepDates { get; set; } = true;

    /// <summary>
    /// A shallow copy: every member is a value or an immutable string, so the copy shares nothing
    /// that can change.
    /// </summary>
    public ConvertOptions Clone() => (ConvertOptions)MemberwiseClone();

    // Every field into its usable range, before the engine or the writer sees
    // one: configs cross versions, imports and hand edits. Idempotent.
    public ConvertOptions Normalized()
    {
        var c = Clone();
        c.Quality = Math.Clamp(c.Quality, 1, 100);
        // 16 is the smallest edge accepted; 30000 bounds the cast to uint in ApplyResize.
        c.LongEdge = Math.Clamp(c.LongEdge, 16, 30000);
        // 400 allows enlarging up to four times; 100 means no resize.
        c.Percent = Math.Clamp(c.Percent, 1, 400);
        c.FitWidth = Math.Clamp(c.FitWidth, 16, 30000);
        c.FitHeight = Math.Clamp(c.FitHeight, 16, 30000);
        c.TargetKb = Math.Clamp(c.TargetKb, 0, 1_000_000);
        if (string.IsNullOrWhiteSpace(c.SubfolderName)) c.SubfolderName = "Converted";
        // A directory separator is never a legal folder name: left in, a hand-edited
        // config (or an old one) would split the output across nested folders.
        c.SubfolderName = Photoport.Engine.NamePattern.SanitizeName(c.SubfolderName.Trim());
        if (string.IsNullOrWhiteSpace(c.NamePattern)) c.NamePattern = "{name}";
        // A config naming an enum value that no longer exists falls back to the default instead of
        // reaching the engine's switches.
        if (!Enum.IsDefined(c.Format)) c.Format = OutFormat.Jpeg;
        if (!Enum.IsDefined(c.Resize)) c.Resize = ResizeMode.None;
        if (!Enum.IsDefined(c.Metadata)) c.Metadata = MetaMode.Keep;
        if (!Enum.IsDefined(c.Place)) c.Place = OutputPlace.Subfolder;
        if (!Enum.IsDefined(c.OnExisting)) c.OnExisting = Collision.Rename;
        return c;
    }

    // The first setting a batch uses that Free doesn't allow, as a text key;
    // null when there is none.
    public string? ProFeature()
    {
        if (Formats.IsPro(Format)) return "PRO_REASON_FORMAT";
        if (Resize != ResizeMode.None) return "PRO_REASON_RESIZE";
        if (TargetKb > 0) return "PRO_REASON_TARGET";
        if (Metadata != MetaMode.Keep) return "PRO_REASON_METADATA";
        // A null pattern counts as custom here, because null never equals "{name}".
        if (!string.Equals(NamePattern?.Trim(), "{name}", StringComparison.Ordinal))
            return "PRO_REASON_RENAME";
        return null;
    }

    // A COPY reduced to Free - never a mutation of what the user set.
    public ConvertOptions FreeOnly()
    {
        var o = Clone();
        // Only a Pro format is replaced; a format Free already allows stays as chosen.
        if (Formats.IsPro(o.Format)) o.Format = OutFormat.Jpeg;
        // Every option that ProFeature reports is reset here, so ProFeature on the result finds
        // nothing.
        o.Resize = ResizeMode.None;
        o.TargetKb = 0;
        o.Metadata = MetaMode.Keep;
        o.NamePattern = "{name}";
        return o;
    }
}
