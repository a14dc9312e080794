/*
 * PhotoInfo.Read gathers a photo's file size, modification time and header fields into an
 * immutable record without decoding pixels. It takes size and modification time from the file
 * system, pings the image header with Magick.NET, and fills each field through a small static
 * helper. Each helper reads one or a few EXIF tags and returns null when they are absent or
 * malformed, formatting with the invariant culture so output does not vary by locale. If the
 * header cannot be read at all, the record still carries path, badge, size and modification time.
 */
using System.Globalization;
using System.IO;
using ImageMagick;

namespace Photoport.Engine;

/// Cheap header read — the front sheet gets its fields without decoding pixels.
public sealed class PhotoInfo
{
    public string Path { get; init; } = "";
    public string FormatBadge { get; init; } = "";

    public long FileBytes { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public DateTime? Taken { get; init; }                 // DateTimeOriginal
    public DateTime Modified { get; init; }               // file mtime, the fallback
    public string? Camera { get; init; }                  // "Make Model" nicely combined
    public string? Lens { get; init; }
    public string? Exposure { get; init; }                // "1/250 s"
    public string? Aperture { get; init; }                // "f/4"
    public string? Iso { get; init; }                     // "ISO 200"
    public string? FocalLength { get; init; }             // "50 mm"
    public double? Latitude { get; init; }                // decimal degrees, signed
    public double? Longitude { get; init; }
    public string? ColorProfile { get; init; }            // "Display P3" or similar; null = sRGB/untagged
    public int Frames { get; init; } = 1;
    public bool HasLocation => Latitude is not null && Longitude is not null;
    /// <summary>
    /// Casting to double before multiplying keeps Width × Height out of int arithmetic. For
    /// example, 4032 × 3024 is 12.19 million, which rounds to 12.2.
    /// </summary>
    public double Megapixels => Math.Round(Width * (double)Height / 1_000_000, 1);

    public static PhotoInfo Read(string path)
    {
        var fi = new FileInfo(path);
        long bytes = 0; var modified = DateTime.MinValue;
        // Both values keep their defaults, 0 and DateTime.MinValue, if the file vanished or is
        // inaccessible. If Length throws, modified is never assigned either.
        try { bytes = fi.Length; modified = fi.LastWriteTime; } catch { }

        try
        {
            // Ping reads only the header; Exif comes free with it.
            using var img = new MagickImage();
            img.Ping(path, Decoder.Settings(path));
            var exif = img.GetExifProfile();

            int w = (int)img.Width, h = (int)img.Height;
            var o = img.Orientation;
            // These four orientations turn the image a quarter turn, so reported size is swapped:
            // a 4000×3000 header with RightTop yields Width 3000, Height 4000.
            if (o is OrientationType.LeftTop or OrientationType.RightTop or OrientationType.LeftBottom or OrientationType.RightBottom)
                (w, h) = (h, w);          // EXIF orientation means it displays rotated

            return new PhotoInfo
            {
                Path = path, FormatBadge = Formats.Badge(path),
                FileBytes = bytes, Modified = modified,
                Width = w, Height = h,
                Taken = TakenOf(exif),
                Camera = CameraOf(exif),
                Lens = Str(exif, ExifTag.LensModel),
                Exposure = ExposureOf(exif),
                Aperture = ApertureOf(exif),
                Iso = IsoOf(exif),
                FocalLength = FocalOf(exif),
                Latitude = Gps(exif, ExifTag.GPSLatitude, ExifTag.GPSLatitudeRef, "S"),
                Longitude = Gps(exif, ExifTag.GPSLongitude, ExifTag.GPSLongitudeRef, "W"),
                ColorProfile = ColorOf(img),
            };
        }
        catch
        {
            // Unreadable header — still list it, just without fields.
            return new PhotoInfo { Path = path, FormatBadge = Formats.Badge(path), FileBytes = bytes, Modified = modified };
        }
    }

    /// "2019:07:03 14:22:05" → DateTime.
    public static DateTime? TakenOf(IExifProfile? exif)
    {
        // The capture time is tried first, then the digitized time, then the general DateTime tag.
        // The first non-blank one is used even if it later fails to parse.
        var s = Str(exif, ExifTag.DateTimeOriginal) ?? Str(exif, ExifTag.DateTimeDigitized) ?? Str(exif, ExifTag.DateTime);
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Trailing NUL padding is stripped before the exact parse. Any value not in that pattern,
        // such as all-zero dates, gives null. The result has DateTimeKind.Unspecified.
        return DateTime.TryParseExact(s.Trim().TrimEnd('\0'), "yyyy:MM:dd HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null;
    }

    private static string? CameraOf(IExifProfile? exif)
    {
        var make = Str(exif, ExifTag.Make); var model = Str(exif, ExifTag.Model);
        if (string.IsNullOrWhiteSpace(model)) return make;
        // If the model already starts with the make's first word, the make is dropped to avoid
        // duplication: Make "Foo Corp" with Model "FOO X1" gives "FOO X1". Make "Foo" with Model
        // "X1" gives "Foo X1".
        if (string.IsNullOrWhiteSpace(make) || model.StartsWith(make.Split(' ')[0], StringComparison.OrdinalIgnoreCase)) return model;
        return $"{make} {model}";
    }

    private static string? ExposureOf(IExifProfile? exif)
    {
        var r = exif?.GetValue(ExifTag.ExposureTime)?.Value;
        if (r is not { Denominator: > 0 }) return null;
        double s = r.Value.ToDouble();
        if (s <= 0) return null;
        // One second or longer shows as decimal seconds, so 2.5 gives "2.5 s". Shorter times show
        // as a reciprocal: 0.004 gives "1/250 s" and 0.3 gives "1/3 s".
        return s >= 1 ? $"{s.ToString("0.#", CultureInfo.InvariantCulture)} s"
                      : $"1/{Math.Round(1 / s).ToString(CultureInfo.InvariantCulture)} s";
    }

    private static string? ApertureOf(IExifProfile? exif)
    {
        var r = exif?.GetValue(ExifTag.FNumber)?.Value;
        return r is { Denominator: > 0 } ? $"f/{r.Value.ToDouble().ToString("0.#", CultureInfo.InvariantCulture)}" : null;
    }

    private static string? IsoOf(IExifProfile? exif)
    {
        var v = exif?.GetValue(ExifTag.ISOSpeedRatings)?.Value;
        // Only the first entry of the ISO array is shown.
        return v is { Length: > 0 } ? $"ISO {v[0].ToString(CultureInfo.InvariantCulture)}" : null;
    }

    /// "50 mm", preferring the 35 mm-equivalent when the camera specified it.
    private static string? FocalOf(IExifProfile? exif)
    {
        // A 35 mm-equivalent value of 0 is skipped and falls through to the lens's rational focal
        // length.
        if ((exif?.GetValue(ExifTag.FocalLengthIn35mmFilm)?.Value is { } mm35) && mm35 > 0)
            return $"{mm35.ToString(CultureInfo.InvariantCulture)} mm";
        var r = exif?.GetValue(ExifTag.FocalLength)?.Value;
        return r is { Denominator: > 0 } ? $"{r.Value.ToDouble().ToString("0.#", CultureInfo.InvariantCulture)} mm" : null;
    }

    /// DMS triple + N/S or E/W → signed decimal degrees, or null if malformed (0-denominators, etc.).
    private static double? Gps(IExifProfile? exif, ExifTag<Rational[]> tag, ExifTag<string> refTag, string negative)
    {
        var d = exif?.GetValue(tag)?.Value;
        if (d is not { Length: 3 } || d.Any(p => p.Denominator == 0)) return null;
        // Degrees, minutes and seconds are combined: 40, 26, 46 gives 40 + 0.4333 + 0.0128 =
        // 40.446111.
        double deg = d[0].ToDouble() + d[1].ToDouble() / 60 + d[2].ToDouble() / 3600;
        var r = exif?.GetValue(refTag)?.Value;
        // A reference starting with the negative letter, in any case, flips the sign. A missing
        // reference leaves the value positive.
        if (!string.IsNullOrEmpty(r) && r.StartsWith(negative, StringComparison.OrdinalIgnoreCase)) deg = -deg;
        // Values that are NaN or beyond ±180 become null. Others are rounded to six decimals.
        return double.IsNaN(deg) || Math.Abs(deg) > 180 ? null : Math.Round(deg, 6);
    }

    /// The display-matters colour marker. Embedded ICC profile first; iOS HEIC/AVIF
    /// often carry CICP (Display P3) *instead*, so check that; else untagged = sRGB.
    private static string? ColorOf(MagickImage img)
    {
        try
        {
            // An ICC profile's own description wins. A profile without one is labelled by the
            // Decoder check, and CICP is consulted only when no ICC profile exists. Any exception
            // falls through to null.
            if (img.GetColorProfile() is { } p)
            {
                var desc = p.Description;
                if (!string.IsNullOrWhiteSpace(desc)) return desc.Trim();
                return Decoder.LooksLikeP3(p) ? "Display P3" : "ICC";
            }
            if (Decoder.CicpSaysP3(img)) return "Display P3";
        }
        catch { }
        return null;            // no profile = sRGB, the baseline — show nothing
    }

    private static string? Str(IExifProfile? exif, ExifTag<string> tag)
    {
        try
        {
            var v = exif?.GetValue(tag)?.Value;
            // Whitespace is trimmed before trailing NULs are removed. An exception from reading
            // the tag also yields null.
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim().TrimEnd('\0');
        }
        catch { return null; }
    }
}
