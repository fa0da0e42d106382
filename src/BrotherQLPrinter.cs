using ESCPOS_NET.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrintPOS
{
  /// Brother QL raster mode for printers with a 720-dot head (QL-500/700/800 series).
  class BrotherQLPrinter : IPOSPrinter
  {
    const byte ESC = 0x1B;
    const int LineBytes = 90;
    const int LineDots = LineBytes * 8;

    public byte[] Print(Job job) => ByteSplicer.Combine(PrintImage(job).ToArray());

    static IEnumerable<byte[]> PrintImage(Job job)
    {
      var image = job.PixelBitmap;
      var height = image?.Height ?? 0;

      // Invalidate, initialize, switch to raster mode.
      yield return new byte[200];
      yield return new byte[] { ESC, (byte)'@' };
      yield return new byte[] { ESC, (byte)'i', (byte)'a', 1 };

      // Print information: only the number of raster lines is set, and it needs no valid flag.
      yield return new byte[]
      {
        ESC, (byte)'i', (byte)'z', 0, 0, 0, 0,
        (byte)height, (byte)(height >> 8), (byte)(height >> 16), (byte)(height >> 24), 0, 0,
      };

      // A negative value means no cut, as for the Epson type.
      if (job.PartialCut >= 0 || job.FullCut >= 0)
      {
        yield return new byte[] { ESC, (byte)'i', (byte)'M', 0x40 };
        yield return new byte[] { ESC, (byte)'i', (byte)'A', 1 };
        yield return new byte[] { ESC, (byte)'i', (byte)'K', 0x08 };
      }

      // No compression.
      yield return new byte[] { (byte)'M', 0 };

      if (image is not null)
      {
        var data = image.SingleBitPixelByteArray;
        var bytesPerRow = (image.Width + 7) / 8;
        // A row wider than the head is cut at the line's edge.
        var dots = Math.Min(image.Width, LineDots);
        for (var y = 0; y < height; ++y)
        {
          var line = new byte[3 + LineBytes];
          line[0] = (byte)'g';
          line[2] = LineBytes;
          for (var x = 0; x < dots; ++x)
          {
            if ((data[y * bytesPerRow + x / 8] & (0x80 >> (x % 8))) != 0)
            {
              // Mirrored left to right, as the head expects.
              var dot = dots - 1 - x;
              line[3 + dot / 8] |= (byte)(0x80 >> (dot % 8));
            }
          }
          yield return line;
        }
      }

      // Print with feeding.
      yield return new byte[] { 0x1A };
    }
  }
}
