/*
 * Converts a bitmap into rows of one bit per pixel. Each pixel is reduced to grey and compared
 * with the threshold, and BlackAsZero decides whether dark or light pixels become set bits. Images
 * in any other pixel format are first redrawn onto a 32-bit ARGB copy and converted through that
 * copy.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;

namespace PrintPOS;

/// <summary>
/// https://stackoverflow.com/questions/28991751/printing-images-with-epson-tmt20-thermal-printer
/// </summary>
public class PixelBitmap
{
  public readonly Bitmap Image;
  public bool BlackAsZero = false;
  readonly int Threshold;

  public PixelBitmap(Bitmap image, int threshold = 128, bool blackAsZero = false)
  {
    Image = image;
    Threshold = threshold;
    BlackAsZero = blackAsZero;
  }

  public int Height => Image.Height;
  public int Width => Image.Width;

  public unsafe byte[] SingleBitPixelByteArray
  {
    get
    {
      if (Image.PixelFormat != PixelFormat.Format32bppArgb)
      {
        // Copying the resolution keeps DrawImageUnscaled from rescaling, so the copy has the same
        // pixel grid.
        using var tempImage = new Bitmap(Image.Width, Image.Height, PixelFormat.Format32bppArgb);
        tempImage.SetResolution(Image.HorizontalResolution, Image.VerticalResolution);
        using (var graphics = System.Drawing.Graphics.FromImage(tempImage))
        {
          graphics.DrawImageUnscaled(Image, 0, 0);
        }
        return new PixelBitmap(tempImage, Threshold, BlackAsZero).SingleBitPixelByteArray;
      }

      var w = Image.Width;
      var h = Image.Height;
      var bmpDataSource = Image.LockBits(
        new Rectangle(0, 0, w, h),
        ImageLockMode.ReadOnly, Image.PixelFormat);

      // Rows are padded to whole bytes, so a width of 10 gives 16/8 = 2 bytes per row.
      var dataWidth = ((w + 7) & ~7) / 8;
      var outBuffer = new byte[dataWidth * h];

      var bmpScan0 = (byte*)bmpDataSource.Scan0.ToPointer();

      for (var y = 0; y < Image.Height; ++y)
      {
        var srcRowPtr = bmpScan0 + y * bmpDataSource.Stride;
        var dataRow = y * dataWidth;
        for (var x = 0; x < w; ++x)
        {
          // In memory, 32bppArgb pixels are laid out as blue, green, red, alpha.
          var Bb = *(srcRowPtr++);
          var Gb = *(srcRowPtr++);
          var Rb = *(srcRowPtr++);

          // skip alpha channel
          ++srcRowPtr;

          // The weights sum to 255 and the shift divides by 256, so white maps to 254 and black to
          // 0.
          byte greyVal = (byte)((Rb * 76 + Gb * 151 + Bb * 28) >> 8);

          if (BlackAsZero ? (greyVal > Threshold) : (greyVal <= Threshold))
          {
            // Bits run most significant first, so x = 10 sets mask 0x20 in byte 1 of the row.
            outBuffer[dataRow + x / 8] |= (byte)(0x80 >> (x % 8));
          }
        }
      }
      Image.UnlockBits(bmpDataSource);
      return outBuffer;
    }
  }
}
