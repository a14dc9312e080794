using ImageMagick;

namespace Photoport.Engine;

// Every read of a photo goes through here, so HEIC, RAW and the rest open alike.
public static class Decoder
{
    // Settings for reading that file. RAW files are mostly TIFF inside, and read
    // as TIFF they give only the small embedded preview - so libraw is named outright.
    public static MagickReadSettings Settings(string path)
    {
        var s = new MagickReadSettings();
        if (Formats.Matches(Formats.Kind.Raw, path)) s.Format = MagickFormat.Dng;
        return s;
    }

    // The photo upright: the EXIF orientation is baked into the pixels. Without
    // full only the first (primary) image is decoded - HEIC bursts and multi-page
    // TIFFs hold more.
    public static MagickImage Open(string path, bool full)
    {
        var s = Settings(path);
        if (!full) { s.FrameIndex = 0; s.FrameCount = 1; }
        var img = new MagickImage();
        try
        {
            img.Read(path, s);
            img.AutoOrient();
            return img;
        }
        catch
        {
            img.Dispose();
            throw;
        }
    }

    // An image tagged with another RGB profile (Display P3, Adobe RGB, ...) is
    // converted to sRGB. Untagged means sRGB already. True when pixels changed.
    public static bool ToSrgb(MagickImage img)
    {
        var p = img.GetColorProfile();
        if (p == null || p.ColorSpace != ColorSpace.sRGB) return false;
        if ((p.Description ?? "").Contains("sRGB", StringComparison.OrdinalIgnoreCase)) return false;
        return img.TransformColorSpace(ColorProfiles.SRGB);
    }

    // JPEG bytes no larger than edge x edge. The jpeg:size hint lets the JPEG
    // decoder scale down while reading, which is most of the speed.
    public static byte[] Thumbnail(string path, int edge)
    {
        var s = Settings(path);
        s.FrameIndex = 0; s.FrameCount = 1;
        s.SetDefine(MagickFormat.Jpeg, "size", $"{edge * 2}x{edge * 2}");
        using var img = new MagickImage();
        img.Read(path, s);
        img.AutoOrient();
        img.Thumbnail(new MagickGeometry((uint)edge, (uint)edge) { Greater = true });
        if (img.HasAlpha)
        {
            // Transparent pixels would turn black in a JPEG.
            img.BackgroundColor = MagickColors.White;
            img.Alpha(AlphaOption.Remove);
        }
        img.Quality = 80;
        return img.ToByteArray(MagickFormat.Jpeg);
    }

    // A profile without a name still tells its gamut through its red primary:
    // Display P3's red sits at x 0.515 (D50), sRGB's at 0.436, Adobe RGB's at 0.609.
    public static bool LooksLikeP3(IColorProfile profile)
    {
        if ((profile.Description ?? "").Contains("P3", StringComparison.OrdinalIgnoreCase)) return true;
        byte[] d = profile.ToByteArray();
        if (d.Length < 132) return false;
        int count = ReadInt(d, 128);
        for (int i = 0; i < count && 132 + i * 12 + 12 <= d.Length; i++)
        {
            int at = 132 + i * 12;
            if (d[at] != 'r' || d[at + 1] != 'X' || d[at + 2] != 'Y' || d[at + 3] != 'Z') continue;
            int off = ReadInt(d, at + 4);
            // An XYZ tag: "XYZ ", 4 reserved bytes, then X, Y, Z as s15.16 numbers.
            if (off < 0 || off + 20 > d.Length) return false;
            double x = ReadInt(d, off + 8) / 65536.0, y = ReadInt(d, off + 12) / 65536.0;
            return x is > 0.49 and < 0.54 && y is > 0.22 and < 0.26;
        }
        return false;
    }

    // HEIC/AVIF may describe their colours by CICP instead of an ICC profile;
    // libheif's reader leaves it as "primaries/transfer/matrix/range", and
    // primaries 12 is Display P3.
    public static bool CicpSaysP3(MagickImage img)
    {
        string? cicp = img.GetAttribute("heic:cicp");
        return cicp != null && cicp.Split('/')[0].Trim() == "12";
    }

    private static int ReadInt(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
}
