using ImageMagick;

namespace Photoport.Engine;

public static class Converter
{
    public const string TempSuffix = ".photoport.tmp";

    // Floor for a --target search: below this almost any compressable image is
    // unrecognizable, and searching lower only spends time to deliver mud.
    private const int MinTargetQuality = 45;

    // The folder a source's output goes to.
    public static string OutputFolder(string src, ConvertOptions o, string? sourceRoot)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(src)) ?? "";
        switch (o.Place)
        {
            case OutputPlace.SameFolder:
                return dir;
            // A blank custom folder falls through to the default subfolder beside the source.
            case OutputPlace.Custom when !string.IsNullOrWhiteSpace(o.CustomFolder):
            {
                // Keeping the structure means recreating the source folder's tail
                // under the new root - the root itself must never change shape.
                if (o.KeepStructure && !string.IsNullOrEmpty(sourceRoot))
                {
                    // Both end in a separator, so a sibling folder that merely begins with the
                    // root's name is not taken for one inside it.
                    string root = Path.GetFullPath(sourceRoot + Path.DirectorySeparatorChar);
                    // A source outside the root has no tail to recreate and lands directly in the
                    // custom folder.
                    if ((dir + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        string rel = Path.GetRelativePath(root, dir);
                        // A source sitting in the root itself yields ".", and then the custom
                        // folder is used as is.
                        if (rel != ".") return Path.Combine(o.CustomFolder, rel);
                    }
                }
                return o.CustomFolder;
            }
            default:
            {
                // "Converted" backs up a blank name even when the options were never normalized.
                string sub = string.IsNullOrWhiteSpace(o.SubfolderName) ? "Converted" : o.SubfolderName;
                return Path.Combine(dir, sub);
            }
        }
    }

    // The whole contract for one photo: read it, rewrite it, and land the result
    // atomically somewhere that never overwrites anything. Throws on
    // cancellation; every other failure is folded into the result, because one
    // unreadable item must never fail the batch.
    public static ConvertResult Convert(string src, ConvertOptions o, string? sourceRoot,
        int index, int total, CancellationToken ct)
    {
        var res = new ConvertResult { Source = src, State = ItemState.Working };
        // Size is read before anything else so a failure row can still show the input bytes; an
        // unreadable size leaves InBytes at its default.
        try { res.InBytes = new FileInfo(src).Length; } catch { }

        // The part of the work still in question when the question is "why".
        string phase = "ERR_READ";
        string? placeholder = null;
        MagickImage? img = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            img = Decoder.Open(src, full: false);
            DateTime? taken = PhotoInfo.TakenOf(img.GetExifProfile());
            NormalizeColorModel(img);

            // The one legitimate color-profile edit is CMYK->sRGB, and it needs
            // the pixels to be CMYK - so it runs before the resize touches them.
            bool cvt = o.ToSrgb || o.Format is OutFormat.Jpeg or OutFormat.Png;
            if (cvt) res.ColorConverted = Decoder.ToSrgb(img);
            ApplyResize(img, o);
            ApplyMetadata(img, o.Metadata);
            PrepareAlpha(img, o.Format);
            ct.ThrowIfCancellationRequested();

            // From here on a failure is reported as a write problem, since decoding and every
            // pixel edit have already succeeded.
            phase = "ERR_WRITE";
            string folder = OutputFolder(src, o, sourceRoot);
            Directory.CreateDirectory(folder);  // the subfolder is created on demand
            string baseName = NamePattern.Apply(o.NamePattern, src, index, total,
                                                taken, (int)img.Width, (int)img.Height);
            string target = Path.Combine(folder, baseName + Formats.Extension(o.Format));
            if (SamePath(target, src))                       // in-place never overwrites its source
                target = Path.Combine(folder, baseName + " (converted)" + Formats.Extension(o.Format));

            // Pick a name nobody else is streaming to: the check and the claim
            // must not be two test of the same free name.
            lock (NameGate)
            {
                if (File.Exists(target))
                {
                    if (o.OnExisting == Collision.Skip)
                    {
                        res.State = ItemState.Skipped;
                        res.Output = target;
                        return res;
                    }
                    // After a rename the new name is free, so the check below reserves it too.
                    if (o.OnExisting == Collision.Rename) target = UniqueName(target);
                    // Overwrite falls through to the atomic replace below; the
                    // placeholder is only reserved for a name nobody owns yet.
                }
                // Only Overwrite reaches here with an existing target; that file is left as it is
                // and replaced by the move in WriteAtomic.
                if (!File.Exists(target))
                {
                    // A zero-length file claims the name for this item, so a parallel item
                    // checking after the lock sees it as taken.
                    new FileStream(target, FileMode.CreateNew, FileAccess.Write).Dispose();
                    placeholder = target;
                }
            }

            byte[] bytes = Encode(img, o, out bool missed, out bool smaller);
            res.TargetMissed = missed;
            res.Downscaled = smaller;
            ct.ThrowIfCancellationRequested();
            WriteAtomic(target, bytes);
            // The placeholder now holds the real output, so the finally block must not delete it.
            placeholder = null;
            if (o.KeepDates) CopyDates(src, target);

            res.Output = target;
            res.OutBytes = bytes.Length;
            res.State = ItemState.Done;
        }
        catch (OperationCanceledException)
        {
            // The item reads as untouched rather than failed, then the cancellation travels on to
            // stop the batch.
            res.State = ItemState.Waiting;      // never finished == never began
            throw;
        }
        catch (UnauthorizedAccessException e)
        {
            Fail(res, "ERR_ACCESS", e);
        }
        catch (IOException e) when (IsDiskFull(e))
        {
            Fail(res, "ERR_SPACE", e);
        }
        catch (Exception e)
        {
            Fail(res, phase, e);
        }
        finally
        {
            img?.Dispose();
            // Runs on cancellation and failure alike, so a claimed name never stays behind as an
            // empty file.
            if (placeholder != null) TryDelete(placeholder);
        }
        return res;
    }

    private static void Fail(ConvertResult res, string key, Exception ex)
    {
        res.State = ItemState.Failed;
        res.ErrorKey = key;
        // One line of why - never the managed trace, never a path the user
        // didn't already see in the row.
        string text = ex.Message ?? "";
        // For "a\nb" this keeps "a"; a message that starts with a line break is kept whole and
        // then trimmed.
        int nl = text.IndexOfAny(['\r', '\n']);
        res.ErrorDetail = (nl > 0 ? text[..nl] : text).Trim();
    }

    // A CMYK source leaves as sRGB: the pixels are converted when a color
    // profile is there; otherwise sRGB is declared without touching a byte.
    // A failed conversion falls back to the declaration as well.
    private static void NormalizeColorModel(MagickImage img)
    {
        if (img.ColorSpace != ColorSpace.CMYK) return;
        try
        {
            if (img.GetColorProfile() != null)
                img.TransformColorSpace(ColorProfiles.SRGB);
            else
                img.ColorSpace = ColorSpace.sRGB;
        }
        catch
        {
            img.ColorSpace = ColorSpace.sRGB;
        }
    }

    // Aspect preserved, except for Percent with both edges scaled alike. Long
    // edge and fit only shrink (Magick's Greater geometry flag is the "only if
    // bigger" comparison - it never upscales).
    public static void ApplyResize(MagickImage img, ConvertOptions o)
    {
        switch (o.Resize)
        {
            case ResizeMode.LongEdge:
                // Resizing only when the long edge is over the limit skips a needless resample of
                // images that already fit.
                if (Math.Max(img.Width, img.Height) > o.LongEdge)
                    img.Resize(new MagickGeometry((uint)o.LongEdge, (uint)o.LongEdge) { Greater = true });
                break;
            case ResizeMode.Percent:
                if (o.Percent != 100)
                {
                    // Example: a 3000x2000 image at 33% becomes 990x660; the Max keeps a tiny
                    // image from reaching zero pixels.
                    uint w = (uint)Math.Max(1, Math.Round(img.Width * o.Percent / 100.0));
                    uint h = (uint)Math.Max(1, Math.Round(img.Height * o.Percent / 100.0));
                    img.Resize(new MagickGeometry(w, h) { IgnoreAspectRatio = true });
                }
                break;
            case ResizeMode.Fit:
                // A 400px photo stays 400px; a larger one becomes at most the
                // given box.
                if (img.Width > o.FitWidth || img.Height > o.FitHeight)
                    img.Resize(new MagickGeometry((uint)o.FitWidth, (uint)o.FitHeight) { Greater = true });
                break;
        }
    }

    // Reset orientation always - the rotation has been baked into pixels, so
    // keeping the flag would rotate the output a second time.
    public static void ApplyMetadata(MagickImage img, MetaMode mode)
    {
        if (mode == MetaMode.RemoveAll)
        {
            // Strip() takes the ICC profile with everything else, and a profile
            // decides what the colors mean - so one that was there is put back.
            IColorProfile? profile = img.GetColorProfile();
            img.Strip();
            // Only the color profile comes back; every other profile and the EXIF stay removed.
            if (profile != null) img.SetProfile(profile);
            return;
        }
        var exif = img.GetExifProfile();
        if (exif != null)
        {
            // 1 is the EXIF value for upright.
            exif.SetValue(ExifTag.Orientation, (ushort)1);
            exif.RemoveThumbnail();                          // it predates our crop/resize
            if (mode == MetaMode.RemoveLocation)
                foreach (var tag in GpsTags) exif.RemoveValue(tag);
            img.SetProfile(exif);
        }
        if (mode == MetaMode.RemoveLocation)
        {
            // Coordinates can also live outside EXIF: in XMP, IPTC and the
            // Photoshop resource block.
            img.RemoveProfile("xmp");
            img.RemoveProfile("iptc");
            img.RemoveProfile("8bim");
        }
    }

    private static readonly ExifTag[] GpsTags =
    [
        ExifTag.GPSVersionID, ExifTag.GPSLatitudeRef, ExifTag.GPSLatitude,
        ExifTag.GPSLongitudeRef, ExifTag.GPSLongitude, ExifTag.GPSAltitudeRef,
        ExifTag.GPSAltitude, ExifTag.GPSTimestamp, ExifTag.GPSSatellites,
        ExifTag.GPSStatus, ExifTag.GPSMeasureMode, ExifTag.GPSDOP,
        ExifTag.GPSSpeedRef, ExifTag.GPSSpeed, ExifTag.GPSTrackRef, ExifTag.GPSTrack,
        ExifTag.GPSImgDirectionRef, ExifTag.GPSImgDirection, ExifTag.GPSMapDatum,
        ExifTag.GPSDestLatitudeRef, ExifTag.GPSDestLatitude, ExifTag.GPSDestLongitudeRef,
        ExifTag.GPSDestLongitude, ExifTag.GPSDestBearingRef, ExifTag.GPSDestBearing,
        ExifTag.GPSDestDistanceRef, ExifTag.GPSDestDistance, ExifTag.GPSProcessingMethod,
        ExifTag.GPSAreaInformation, ExifTag.GPSDateStamp, ExifTag.GPSDifferential,
    ];

    // A format with no alpha channel cannot carry transparency: flatten onto
    // white before the transparent pixels turn into a dark ring.
    private static void PrepareAlpha(MagickImage img, OutFormat f)
    {
        if (!img.HasAlpha || Formats.KeepsAlpha(f)) return;
        img.BackgroundColor = MagickColors.White;
        // Transparent pixels now carry white, so dropping the channel leaves no dark fringe.
        img.Alpha(AlphaOption.Remove);
        img.Alpha(AlphaOption.Off);       // Remove blends onto the background, Off drops the channel
    }

    // For callers that don't need to know whether the image was shrunk.
    public static byte[] Encode(MagickImage img, ConvertOptions o, out bool targetMissed)
        => Encode(img, o, out targetMissed, out _);

    // --target is a promise. When quality on the full-size image cannot reach
    // it, the image itself steps smaller and the quality search runs again.
    public static byte[] Encode(MagickImage img, ConvertOptions o, out bool targetMissed, out bool downscaled)
    {
        targetMissed = false;
        downscaled = false;
        // Clamped here as well so options that skipped Normalized still give a valid quality.
        int quality = Math.Clamp(o.Quality, 1, 100);
        // PDF is left out because its writer takes quality directly, so the size search runs only
        // for image formats with a quality setting.
        if (o.TargetKb > 0 && Formats.HasQuality(o.Format) && o.Format != OutFormat.Pdf)
        {
            long limit = (long)o.TargetKb * 1024;

            byte[] best = FitQuality(img, o.Format, quality, limit, out bool fits);
            if (fits) return best;

            // Every next step keeps 80% of the linear size, at most 16 steps and
            // never below a long edge of 320 px.
            using var work = (MagickImage)img.Clone();
            // Example: a 4000 px long edge goes 3200, 2560, 2048 and so on until it is no longer
            // over 320 or 16 steps are spent.
            for (int step = 0; step < 16 && Math.Max(work.Width, work.Height) > 320; step++)
            {
                work.Resize(new Percentage(80));
                best = FitQuality(work, o.Format, quality, limit, out fits);
                if (fits) { downscaled = true; return best; }
            }
            targetMissed = true;    // even the smallest reasonable size is over budget
            return best;
        }
        return EncodeAt(img, o.Format, quality);
    }

    // The best quality that reaches the size, or - when even quality 45 cannot
    // - the smallest one produced along the way, flagged rather than silently
    // ignored.
    private static byte[] FitQuality(MagickImage img, OutFormat f, int quality, long limit, out bool fits)
    {
        byte[] full = EncodeAt(img, f, quality);
        if (full.Length <= limit) { fits = true; return full; }

        // The search covers only qualities below the requested one, since the requested quality
        // was already tried and was too large.
        int lo = MinTargetQuality, hi = quality - 1;
        byte[]? fit = null, smallest = null;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            byte[] data = EncodeAt(img, f, mid);
            // A size that fits moves the search upward, so the last fit found is the highest
            // quality that fits.
            if (data.Length <= limit) { fit = data; lo = mid + 1; }
            else { smallest = data; hi = mid - 1; }
        }
        fits = fit != null;
        // With nothing under the limit, smallest is the lowest quality tried, which is the
        // smallest output the search produced.
        return fit ?? smallest ?? full;
    }

    // One encode at quality q, each format with its own settings. The input is
    // cloned so a search can requantize freely.
    private static byte[] EncodeAt(MagickImage img, OutFormat f, int q)
    {
        using var work = (MagickImage)img.Clone();
        switch (f)
        {
            case OutFormat.Jpeg:
                work.Quality = (uint)q;
                // At q of 90 or more chroma stays at full resolution; below it, halved chroma
                // saves size where it is hardest to see.
                work.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor", q >= 90 ? "4:4:4" : "4:2:0");
                work.Settings.SetDefine(MagickFormat.Jpeg, "optimize-coding", "true");
                break;
            case OutFormat.Png:
                work.Settings.SetDefine(MagickFormat.Png, "compression-level", "6");
                break;
            case OutFormat.Webp:
                work.Quality = (uint)q;
                // q=100 means lossless pixels.
                if (q >= 100) work.Settings.SetDefine(MagickFormat.WebP, "lossless", "true");
                work.Settings.SetDefine(MagickFormat.WebP, "method", "4");
                break;
            case OutFormat.Avif:
                work.Quality = (uint)q;
                work.Settings.SetDefine(MagickFormat.Heic, "speed", "7");
                break;
            case OutFormat.Tiff:
                work.Settings.Compression = CompressionMethod.LZW;
                break;
            case OutFormat.Gif:
                work.Quantize(new QuantizeSettings { Colors = 256, DitherMethod = DitherMethod.FloydSteinberg });
                break;
            case OutFormat.Pdf:
                return PdfWriter.Single(work, q);
        }
        return work.ToByteArray(Formats.Magick(f));
    }

    // The temp file is settled at the target's TempSuffix sibling - invisible to
    // the scan and to every collision count - and File.Move replaces the
    // placeholder as an atomic NTFS rename.
    public static void WriteAtomic(string target, byte[] data)
    {
        // The temp sits in the same folder, which keeps the move a rename on one volume.
        string temp = target + TempSuffix;
        try
        {
            File.WriteAllBytes(temp, data);
            // overwrite:true also kills the 0-byte placeholder Convert reserved
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            // A half-written temp is not left beside the target.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    // Creation and last-write time follow the source; failures are ignored.
    public static void CopyDates(string src, string target)
    {
        try
        {
            File.SetCreationTime(target, File.GetCreationTime(src));
            File.SetLastWriteTime(target, File.GetLastWriteTime(src));
        }
        catch { }
    }

    // "a (2).jpg", incrementing while that path is taken - never over an
    // existing file.
    public static string UniqueName(string path)
    {
        string dir = Path.GetDirectoryName(path) ?? "";
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // Up to 99,998 numbered names are tried; past that a GUID suffix ends the search.
        for (int n = 2; n < 100_000; n++)
        {
            string c = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(c)) return c;
        }
        return Path.Combine(dir, $"{stem} ({Guid.NewGuid():N}){ext}");
    }

    // Separator flavors compared away; no FS access, so junctions cannot change
    // the verdict.
    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static bool IsDiskFull(IOException ex)
    {
        // The low 16 bits of the HResult carry the Win32 error code that the two values are
        // checked against.
        int code = ex.HResult & 0xFFFF;
        return code is 0x27 or 0x70;        // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL
    }

    // A placeholder that recorded real bytes is evidence - never delete those.
    private static void TryDelete(string path)
    {
        try
        {
            // Only an empty file is removed, so a name that meanwhile holds real bytes is left
            // alone.
            if (File.Exists(path) && new FileInfo(path).Length == 0) File.Delete(path);
        }
        catch { }
    }

    // The existence check and the placeholder claim in Convert must be one
    // atomic step, also when items are converted in parallel.
    private static readonly object NameGate = new();
}
