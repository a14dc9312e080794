using ImageMagick;
using ImageMagick.Drawing;
using Microsoft.Maui.Storage;

namespace Photoport.Services;

/// <summary>
/// The sample folder ("Try samples", screenshot mode): a few drawn photos in the library's kinds,
/// written once into the cache folder. Magick.NET cannot write HEIC here, so the .heic ships
/// as a resource (made with heif-enc).
/// </summary>
public static class DemoData
{
    // File name, gradient, sun colour.
    static readonly (string Name, string Sky, string Sun)[] Drawn =
    {
        ("Dunes.jpg", "gradient:#f6bd60-#84a59d", "#f28482"),
        ("Lagoon.png", "gradient:#8ecae6-#023047", "#ffb703"),
        ("Orchard.webp", "gradient:#e9f5db-#718355", "#ff595e"),
    };

    // Null when the folder cannot be written.
    public static string? PrepareFolder()
    {
        try
        {
            var dir = Path.Combine(FileSystem.CacheDirectory, "Samples");
            Directory.CreateDirectory(dir);
            foreach (var (name, sky, sun) in Drawn)
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path)) continue;
                using var img = Draw(sky, sun);
                img.Write(path);
            }
            var heic = Path.Combine(dir, "Harbor.heic");
            if (!File.Exists(heic))
            {
                using var res = typeof(DemoData).Assembly.GetManifestResourceStream("sample.heic")!;
                using var file = File.Create(heic);
                res.CopyTo(file);
            }
            return dir;
        }
        catch { return null; }
    }

    // A sky, a sun and a hill line.
    static MagickImage Draw(string sky, string sun)
    {
        var img = new MagickImage(sky, 960, 640);
        new Drawables()
            .FillColor(new MagickColor(sun)).Circle(680, 220, 750, 220)
            .FillColor(new MagickColor("#2b2d42"))
            .Polygon(new PointD(0, 640), new PointD(0, 470), new PointD(260, 400), new PointD(520, 480),
                new PointD(760, 380), new PointD(960, 440), new PointD(960, 640))
            .Draw(img);
        return img;
    }
}
