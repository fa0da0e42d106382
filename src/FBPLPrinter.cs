/*
 * Renders a job as FBPL text commands with the image embedded as raw bitmap data. PrintImage fills
 * a StringBuilder and yields three chunks: first the label setup and the BITMAP header, then the
 * packed pixel bytes, then the closing line break and PRINT. Print concatenates them. The label
 * size and gap are fixed here and are not taken from the job.
 */
using ESCPOS_NET.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PrintPOS
{
  /// <summary>
  /// Printer settings for FBPL
  /// </summary>
  /// <param name="LabelWidth">e.g. 29.6mm</param>
  /// <param name="LabelHeight">e.g. 22.0mm</param>
  /// <param name="GapSize">e.g. 2.9mm</param>
  /// <param name="DetectMode">e.g. DETECT_G_GAP</param>
  record FBPLSettings(
      string LabelWidth,
      string LabelHeight,
      string GapSize,
      string DetectMode);

  /// https://reseller.cwa.cloud/apj/cwalinxbarcode.help/fcmdRaw_printerdatastream.htm
  /// 
  /// https://reseller.cwa.cloud/apj/cwalinxbarcode.help/fcmdFBPL_AllCmds.htm
  class FBPLPrinter : IPOSPrinter
  {
    public FBPLSettings Configure(FBPLSettings settings) => settings;

    public byte[] Print(Job job) => ByteSplicer.Combine(PrintImage(job).ToArray());

    /// <summary>
    /// Rounds up to whole bytes at one bit per pixel, so a 100-pixel width gives (100+7)/8 = 13.
    /// </summary>
    static int BytesPerRow(int width) => (width + 7) / 8;

    /// <summary>
    /// Adds 0.5 before truncating, which rounds to the nearest dot: 22 mm at 203 dpi is 175.83,
    /// giving 176.
    /// </summary>
    static int GetPixelsForResolution(decimal widthInMm, int resolutionDpi = 203) =>
      
      (int)(((widthInMm / 25.4M) * resolutionDpi) + 0.5M);

    static IEnumerable<byte[]> PrintImage(Job job)
    {
      var image = job.PixelBitmap;
      // Flips the bit polarity on the job's own PixelBitmap object, so set bits mark light pixels
      // in the data sent here.
      image.BlackAsZero = !image.BlackAsZero;

      var code = new StringBuilder();

      void CodeLine(string cmd)
      {
        code.Append(cmd);
        code.Append("\r\n");
      }

      // Clearing after each emit keeps every yielded chunk limited to the text added since the
      // previous one.
      byte[] CodeEmit()
      {
        var bytes = Encoding.UTF8.GetBytes(code.ToString());
        code.Clear();
        return bytes;
      }

      UnitValue width = UnitValue.Mm(22M);
      UnitValue height = UnitValue.Mm(15M);
      UnitValue gap = UnitValue.Mm(4M);
      CodeLine($"SIZE {width}, {height}");
      CodeLine($"GAP {gap}, 0");
      CodeLine("DIRECTION 1"); //1 = 0° normal, 3 = 180° rotated
      CodeLine("CLS");

      var x = 0;
      var y = 0;
      var w = BytesPerRow(image.Width);
      var m = 0; //mode: 0/OVERWRITE is fine
      // This is appended without a line break because the raw bitmap bytes must follow the
      // trailing comma directly. The CodeLine("") below then ends the data.
      code.Append($"BITMAP {x},{y},{w},{image.Height},{m},");
      yield return CodeEmit();

      yield return image.SingleBitPixelByteArray;

      CodeLine("");
      CodeLine("PRINT 1,1");
      yield return CodeEmit();
    }

    enum Unit
    {
      dot,
      mm,
      inch,
    }

    struct UnitValue
    {
      Unit Unit;
      decimal Value;

      public static UnitValue Dot(decimal value) => new UnitValue { Unit = Unit.dot, Value = value };
      public static UnitValue Mm(decimal value) => new UnitValue { Unit = Unit.mm, Value = value };
      public static UnitValue Inch(decimal value) => new UnitValue { Unit = Unit.inch, Value = value };

      public override string ToString()
      {
        // Invariant culture keeps the decimal point a period on any locale, so 29.6 mm is written
        // as "29.6 mm". Inch values are written as a bare number.
        var value = Value.ToString(CultureInfo.InvariantCulture);
        return Unit switch
        {
          Unit.dot => value + " dot",
          Unit.mm => value + " mm",
          Unit.inch => value,
          _ => throw new Exception("unknown unit"),
        };
      }
    }
  }
}
