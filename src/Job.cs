namespace PrintPOS;

using System.Drawing;
using System.Drawing.Imaging;

/// <summary>
/// A job is a particular business value, from which the physical printing commands
/// are later to be rendered.
/// </summary>
public record Job(
  string PrinterType,

  PixelBitmap? PixelBitmap,
  bool OpenCashDrawer,
  int PartialCut,
  int FullCut,
  int X,
  int Y,
  RotateFlipType Rotate = 0,
  int Threshold = 128,

  string? Settings = null);
