using ImageMagick;

namespace Photoport.Engine;

// PDF through Magick.NET's own writer (Ghostscript is only needed to read PDF).
// Pages are JPEG-compressed at the given quality, one pixel a point.
public static class PdfWriter
{
    public static byte[] Single(MagickImage img, int quality)
    {
        using var page = (MagickImage)img.Clone();
        Prepare(page, quality);
        return page.ToByteArray(MagickFormat.Pdf);
    }

    // One page per image file, in the given order.
    public static byte[] Pages(IEnumerable<string> files, int quality)
    {
        using var doc = new MagickImageCollection();
        foreach (var f in files)
        {
            var page = new MagickImage(f);
            Prepare(page, quality);
            doc.Add(page);
        }
        return doc.ToByteArray(MagickFormat.Pdf);
    }

    private static void Prepare(MagickImage page, int quality)
    {
        page.Settings.Compression = CompressionMethod.JPEG;
        page.Quality = (uint)Math.Clamp(quality, 1, 100);
    }
}
