/*
 * Exercises the engine's file handling on real images written into a per-instance temporary
 * folder: folder scanning and sorting, output name patterns, input format kinds, EXIF reading, the
 * thumbnail cache and a HEIC conversion. xUnit builds a new instance for each test, so each test
 * gets its own folder from Kit.TempDir, and Dispose deletes that folder with everything in it. The
 * HEIC sample is copied out of the data folder beside this source file before it is read.
 */
using System.Runtime.CompilerServices;
using ImageMagick;
using Photoport.Engine;

namespace Photoport.Tests;

public sealed class EngineFilesTests : IDisposable
{
    private readonly string _dir = Kit.TempDir();
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// CallerFilePath fills here with this source file's path as built, so samples resolve from the
    /// test sources' data folder rather than from the output directory.
    /// </summary>
    private static string Data(string name, [CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "data", name);

    [Fact]
    public void Scan_lists_supported_photos_and_skips_outputs_and_temp_files()
    {
        Kit.Image(Path.Combine(_dir, "a.jpg"));
        Kit.Image(Path.Combine(_dir, "sub", "b.png"));
        Kit.Image(Path.Combine(_dir, "Converted", "a.jpg"));
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "");
        File.WriteAllText(Path.Combine(_dir, "c.jpg" + Converter.TempSuffix), "");

        // Only a.jpg is listed: b.png is in a subfolder, notes.txt is not a photo type, and the
        // file ending in Converter.TempSuffix is left out.
        Assert.Equal(["a.jpg"], FolderScanner.Scan(_dir).Select(f => f.Name));
        var deep = FolderScanner.Scan(_dir, recursive: true, skip: "Converted");
        Assert.Equal(["a.jpg", "b.png"], FolderScanner.Sort(deep, SortOrder.Name).Select(f => f.Name));
        // With no skip name the Converted copy counts as well, so a.jpg, sub/b.png and
        // Converted/a.jpg make three.
        Assert.Equal(3, FolderScanner.Scan(_dir, recursive: true).Count);
    }

    [Theory]
    [InlineData(SortOrder.NewestFirst, "b,c,a")]
    [InlineData(SortOrder.OldestFirst, "a,c,b")]
    [InlineData(SortOrder.Name, "a,b,c")]
    [InlineData(SortOrder.Largest, "c,a,b")]
    public void Sort_orders_by_date_name_or_size(SortOrder order, string expected)
    {
        var t = new DateTime(2024, 1, 1);
        // Each order gives a different sequence: by date b (t+2), c (t+1), a (t); by size c 30, a
        // 20, b 10.
        PhotoFile[] files = [new("/p/a.jpg", "a", 20, t), new("/p/B.jpg", "b", 10, t.AddDays(2)), new("/p/c.jpg", "c", 30, t.AddDays(1))];
        Assert.Equal(expected, string.Join(",", FolderScanner.Sort(files, order).Select(f => f.Name.ToLowerInvariant())));
    }

    [Theory]
    [InlineData("{name}", "IMG_1")]
    [InlineData("{name}_{n}", "IMG_1_007")]
    [InlineData("{date}_{time}", "2021-05-06_07-08-09")]
    [InlineData("{NAME}_{size}", "IMG_1_4032x3024")]
    [InlineData("a/b:c*?{n}.", "abc007")]
    [InlineData("???", "IMG_1")]
    public void Name_patterns_fill_tokens_and_drop_illegal_characters(string pattern, string expected)
    {
        // The expected 007 shows {n} counting index 6 from one and padding to the three digits of
        // count 120; {size} writes srcW x srcH, and a pattern left empty after illegal characters
        // are dropped falls back to the source name.
        string got = NamePattern.Apply(pattern, "/x/IMG_1.HEIC", index: 6, count: 120,
            when: new DateTime(2021, 5, 6, 7, 8, 9), srcW: 4032, srcH: 3024);
        Assert.Equal(expected, got);
        // Each token on its own, even with a null date, must be replaced, so no token text
        // survives into a name.
        Assert.All(NamePattern.Tokens, t => Assert.DoesNotContain(t, NamePattern.Apply(t, "/x/a.jpg", 0, 1, null, 1, 1)));
    }

    [Theory]
    [InlineData("x.HEIC", Formats.Kind.Heif, "HEIC")]
    [InlineData("x.cr3", Formats.Kind.Raw, "CR3")]
    [InlineData("x.webp", Formats.Kind.Modern, "WEBP")]
    [InlineData("x.jpeg", Formats.Kind.Classic, "JPG")]
    public void Input_formats_have_a_kind_and_a_badge(string file, Formats.Kind kind, string badge)
    {
        Assert.True(Formats.Matches(kind, file) && Formats.Matches(Formats.Kind.All, file));
        // Raw is the wrong kind for every row but the raw one, which is checked against Heif
        // instead.
        Assert.False(Formats.Matches(kind == Formats.Kind.Raw ? Formats.Kind.Heif : Formats.Kind.Raw, file));
        Assert.Equal(badge, Formats.Badge(file));
        // Extensions are listed in lower case with their dot, and .jpeg shares the JPG badge.
        Assert.Contains(Path.GetExtension(file).ToLowerInvariant(), Formats.AllExtensions);
        Assert.False(Formats.IsSupported("x.txt"));
    }

    [Fact]
    public void PhotoInfo_reads_exif_fields_and_a_south_west_position()
    {
        string src = Kit.Image(Path.Combine(_dir, "a.jpg"), 40, 20, Kit.Exif);
        var info = PhotoInfo.Read(src);
        // The negative values are the south and west signs, and they must match exactly.
        Assert.Equal(-34.603333, info.Latitude);
        Assert.Equal(-58.381667, info.Longitude);
        Assert.Equal(new DateTime(2021, 5, 6, 7, 8, 9), info.Taken);
        Assert.Equal(("Canon EOS R5", "1/250 s", "f/2.8", "ISO 200"), (info.Camera, info.Exposure, info.Aperture, info.Iso));
        Assert.Equal((20, 40), (info.Width, info.Height));     // orientation 6 shows it upright
    }

    [Fact]
    public async Task A_thumbnail_asked_with_a_cancelled_token_is_made_when_asked_again()
    {
        string src = Kit.Image(Path.Combine(_dir, "a.jpg"));
        var cache = new ThumbCache(Path.Combine(_dir, "cache"));
        var f = new FileInfo(src);
        // A token cancelled before the call gives null rather than an exception, and the next call
        // with a live token must still make the thumbnail, so the cancelled attempt leaves nothing
        // cached in its place.
        Assert.Null(await cache.GetAsync(src, f.Length, f.LastWriteTime, new CancellationToken(true)));
        Assert.NotNull(await cache.GetAsync(src, f.Length, f.LastWriteTime, CancellationToken.None));
    }

    [Fact]
    public void A_heic_photo_converts_and_thumbnails()
    {
        string src = Path.Combine(_dir, "small.heic");
        File.Copy(Data("small.heic"), src);
        Assert.Equal("HEIC", PhotoInfo.Read(src).FormatBadge);
        var r = Converter.Convert(src, new ConvertOptions(), null, 0, 1, CancellationToken.None);
        Assert.Equal(ItemState.Done, r.State);
        using var back = new MagickImage(r.Output!);
        // The 64 by 48 sample keeps its size through a conversion with default options.
        Assert.Equal((64u, 48u), (back.Width, back.Height));
        // The left half is red, the right half blue.
        var left = back.GetPixels().GetPixel(8, 24).ToColor()!;
        var right = back.GetPixels().GetPixel(56, 24).ToColor()!;
        // The probes sit a quarter in from each side at mid height, and the wide thresholds leave
        // room for colour shifts from compression.
        Assert.True(left.R > 200 && left.B < 60 && right.B > 200 && right.R < 60);

        // Asked for 32, the 4:3 sample comes back as a 32 by 24 JPEG, fitted by its longer side.
        using var thumb = new MagickImage(Decoder.Thumbnail(src, 32));
        Assert.Equal((MagickFormat.Jpeg, 32u, 24u), (thumb.Format, thumb.Width, thumb.Height));
    }
}
