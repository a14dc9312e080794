namespace Photoport.Engine;

// One queued photo: Root is the folder it was added through (for keep-structure), null for a loose file.
public sealed record BatchItem(string Path, string? Root);

// What a batch did, for the result card.
public sealed class BatchSummary
{
    public int Done { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public bool Canceled { get; set; }
    public long InBytes { get; set; }                 // of the done items only, so the change compares like with like
    public long OutBytes { get; set; }
    public string? OutputFolder { get; set; }
    public string? CombinedPdf { get; set; }
}

// Runs a batch off the calling thread. Cancellation ends it early and is
// reported in the summary, never thrown; an item stopped midway gets no
// finished call, so its row goes back to waiting.
public static class BatchRunner
{
    // HEIF and RAW decodes use several cores each, so a few items at a time is enough.
    private static readonly int Parallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    public static Task<BatchSummary> RunAsync(IReadOnlyList<BatchItem> items, ConvertOptions options,
        Action<int> started, Action<int, ConvertResult> finished, CancellationToken ct) => Task.Run(() =>
    {
        var sum = new BatchSummary();
        if (items.Count > 0) sum.OutputFolder = Converter.OutputFolder(items[0].Path, options, items[0].Root);
        sum.Canceled = !ConvertAll(items, options, started, (i, r) =>
        {
            lock (sum) Count(sum, r);
            finished(i, r);
        }, ct);
        return sum;
    });

    // One PDF with a page per item, in the items' order, in the first item's output
    // folder and named by the pattern after the first item. The pages go through the
    // converter as JPEG files in a temp folder first, so every option (colour,
    // resize, orientation) applies to them as to single files.
    public static Task<BatchSummary> CombinePdfAsync(IReadOnlyList<BatchItem> items, ConvertOptions options,
        Action<int> started, Action<int, ConvertResult> finished, CancellationToken ct) => Task.Run(() =>
    {
        var sum = new BatchSummary();
        if (items.Count == 0) return sum;
        string src = items[0].Path;
        string folder = Converter.OutputFolder(src, options, items[0].Root);
        sum.OutputFolder = folder;
        var info = PhotoInfo.Read(src);
        string target = Path.Combine(folder,
            NamePattern.Apply(options.NamePattern, src, 0, 1, info.Taken, info.Width, info.Height) + ".pdf");
        if (File.Exists(target) && options.OnExisting == Collision.Skip)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var r = new ConvertResult { Source = items[i].Path, State = ItemState.Skipped, Output = target };
                Count(sum, r);
                finished(i, r);
            }
            return sum;
        }

        string temp = Path.Combine(Path.GetTempPath(), "photoport-pdf-" + Guid.NewGuid().ToString("N"));
        var page = options.Clone();
        page.Format = OutFormat.Jpeg;
        page.TargetKb = 0;
        page.Place = OutputPlace.Custom;
        page.CustomFolder = temp;
        page.KeepStructure = false;
        page.NamePattern = "{n}";
        page.OnExisting = Collision.Rename;
        var pages = new SortedDictionary<int, ConvertResult>();
        try
        {
            bool whole = ConvertAll(items, page, started, (i, r) =>
            {
                // A page is reported once the PDF holds it; a failure right away.
                lock (sum)
                {
                    if (r.State == ItemState.Done) { pages[i] = r; return; }
                    Count(sum, r);
                }
                finished(i, r);
            }, ct);
            if (!whole) { sum.Canceled = true; return sum; }
            if (pages.Count == 0) return sum;

            byte[] pdf = PdfWriter.Pages(pages.Values.Select(r => r.Output!), options.Quality);
            Directory.CreateDirectory(folder);
            if (File.Exists(target) && options.OnExisting == Collision.Rename) target = Converter.UniqueName(target);
            Converter.WriteAtomic(target, pdf);
            sum.CombinedPdf = target;
            foreach (var (i, r) in pages)
            {
                r.Output = target;
                Count(sum, r);
                finished(i, r);
            }
            sum.OutBytes = pdf.Length;
            return sum;
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    });

    // Converts every item, a few at a time; false when canceled.
    private static bool ConvertAll(IReadOnlyList<BatchItem> items, ConvertOptions o,
        Action<int> started, Action<int, ConvertResult> done, CancellationToken ct)
    {
        var po = new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct };
        try
        {
            Parallel.For(0, items.Count, po, i =>
            {
                started(i);
                done(i, Converter.Convert(items[i].Path, o, items[i].Root, i, items.Count, ct));
            });
            return true;
        }
        catch (OperationCanceledException) { return false; }
    }

    private static void Count(BatchSummary sum, ConvertResult r)
    {
        switch (r.State)
        {
            case ItemState.Done:
                sum.Done++;
                sum.InBytes += r.InBytes;
                sum.OutBytes += r.OutBytes;
                break;
            case ItemState.Skipped: sum.Skipped++; break;
            default: sum.Failed++; break;
        }
    }
}
