/*
 * Turns a job plus an optional image into printer bytes. It picks the printer implementation from
 * the job's exact type string and rotates the image in place. It then thresholds the image into a
 * PixelBitmap and hands the printer a copy of the job carrying that bitmap.
 */
using ESCPOS_NET.Emitters;
using System;
using System.Drawing;
using System.IO;

namespace PrintPOS;

public static class JobPrinter
{
  public static byte[] RenderImage(Job job, byte[] imageBytes)
  {
    using var stream = new MemoryStream(imageBytes);
    // If the decoded image is not a Bitmap, this is null and the job is rendered without an image.
    using var image = Bitmap.FromStream(stream) as Bitmap;
    return RenderImage(job, image);
  }

  public static byte[] RenderImage(Job job, Bitmap? image)
  {
    if (job is null) throw new ArgumentNullException(nameof(job));

    IPOSPrinter printer = job.PrinterType switch
    {
      "epson" => new EpsonPrinter(),
      "zebra" => new ZebraPrinter(),
      "fbpl" => new FBPLPrinter(),
      "brotherql" => new BrotherQLPrinter(),
      _ => throw new Exception("missing/unknown printer type in job, should be epson, zebra, fbpl or brotherql"),
    };

    if (job.Rotate is not RotateFlipType.RotateNoneFlipNone)
    {
      image?.RotateFlip(job.Rotate);
    }
    var map = image is not null ? new PixelBitmap(image, job.Threshold, false) : null;
    return printer.Print(job with { PixelBitmap = map });
  }
}
