using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PrintPOS.Tests;

/// <summary>
/// One test a job of shared/JOBS.md, run as a user runs it, then the rules the jobs rest on.
/// </summary>
public class JobTests
{
  /// <summary>
  /// With 11 dots a row needs (11 + 7) / 8 = 2 bytes and 5 padding bits, so row rounding is
  /// exercised.
  /// </summary>
  const int W = 11, H = 5;
  /// <summary>
  /// ESC @ then ESC = 1, the bytes of Initialize and Enable; every Epson rendering is expected to
  /// start with them.
  /// </summary>
  static readonly byte[] Setup = { 0x1B, 0x40, 0x1B, 0x3D, 1 };

  /// <summary>
  /// xUnit builds a new instance for each test, so each test gets its own folder.
  /// </summary>
  readonly string Dir = Directory.CreateTempSubdirectory("printpos").FullName;

  /// <summary>
  /// Asymmetric, so a wrong turn or mirror shows.
  /// </summary>
  static bool Black(int x, int y) => (x * 3 + y * 5) % 7 < 3;

  static Bitmap Draw(int w, int h, Func<int, int, Color> color)
  {
    var image = new Bitmap(w, h, PixelFormat.Format32bppArgb);
    for (var y = 0; y < h; ++y)
      for (var x = 0; x < w; ++x)
        image.SetPixel(x, y, color(x, y));
    return image;
  }

  static Bitmap Picture() => Draw(W, H, (x, y) => Black(x, y) ? Color.Black : Color.White);

  string Save(Bitmap image, string name = "logo.png")
  {
    var path = Path.Combine(Dir, name);
    // The bitmap is disposed once saved, so each caller passes a fresh one.
    using (image) image.Save(path, ImageFormat.Png);
    return path;
  }

  static void Run(params string[] args)
  {
    try
    {
      // The args array is the entry point's single parameter, hence the wrapping object array.
      typeof(JobPrinter).Assembly.EntryPoint!.Invoke(null, new object[] { args });
    }
    catch (TargetInvocationException e)
    {
      // Unwrapping lets Assert.Throws<Exception> match the program's own exception type and
      // message.
      throw e.InnerException!;
    }
  }

  byte[] RunToFile(params string[] args)
  {
    var output = Path.Combine(Dir, "out.bin");
    Run(args.Append("output=" + output).ToArray());
    return File.ReadAllBytes(output);
  }

  /// <summary>
  /// Cuts default to -1, meaning no cut; X and Y are 0.
  /// </summary>
  static Job NewJob(string type, int partialCut = -1, int fullCut = -1) =>
    new Job(type, null, false, partialCut, fullCut, 0, 0);

  /// <summary>
  /// Compares rows of bits, most significant first, with the expected picture.
  /// </summary>
  static void AssertPicture(Func<int, int, bool> black, int w, int h, byte[] data, int offset, int bytesPerRow, bool blackAsZero = false)
  {
    for (var y = 0; y < h; ++y)
      for (var x = 0; x < w; ++x)
      {
        var bit = (data[offset + y * bytesPerRow + x / 8] & (0x80 >> (x % 8))) != 0;
        // With blackAsZero the comparison flips, so a 0 bit must be a black pixel.
        Assert.True((bit != blackAsZero) == black(x, y), $"pixel {x},{y}");
      }
  }

  /// <summary>
  /// Decodes the store (GS ( L, function 112) and print (function 50) commands; returns where they end.
  /// </summary>
  static int AssertEpsonImage(byte[] output, int start, Func<int, int, bool> black, int w, int h)
  {
    var bytesPerRow = (w + 7) / 8;
    // The 10 parameter bytes before the data plus the rows; for 11×5 that is 10 + 2 × 5 = 20.
    var length = 10 + bytesPerRow * h;
    Assert.Equal(
      new byte[] { 0x1D, 0x28, 0x4C, (byte)length, (byte)(length >> 8), 48, 112, 48, 1, 1, 49, (byte)w, (byte)(w >> 8), (byte)h, (byte)(h >> 8) },
      output[start..(start + 15)]);
    AssertPicture(black, w, h, output, start + 15, bytesPerRow);
    // Skips the 5-byte GS ( L header and its parameters, then expects the 7-byte print command.
    var end = start + 5 + length;
    Assert.Equal(new byte[] { 0x1D, 0x28, 0x4C, 2, 0, 48, 50 }, output[end..(end + 7)]);
    return end + 7;
  }

  static void AssertDrawerPulses(byte[] output, int start)
  {
    // Four pulses of 5 bytes each must end the output.
    Assert.Equal(start + 20, output.Length);
    // Pin 2 (m = 0) twice, then pin 5 (m = 1) twice.
    for (var pulse = 0; pulse < 4; ++pulse)
    {
      // pulse / 2 gives m = 0, 0, 1, 1; the two timing bytes aren't checked.
      Assert.Equal(new byte[] { 0x1B, 0x70, (byte)(pulse / 2) }, output[(start + pulse * 5)..(start + pulse * 5 + 3)]);
    }
  }

  [Fact]
  public void EpsonPrintsPictureThenPartialCutThenDrawer()
  {
    var output = RunToFile("input=" + Save(Picture()), "type=epson", "partialCut=3", "fullCut=1", "openCashDrawer");
    Assert.Equal(Setup, output[..5]);
    var end = AssertEpsonImage(output, 5, Black, W, H);
    // Both cuts were asked for, yet only the partial cut GS V 66 3 is expected.
    Assert.Equal(new byte[] { 0x1D, 0x56, 66, 3 }, output[end..(end + 4)]);
    AssertDrawerPulses(output, end + 4);
  }

  [Theory]
  [InlineData(-1, 1, new byte[] { 0x1D, 0x56, 65, 1 })]
  [InlineData(-1, -1, new byte[0])]
  public void EpsonCutsOnlyWhenAsked(int partialCut, int fullCut, byte[] cut) =>
    Assert.Equal(Setup.Concat(cut), JobPrinter.RenderImage(NewJob("epson", partialCut, fullCut), image: null));

  [Fact]
  public void ZebraLabelHoldsPictureAtXY()
  {
    var text = Encoding.ASCII.GetString(RunToFile("input=" + Save(Picture()), "type=zebra", "x=10", "y=20"));
    // The backreference requires both byte counts to be equal, and 2 is the bytes per row for 11
    // dots.
    var match = Regex.Match(text, @"^\^XA\s*\^FO10,20\^GFA,(\d+),\1,2,([0-9A-F]+)\^FS\s*\^XZ\s*$");
    Assert.True(match.Success, text);
    var data = Convert.FromHexString(match.Groups[2].Value);
    Assert.Equal(int.Parse(match.Groups[1].Value), data.Length);
    AssertPicture(Black, W, H, data, 0, 2);
  }

  [Fact]
  public void FbplLabelHoldsPictureWithBlackAsZero()
  {
    var output = RunToFile("input=" + Save(Picture()), "type=fbpl");
    var header = "SIZE 22 mm, 15 mm\r\nGAP 4 mm, 0\r\nDIRECTION 1\r\nCLS\r\nBITMAP 0,0,2,5,0,";
    Assert.Equal(header, Encoding.ASCII.GetString(output, 0, header.Length));
    AssertPicture(Black, W, H, output, header.Length, 2, blackAsZero: true);
    // Exactly 2 × H data bytes sit between the header and the PRINT command.
    Assert.Equal("\r\nPRINT 1,1\r\n", Encoding.ASCII.GetString(output[(header.Length + 2 * H)..]));
  }

  [Fact]
  public void BrotherQLSendsMirroredRasterLinesAndCut()
  {
    // Builds the expected prefix: 200 zero bytes, initialize, raster mode, print information with
    // the line count in its low byte, any cut commands, then no compression.
    static byte[] Start(int lines, params byte[] cut) => new byte[200]
      .Concat(new byte[] { 0x1B, 0x40, 0x1B, 0x69, 0x61, 1, 0x1B, 0x69, 0x7A, 0, 0, 0, 0, (byte)lines, 0, 0, 0, 0, 0 })
      .Concat(cut).Concat(new byte[] { 0x4D, 0 }).ToArray();

    using var image = Picture();
    var output = JobPrinter.RenderImage(NewJob("brotherql", fullCut: 0), image);
    // fullCut 0 counts as a cut because only negative values disable it.
    var start = Start(H, 0x1B, 0x69, 0x4D, 0x40, 0x1B, 0x69, 0x41, 1, 0x1B, 0x69, 0x4B, 8);
    Assert.Equal(start, output[..start.Length]);
    // Drops the final 0x1A print byte, leaving only the 'g' raster lines.
    var lines = output[start.Length..^1];
    Assert.Equal(H * 93, lines.Length);
    for (var y = 0; y < H; ++y)
    {
      Assert.Equal(new byte[] { 0x67, 0, 0x5A }, lines[(y * 93)..(y * 93 + 3)]);
    }
    // All 720 dots are checked: dots = min(11, 720) = 11, so dot x shows source pixel 10 - x and
    // dots 11 to 719 stay blank.
    AssertPicture((x, y) => x < W && Black(W - 1 - x, y), 720, H, lines, 3, 93);
    Assert.Equal(0x1A, output[^1]);

    // Without an image there are zero raster lines, no cut commands, only the prefix and the print
    // byte.
    Assert.Equal(Start(0).Append((byte)0x1A), JobPrinter.RenderImage(NewJob("brotherql"), image: null));
  }

  [Theory]
  [InlineData("90")]
  [InlineData("-90")]
  [InlineData("180")]
  [InlineData("rotate90flipx")]
  public void RotationTurnsPictureBeforeRendering(string rotate)
  {
    // Maps each pixel of the turned picture back to its source pixel; "90" turns clockwise, taking
    // source (y, H - 1 - x).
    Func<int, int, bool> black = rotate switch
    {
      "90" => (x, y) => Black(y, H - 1 - x),
      "-90" => (x, y) => Black(W - 1 - y, x),
      "180" => (x, y) => Black(W - 1 - x, H - 1 - y),
      _ => (x, y) => Black(y, x),
    };
    // Width and height swap for every case but 180.
    var (w, h) = rotate == "180" ? (W, H) : (H, W);
    AssertEpsonImage(RunToFile("input=" + Save(Picture()), "rotate=" + rotate), 5, black, w, h);
  }

  [Theory]
  [InlineData("45")]
  [InlineData("sideways")]
  public void BadRotationFails(string rotate) =>
    Assert.Equal(
      $"invalid rotation {rotate} given",
      Assert.Throws<Exception>(() => RunToFile("input=" + Save(Picture()), "rotate=" + rotate)).Message);

  [Theory]
  [InlineData(99, 0x80)]
  [InlineData(98, 0)]
  public void ThresholdPrintsGreyAtOrUnder(int threshold, int bit)
  {
    // RGB 100 weighs in as grey 99.
    var path = Save(Draw(1, 1, (x, y) => Color.FromArgb(100, 100, 100)));
    // Index 5 + 15 skips Setup and the 15 header bytes; its top bit is the single pixel.
    Assert.Equal(bit, RunToFile("input=" + path, "threshold=" + threshold)[5 + 15]);
  }

  [Fact]
  public void DrawerAloneSendsSetupAndPulses()
  {
    // Names match ignoring case, and no input is needed to open the drawer.
    var output = RunToFile("opencashdrawer");
    Assert.Equal(Setup, output[..5]);
    AssertDrawerPulses(output, 5);
  }

  [Fact]
  public void RawFilePassesThroughUnchanged()
  {
    var path = Path.Combine(Dir, "ticket.prn");
    File.WriteAllBytes(path, new byte[] { 0x1B, 0x40, 0, 0xFF, (byte)'A' });
    // Bytes that aren't an image are sent as they are, despite rotation, cut and drawer words.
    Assert.Equal(File.ReadAllBytes(path), RunToFile("input=" + path, "rotate=90", "partialCut=1", "openCashDrawer"));
  }

  [Fact]
  public async Task TcpSendsRenderedBytesToListener()
  {
    // Port 0 lets the system choose a free port.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    var received = Task.Run(() =>
    {
      using var client = listener.AcceptTcpClient();
      var bytes = new MemoryStream();
      // CopyTo returns once the program closes the connection.
      client.GetStream().CopyTo(bytes);
      return bytes.ToArray();
    });
    var input = Save(Picture());
    Run("input=" + input, "tcp=127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
    // Bounds the wait so a missing connection fails instead of hanging.
    var bytes = await received.WaitAsync(TimeSpan.FromSeconds(10));
    listener.Stop();
    Assert.Equal(RunToFile("input=" + input), bytes);
  }

  [Fact]
  public void PrinterWinsOverTcpAndOutputAndLogsResult()
  {
    var printer = "printpos-" + Guid.NewGuid();
    var log = new StringWriter();
    Console.SetOut(log);
    var input = Save(Picture());
    var output = Path.Combine(Dir, "printer.bin");
    // printer takes precedence, so neither the TCP port nor the output file is used.
    Run("input=" + input, "printer=" + printer, "tcp=127.0.0.1:1", "output=" + output);
    Assert.False(File.Exists(output));
    var sent = File.ReadAllBytes(Path.Combine(Path.GetTempPath(), printer));
    Assert.Equal(RunToFile("input=" + input), sent);
    Assert.Contains($"send {sent.Length} raw bytes to {printer}: True", log.ToString());
  }

  [Fact]
  public void QueuePrintsAndDeletesImagesButLeavesUnderscoreNamesAndFailedSends()
  {
    var printer = "printpos-" + Guid.NewGuid();
    var queue = Directory.CreateDirectory(Path.Combine(Dir, "queue")).FullName;
    var waiting = Save(Picture(), "queue/_waiting.png");
    var offlineQueue = Directory.CreateDirectory(Path.Combine(Dir, "offline")).FullName;
    var failed = Save(Picture(), "offline/b.png");
    // The stand-in can't write under a folder that doesn't exist, as an offline printer fails.
    new Thread(() => Run("printQueue=" + offlineQueue, "printer=no-such-folder/" + printer)) { IsBackground = true }.Start();
    new Thread(() => Run("printQueue=" + queue, "printer=" + printer)) { IsBackground = true }.Start();
    // Gives both watchers time to start before a file appears.
    Thread.Sleep(500);
    var printed = Path.Combine(queue, "a.png");
    // Written under an underscore name the queue ignores, then renamed, so the watcher only sees a
    // complete file.
    File.Move(Save(Picture(), "queue/_a.png"), printed);
    // Polls for up to 100 × 100 ms until the printed file is deleted.
    for (var i = 0; i < 100 && File.Exists(printed); ++i) Thread.Sleep(100);
    Assert.False(File.Exists(printed));
    Assert.True(File.Exists(waiting));
    Assert.True(File.Exists(failed));
    // An underscore name makes the offline queue leave the file alone.
    File.Move(failed, Path.Combine(offlineQueue, "_b.png"));
    using var image = Picture();
    // The queue sends the default Epson rendering of the picture.
    Assert.Equal(JobPrinter.RenderImage(NewJob("epson"), image), File.ReadAllBytes(Path.Combine(Path.GetTempPath(), printer)));
  }

  [Fact]
  public void MissingDestinationFailsWithUsage() =>
    Assert.Equal(
      "[input=xxx] type=epson|zebra {[output=xxx] | [printer=xxx] | [tcp=ip:port] }" +
      " [opencashdrawer] [partialcut=n] [fullcut=n] [x=xoffset] [y=yoffset] [rotate=rotatefliptype] [threshold=0..255]",
      Assert.Throws<Exception>(() => Run("input=" + Save(Picture()))).Message);

  [Fact]
  public void LibraryRendersImageBytesAndRejectsUnknownType()
  {
    // RenderImage accepts encoded PNG bytes as well as a bitmap.
    AssertEpsonImage(JobPrinter.RenderImage(NewJob("epson"), File.ReadAllBytes(Save(Picture()))), 5, Black, W, H);
    var error = Assert.Throws<Exception>(() => JobPrinter.RenderImage(NewJob("star"), image: null));
    Assert.Contains("epson, zebra, fbpl or brotherql", error.Message);
  }
}
