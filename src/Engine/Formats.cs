using ImageMagick;

namespace Photoport.Engine;

// What goes in and what comes out. Input is keyed by extension, as the file
// picker and the library filter see files.
public static class Formats
{
    // The library's filter chips, in their order.
    public enum Kind { All, Heif, Raw, Modern, Classic }

    public static MagickFormat Magick(OutFormat f) => f switch
    {
        OutFormat.Png => MagickFormat.Png,
        OutFormat.Webp => MagickFormat.WebP,
        OutFormat.Avif => MagickFormat.Avif,
        OutFormat.Tiff => MagickFormat.Tiff,
        OutFormat.Bmp => MagickFormat.Bmp,
        OutFormat.Gif => MagickFormat.Gif,
        OutFormat.Pdf => MagickFormat.Pdf,
        _ => MagickFormat.Jpeg,
    };

    public static string Extension(OutFormat f) => f switch
    {
        OutFormat.Png => ".png",
        OutFormat.Webp => ".webp",
        OutFormat.Avif => ".avif",
        OutFormat.Tiff => ".tif",
        OutFormat.Bmp => ".bmp",
        OutFormat.Gif => ".gif",
        OutFormat.Pdf => ".pdf",
        _ => ".jpg",
    };

    public static string Label(OutFormat f) => f switch
    {
        OutFormat.Webp => "WebP",
        _ => f.ToString().ToUpperInvariant(),
    };

    // JPEG and PNG are free; FreeOnly falls back to JPEG.
    public static bool IsPro(OutFormat f) => f is not (OutFormat.Jpeg or OutFormat.Png);

    // PDF counts: its writer takes the quality for the JPEG-compressed page.
    public static bool HasQuality(OutFormat f) => f is OutFormat.Jpeg or OutFormat.Webp or OutFormat.Avif or OutFormat.Pdf;

    // GIF keeps one-bit transparency; JPEG, BMP and PDF are flattened onto white.
    public static bool KeepsAlpha(OutFormat f) => f is OutFormat.Png or OutFormat.Webp or OutFormat.Avif or OutFormat.Tiff or OutFormat.Gif;

    // Everything Magick.NET reads here, by kind. RAW goes through libraw.
    private static readonly Dictionary<string, Kind> Inputs = new(StringComparer.OrdinalIgnoreCase)
    {
        [".heic"] = Kind.Heif, [".heif"] = Kind.Heif, [".hif"] = Kind.Heif,
        [".dng"] = Kind.Raw, [".cr2"] = Kind.Raw, [".cr3"] = Kind.Raw, [".nef"] = Kind.Raw,
        [".arw"] = Kind.Raw, [".orf"] = Kind.Raw, [".rw2"] = Kind.Raw, [".raf"] = Kind.Raw,
        [".webp"] = Kind.Modern, [".avif"] = Kind.Modern, [".jxl"] = Kind.Modern,
        [".jpg"] = Kind.Classic, [".jpeg"] = Kind.Classic, [".png"] = Kind.Classic, [".gif"] = Kind.Classic,
        [".bmp"] = Kind.Classic, [".tif"] = Kind.Classic, [".tiff"] = Kind.Classic,
    };

    public static IReadOnlyList<string> AllExtensions { get; } = Inputs.Keys.ToList();

    public static bool IsSupported(string path) => Inputs.ContainsKey(Path.GetExtension(path));

    // "HEIC", "JPG", "CR3"; the two spellings of JPEG and TIFF show one badge each.
    public static string Badge(string path)
    {
        string ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        return ext switch { "JPEG" => "JPG", "TIF" => "TIFF", "HIF" => "HEIF", _ => ext };
    }

    public static bool Matches(Kind kind, string path) =>
        Inputs.TryGetValue(Path.GetExtension(path), out var k) && (kind == Kind.All || k == kind);
}
