/*
 * Turns image bytes, a bitmap or a file into a JPEG thumbnail whose longer side is at most maxSide
 * pixels. It also turns JPEG bytes back into a frozen BitmapImage. Every MakeThumb overload ends
 * in Encode.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Torvetia.Services;

/// <summary>
/// Миниатюры картинок номенклатуры: уменьшенная копия не больше 256 пикселей по большей
/// стороне в JPEG.
/// </summary>
public static class ImageTools
{
    public const int MaxSide = 256;

    /// <summary>Байты исходной картинки → JPEG ≤ maxSide пикселей. Пустой вход - null.</summary>
    public static byte[]? MakeThumb(byte[]? source, int maxSide = MaxSide, int quality = 82)
    {
        if (source is null || source.Length == 0) return null;
        using var input = new MemoryStream(source);
        // OnLoad decodes the whole image while the stream is open, so disposing the stream
        // afterwards is fine. Only the first frame is used.
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        return MakeThumb(decoder.Frames[0], maxSide, quality);
    }

    public static byte[]? MakeThumb(BitmapSource? bmp, int maxSide = MaxSide, int quality = 82)
        => bmp is null ? null : Encode(bmp, maxSide, quality);

    /// <summary>
    /// File read errors and decode errors reach the caller as exceptions, not as null.
    /// </summary>
    public static byte[]? MakeThumbFromFile(string path, int maxSide = MaxSide)
        => MakeThumb(File.ReadAllBytes(path), maxSide);

    private static byte[] Encode(BitmapSource src, int maxSide, int quality)
    {
        // For example, 1024×512 with maxSide 256 gives scale 0.25, so the result is 256×128. A
        // 200×100 image keeps scale 1 and is not resized.
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(src.PixelWidth, src.PixelHeight));
        BitmapSource img = src;
        if (scale < 1.0)
        {
            var scaled = new TransformedBitmap(src, new ScaleTransform(scale, scale));
            scaled.Freeze();
            img = scaled;
        }
        // JPEG: без α-канала.
        var flat = new FormatConvertedBitmap(img, PixelFormats.Bgr24, null, 0);
        flat.Freeze();
        var enc = new JpegBitmapEncoder { QualityLevel = quality };
        enc.Frames.Add(BitmapFrame.Create(flat));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>JPEG в байтах → BitmapImage, готовый к WPF Image.</summary>
    public static BitmapImage? ToBitmap(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;
        var img = new BitmapImage();
        using var ms = new MemoryStream(bytes);
        img.BeginInit();
        // OnLoad reads the stream during EndInit, so it can be disposed afterwards, and Freeze
        // lets other threads use the image.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }
}
