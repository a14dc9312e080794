/*
 * Runs BatchRunner over small PNGs that Kit writes into a temp folder for each test, and checks
 * the summary that comes back: how many items were done, failed or canceled, the output folder,
 * the byte total, the combined PDF's name and page count. The started and finished callbacks
 * either collect each item's result or cancel partway through. Cancelling has to end both RunAsync
 * and CombinePdfAsync without an exception.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using Photoport.Engine;

namespace Photoport.Tests;

public sealed class EngineBatchTests : IDisposable
{
    private readonly string _dir = Kit.TempDir();
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Item i is a (30+i)×20 PNG named p{i}.png, and the temp folder is its root.
    /// </summary>
    private List<BatchItem> Items(int n) =>
        Enumerable.Range(1, n).Select(i => new BatchItem(Kit.Image(Path.Combine(_dir, $"p{i}.png"), 30 + i, 20), _dir)).ToList();

    [Fact]
    public async Task A_batch_converts_every_item_and_sums_up()
    {
        var items = Items(3);
        // This path has no file behind it, so the fourth item fails: the summary reads 3 done and
        // 1 failed, and finished still reports all four indexes.
        items.Add(new BatchItem(Path.Combine(_dir, "gone.jpg"), _dir));
        var results = new ConcurrentDictionary<int, ConvertResult>();
        var sum = await BatchRunner.RunAsync(items, new ConvertOptions(), started: _ => { },
            finished: (i, r) => results[i] = r, CancellationToken.None);
        Assert.Equal((3, 1, false), (sum.Done, sum.Failed, sum.Canceled));
        Assert.Equal(Path.Combine(_dir, "Converted"), sum.OutputFolder);
        // OutBytes adds up only the outputs of items that are done; the failed item adds nothing.
        Assert.Equal(results.Values.Where(r => r.State == ItemState.Done).Sum(r => r.OutBytes), sum.OutBytes);
        Assert.Equal(4, results.Count);
    }

    [Fact]
    public async Task A_canceled_batch_stops_without_throwing()
    {
        // Canceled while the items run, as the Cancel button does.
        using var cts = new CancellationTokenSource();
        int finished = 0;
        // The first started callback cancels the token, so no item finishes and Done stays 0. The
        // same token, already canceled, then makes CombinePdfAsync report canceled with no PDF.
        var sum = await BatchRunner.RunAsync(Items(3), new ConvertOptions(), _ => cts.Cancel(), (_, _) => finished++, cts.Token);
        Assert.True(sum.Canceled);
        Assert.Equal((0, 0), (sum.Done, finished));
        var pdf = await BatchRunner.CombinePdfAsync(Items(2), new ConvertOptions { Format = OutFormat.Pdf }, _ => { }, (_, _) => { }, cts.Token);
        Assert.True(pdf.Canceled);
        Assert.Null(pdf.CombinedPdf);
    }

    [Fact]
    public async Task A_combined_pdf_holds_a_page_per_item_and_renames_on_collision()
    {
        var o = new ConvertOptions { Format = OutFormat.Pdf };
        Directory.CreateDirectory(Path.Combine(_dir, "Converted"));
        File.WriteAllText(Path.Combine(_dir, "Converted", "p1.pdf"), "old");
        var outputs = new ConcurrentBag<string?>();
        var sum = await BatchRunner.CombinePdfAsync(Items(3), o, _ => { }, (_, r) => outputs.Add(r.Output), CancellationToken.None);
        // A stale p1.pdf already sits in Converted, so the combined file, named after the first
        // item, takes the next free name; each item's result points to that one file.
        string pdf = Path.Combine(_dir, "Converted", "p1 (2).pdf");
        Assert.Equal((3, pdf), (sum.Done, sum.CombinedPdf));
        Assert.All(outputs, p => Assert.Equal(pdf, p));
        string text = Encoding.Latin1.GetString(File.ReadAllBytes(pdf));
        Assert.StartsWith("%PDF", text);
        // Latin1 turns each byte into exactly one char, so the PDF's ASCII markers can be matched;
        // the word boundary keeps "/Pages" out of the count.
        Assert.Equal(3, Regex.Matches(text, @"/Type\s*/Page\b").Count);
        Assert.Equal(new FileInfo(pdf).Length, sum.OutBytes);
    }
}
