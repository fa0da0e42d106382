using ESCPOS_NET.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrintPOS
{
  /// ZPL II: one label with the image as an ASCII-hex graphic field at the job's X and Y.
  class ZebraPrinter : IPOSPrinter
  {
    public byte[] Print(Job job) => ByteSplicer.Combine(PrintImage(job).ToArray());

    static IEnumerable<byte[]> PrintImage(Job job)
    {
      yield return Encoding.ASCII.GetBytes("^XA\r\n");
      if (job.PixelBitmap is not null)
      {
        var image = job.PixelBitmap;
        // 1 bits print black, the bitmap's default polarity.
        var data = image.SingleBitPixelByteArray;
        var bytesPerRow = (image.Width + 7) / 8;
        yield return Encoding.ASCII.GetBytes(
          $"^FO{job.X},{job.Y}^GFA,{data.Length},{data.Length},{bytesPerRow},{Convert.ToHexString(data)}^FS\r\n");
      }
      yield return Encoding.ASCII.GetBytes("^XZ\r\n");
    }
  }
}
