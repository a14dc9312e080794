/*
 * Makes images with Magick.NET and calls Converter directly: Convert takes a file from source to
 * output, Encode searches quality and size to meet a target, and ApplyResize and OutputFolder are
 * tested on their own, as are the ConvertOptions helpers Normalized, ProFeature and FreeOnly. Kit
 * is shared with the batch tests. Each test class writes into its own folder made by Kit.TempDir
 * and deletes it in Dispose. Run calls Convert with a null root, the fixed arguments 0 and 1, and
 * no cancellation.
 */
using ImageMagick;
using Photoport.Engine;
using ResizeMode = Photoport.Engine.ResizeMode;

namespace Photoport.Tests;

// Test images made with Magick.NET in a temp folder.
internal static class Kit
{
    public static string TempDir()
    {
        // A GUID in the name keeps each instance's folder apart from the others and from earlier
        // runs.
        string d = Path.Combine(Path.GetTempPath(), "pp-engine-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Image(string path, int w = 40, int h = 20, Action<MagickImage>? edit = null)
    {
        // Creating the parent first lets callers pass paths into folders that don't exist yet,
        // such as root/sub/deep.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Magick.NET takes unsigned sizes, hence the casts; a single flat colour gives a tiny
        // file.
        using var img = new MagickImage(MagickColors.SteelBlue, (uint)w, (uint)h);
        edit?.Invoke(img);
        img.Write(path);
        return path;
    }

    public static MagickImage Noise(int w, int h)
    {
        // Random noise barely compresses, so its encoded size stays large and rises with quality
        // and dimensions, which the target-size cases depend on.
        var img = new MagickImage(MagickColors.Gray, (uint)w, (uint)h);
        img.AddNoise(NoiseType.Random);
        return img;
    }

    // EXIF as a phone writes it: turned a quarter (6), taken in Buenos Aires.
    public static void Exif(MagickImage img)
    {
        var exif = new ExifProfile();
        // EXIF orientation 6 means the stored pixels must be turned 90° clockwise to show upright;
        // img.Orientation is set at the end to match the profile.
        exif.SetValue(ExifTag.Orientation, (ushort)6);
        exif.SetValue(ExifTag.Make, "Canon");
        exif.SetValue(ExifTag.Model, "Canon EOS R5");
        exif.SetValue(ExifTag.DateTimeOriginal, "2021:05:06 07:08:09");
        exif.SetValue(ExifTag.ExposureTime, new Rational(1, 250));
        exif.SetValue(ExifTag.FNumber, new Rational(28, 10));
        exif.SetValue(ExifTag.ISOSpeedRatings, new ushort[] { 200 });
        // Each coordinate is degrees, minutes and seconds as three rationals, and the Ref tags
        // give the hemisphere; the metadata test probes GPSLatitude.
        exif.SetValue(ExifTag.GPSLatitude, new[] { new Rational(34, 1), new Rational(36, 1), new Rational(12, 1) });
        exif.SetValue(ExifTag.GPSLatitudeRef, "S");
        exif.SetValue(ExifTag.GPSLongitude, new[] { new Rational(58, 1), new Rational(22, 1), new Rational(54, 1) });
        exif.SetValue(ExifTag.GPSLongitudeRef, "W");
        img.SetProfile(exif);
        img.Orientation = Orientation.RightTop;
    }
}

public sealed class EngineConverterTests : IDisposable
{
    private readonly string _dir = Kit.TempDir();
    public void Dispose() => Directory.Delete(_dir, true);

    private ConvertResult Run(string src, ConvertOptions o, string? root = null) =>
        Converter.Convert(src, o, root, 0, 1, CancellationToken.None);

    [Fact]
    public void Converts_a_png_to_jpeg_in_the_subfolder()
    {
        // With default options the result is a JPEG in the Converted subfolder next to the source.
        string src = Kit.Image(Path.Combine(_dir, "a.png"));
        var r = Run(src, new ConvertOptions());
        Assert.Equal(ItemState.Done, r.State);
        Assert.Equal(Path.Combine(_dir, "Converted", "a.jpg"), r.Output);
        Assert.Equal(new FileInfo(r.Output!).Length, r.OutBytes);
        // No file ending in Converter.TempSuffix may be left in Converted after a successful
        // conversion.
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "Converted"), "*" + Converter.TempSuffix));
        using var back = new MagickImage(r.Output!);
        Assert.Equal(MagickFormat.Jpeg, back.Format);
    }

    [Theory]
    [InlineData(Collision.Rename, ItemState.Done, "a (2).jpg", true)]
    [InlineData(Collision.Overwrite, ItemState.Done, "a.jpg", false)]
    [InlineData(Collision.Skip, ItemState.Skipped, "a.jpg", true)]
    public void An_existing_output_is_renamed_overwritten_or_skipped(Collision c, ItemState state, string output, bool oldKept)
    {
        // The target name already holds the text "old": Rename writes "a (2).jpg" and keeps it,
        // Overwrite replaces it, and Skip leaves it alone and reports Skipped with the path it
        // would have used.
        string src = Kit.Image(Path.Combine(_dir, "a.png"));
        string old = Path.Combine(_dir, "Converted", "a.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        File.WriteAllText(old, "old");
        var r = Run(src, new ConvertOptions { OnExisting = c });
        Assert.Equal(state, r.State);
        Assert.Equal(Path.Combine(_dir, "Converted", output), r.Output);
        Assert.Equal(oldKept, File.ReadAllText(old) == "old");
    }

    [Fact]
    public void In_place_never_overwrites_its_source()
    {
        // The source is already a JPEG and is written to its own folder, so its target name equals
        // the source's; even with Overwrite, the output gets " (converted)" and the source bytes
        // stay the same.
        string src = Kit.Image(Path.Combine(_dir, "a.jpg"));
        byte[] before = File.ReadAllBytes(src);
        var r = Run(src, new ConvertOptions { Place = OutputPlace.SameFolder, OnExisting = Collision.Overwrite });
        Assert.Equal(Path.Combine(_dir, "a (converted).jpg"), r.Output);
        Assert.Equal(before, File.ReadAllBytes(src));
    }

    [Fact]
    public void An_unreadable_file_fails_with_a_read_error_and_leaves_nothing()
    {
        // Text under a .heic name can't be decoded: the result is ERR_READ, and no Converted
        // folder is created.
        string src = Path.Combine(_dir, "broken.heic");
        File.WriteAllText(src, "not a photo");
        var r = Run(src, new ConvertOptions());
        Assert.Equal((ItemState.Failed, "ERR_READ"), (r.State, r.ErrorKey));
        Assert.False(Directory.Exists(Path.Combine(_dir, "Converted")));
    }

    [Theory]
    [InlineData(1_000_000, false, false)]   // fits at the asked quality
    [InlineData(-3, true, false)]           // a third of the q45 size: only a smaller image fits
    [InlineData(1, false, true)]            // 1 KB cannot be reached at any size
    public void A_target_size_fits_shrinks_or_is_missed(int targetKb, bool downscaled, bool missed)
    {
        using var img = Kit.Noise(800, 600);
        // A negative target is a divisor. For example, if the q45 encode is 307200 bytes, that is
        // 300 KB, and -3 gives 100 KB, a third of it; starting from quality 90, Encode is expected
        // to shrink the image to fit.
        if (targetKb < 0)
        {
            byte[] q45 = Converter.Encode(img, new ConvertOptions { Quality = 45 }, out _);
            targetKb = q45.Length / 1024 / -targetKb;
        }
        var o = new ConvertOptions { Quality = 90, TargetKb = targetKb };
        // The first out flag means the target was missed and the second means the image was
        // shrunk; when the target is missed the data may be larger than it, so the size is checked
        // only when it fits.
        byte[] data = Converter.Encode(img, o, out bool gotMissed, out bool gotSmaller);
        Assert.Equal((downscaled, missed), (gotSmaller, gotMissed));
        if (!missed) Assert.True(data.Length <= targetKb * 1024);
    }

    [Theory]
    [InlineData(MetaMode.Keep, true, true)]
    [InlineData(MetaMode.RemoveLocation, false, true)]
    [InlineData(MetaMode.RemoveAll, false, false)]
    public void Metadata_modes_drop_location_or_all_but_keep_the_colour_profile(MetaMode mode, bool gps, bool exif)
    {
        // The source carries orientation 6, GPS and an Apple RGB profile; in every mode the colour
        // has to be converted, and the output's profile has to describe sRGB.
        string src = Kit.Image(Path.Combine(_dir, "a.jpg"), 40, 20, img =>
        {
            Kit.Exif(img);
            img.SetProfile(ColorProfiles.AppleRGB);
        });
        var r = Run(src, new ConvertOptions { Metadata = mode });
        Assert.True(r.ColorConverted);
        using var back = new MagickImage(r.Output!);
        // The quarter turn is in the pixels, and the flag says upright.
        Assert.Equal((20u, 40u), (back.Width, back.Height));
        // RemoveAll leaves no EXIF profile at all, so orientation is checked only when a profile
        // survives.
        var e = back.GetExifProfile();
        Assert.Equal(exif, e != null);
        Assert.Equal(gps, e?.GetValue(ExifTag.GPSLatitude) != null);
        if (e != null) Assert.Equal((ushort)1, e.GetValue(ExifTag.Orientation)!.Value);
        Assert.Contains("sRGB", back.GetColorProfile()!.Description);
    }

    [Theory]
    [InlineData(ResizeMode.LongEdge, 400, 200, 100, 50)]
    [InlineData(ResizeMode.LongEdge, 80, 40, 80, 40)]      // never enlarged
    [InlineData(ResizeMode.Percent, 400, 200, 200, 100)]
    [InlineData(ResizeMode.Fit, 400, 200, 100, 50)]
    [InlineData(ResizeMode.Fit, 60, 90, 60, 90)]
    public void Resize_modes_keep_the_aspect_and_only_fit_shrinks(ResizeMode mode, int w, int h, int ew, int eh)
    {
        // LongEdge 100, Percent 50 and a 100×100 box throughout: 400×200 has its long edge cut to
        // 100, giving 100×50; 80×40 is already under 100 and stays; 50% gives 200×100; fitting
        // 400×200 in the box scales by 0.25 to 100×50; 60×90 already fits and is left.
        using var img = new MagickImage(MagickColors.White, (uint)w, (uint)h);
        Converter.ApplyResize(img, new ConvertOptions { Resize = mode, LongEdge = 100, Percent = 50, FitWidth = 100, FitHeight = 100 });
        Assert.Equal(((uint)ew, (uint)eh), (img.Width, img.Height));
    }

    [Theory]
    [InlineData("root/sub/deep", true, "out/sub/deep")]
    [InlineData("root", true, "out")]
    [InlineData("elsewhere", true, "out")]
    [InlineData("rootling/sub", true, "out")]                // a sibling whose name begins with the root's
    [InlineData("root/sub", false, "out")]
    public void A_custom_folder_recreates_the_structure_below_the_root(string srcDir, bool keep, string expected)
    {
        // All paths sit under the temp dir, and root stands in for the batch root. Only a source
        // below root keeps its relative folders under out; the rootling case checks that a folder
        // whose name merely starts with root's name counts as outside it.
        string custom = Path.Combine(_dir, "out");
        var o = new ConvertOptions { Place = OutputPlace.Custom, CustomFolder = custom, KeepStructure = keep };
        string src = Path.Combine(_dir, srcDir, "x.jpg");
        Assert.Equal(Path.Combine(_dir, expected), Converter.OutputFolder(src, o, Path.Combine(_dir, "root")));
    }

    [Fact]
    public void Normalized_brings_every_field_into_range()
    {
        // Every field is out of range: quality 0 rises to 1, percent 1000 is capped at 400, and a
        // negative target becomes 0. The subfolder name loses its spaces and slash, a blank
        // pattern goes back to {name}, and unknown format 99 falls back to JPEG.
        var o = new ConvertOptions { Quality = 0, Percent = 1000, TargetKb = -5, SubfolderName = " out/put ", NamePattern = " ", Format = (OutFormat)99 }.Normalized();
        Assert.Equal((1, 400, 0, "output", "{name}", OutFormat.Jpeg), (o.Quality, o.Percent, o.TargetKb, o.SubfolderName, o.NamePattern, o.Format));
    }

    [Theory]
    [InlineData(OutFormat.Webp, ResizeMode.None, 0, MetaMode.Keep, "{name}", "PRO_REASON_FORMAT")]
    [InlineData(OutFormat.Png, ResizeMode.Fit, 0, MetaMode.Keep, "{name}", "PRO_REASON_RESIZE")]
    [InlineData(OutFormat.Jpeg, ResizeMode.None, 100, MetaMode.Keep, "{name}", "PRO_REASON_TARGET")]
    [InlineData(OutFormat.Jpeg, ResizeMode.None, 0, MetaMode.RemoveAll, "{name}", "PRO_REASON_METADATA")]
    [InlineData(OutFormat.Jpeg, ResizeMode.None, 0, MetaMode.Keep, "{name}_{n}", "PRO_REASON_RENAME")]
    [InlineData(OutFormat.Png, ResizeMode.None, 0, MetaMode.Keep, "{name}", null)]
    public void ProFeature_names_the_first_pro_setting_and_FreeOnly_clears_it(OutFormat f, ResizeMode r, int kb, MetaMode m, string pattern, string? key)
    {
        // Each case turns on one Pro-only setting and ProFeature names it; PNG with all else at
        // defaults is free, so the result is null. FreeOnly keeps PNG, turns other formats to JPEG
        // and leaves o as it was.
        var o = new ConvertOptions { Format = f, Resize = r, TargetKb = kb, Metadata = m, NamePattern = pattern };
        Assert.Equal(key, o.ProFeature());
        var free = o.FreeOnly();
        Assert.Null(free.ProFeature());
        Assert.Equal(f == OutFormat.Png ? OutFormat.Png : OutFormat.Jpeg, free.Format);
        Assert.Equal(key, o.ProFeature());     // the user's options stay as set
    }
}
