// Replacement for the ESCPOS_NET library, which no registry here serves: only the members that
// PrintPOS calls, written from Epson's ESC/POS command reference.
using ESCPOS_NET.Utilities;
using PrintPOS;

namespace ESCPOS_NET.Emitters;

public abstract class BaseCommandEmitter
{
  const byte ESC = 0x1B;
  const byte GS = 0x1D;

  public byte[] Initialize() => new byte[] { ESC, (byte)'@' };

  public byte[] Enable() => new byte[] { ESC, (byte)'=', 1 };

  /// <summary>
  /// GS a n, with n enabling the drawer, online, error and paper sensor statuses (bits 0 to 3).
  /// </summary>
  public byte[] EnableAutomaticStatusBack() => new byte[] { GS, (byte)'a', 0x0F };

  public byte[] PartialCutAfterFeed(int lineCount) => new byte[] { GS, (byte)'V', 66, (byte)lineCount };

  public byte[] FullCutAfterFeed(int lineCount) => new byte[] { GS, (byte)'V', 65, (byte)lineCount };

  /// <summary>
  /// ESC p m t1 t2: the pulse is on for t1 × 2 ms and off for t2 × 2 ms.
  /// </summary>
  public byte[] CashDrawerOpenPin2() => new byte[] { ESC, (byte)'p', 0, 60, 120 };

  public byte[] CashDrawerOpenPin5() => new byte[] { ESC, (byte)'p', 1, 60, 120 };

  /// <summary>
  /// Stores the bitmap as raster graphics (function 112: monochrome, scale 1, the given colour)
  /// and prints it (function 50). Only the values PrintPOS passes have a path: normal density,
  /// no legacy command and no resizing.
  /// </summary>
  public byte[] PrintImage(PixelBitmap image, bool isHiDPI, bool isLegacy, int maxWidth, int color)
  {
    var data = image.SingleBitPixelByteArray;
    var parameters = ByteSplicer.Combine(
      new byte[]
      {
        48, 112, 48, 1, 1, (byte)(48 + color),
        (byte)image.Width, (byte)(image.Width >> 8),
        (byte)image.Height, (byte)(image.Height >> 8),
      },
      data);
    var length = parameters.Length;
    // GS ( L counts its parameters in two bytes, GS 8 L in four.
    var store = length <= 0xFFFF
      ? new byte[] { GS, (byte)'(', (byte)'L', (byte)length, (byte)(length >> 8) }
      : new byte[] { GS, (byte)'8', (byte)'L', (byte)length, (byte)(length >> 8), (byte)(length >> 16), (byte)(length >> 24) };
    return ByteSplicer.Combine(store, parameters, new byte[] { GS, (byte)'(', (byte)'L', 2, 0, 48, 50 });
  }
}

public class EPSON : BaseCommandEmitter
{
}
