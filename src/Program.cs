/*
 * Command-line entry point that builds a job template from named arguments. It then either watches
 * a queue directory forever or handles a single input. In queue mode each .png or .jpg file is
 * rendered, sent and then deleted. In single mode a non-image input file is sent unchanged, while
 * an image, or no input at all, is rendered through JobPrinter. Output goes to a named printer,
 * else to a TCP address, else to the output file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using ACL.Sys;

namespace PrintPOS;

class Program
{
  static readonly string[] ImageExtensions = new[] { ".png", ".jpg" };

  static void Main(string[] args)
  {
    System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener());

    var arguments = new AppArguments(args);

    var inputPath = arguments["input"];

    var outputFilePath = arguments["output"];
    var printerName = arguments["printer"];
    var tcpAddress = arguments["tcp"];

    var printerType = arguments["type"] ?? "epson";
    var x = arguments.GetInt(0, "x");
    var y = arguments.GetInt(0, "y");
    var openCashDrawer = arguments.Exists("openCashDrawer");

    var rotateNamed =
      arguments["rotate"];

    // Numbers are read as degrees: -90 and 270 both map to Rotate270FlipNone, and 180 maps to
    // RotateNoneFlipXY, which is a 180 degree turn. Any other text is matched case-insensitively
    // against RotateFlipType names, such as "rotate90flipx".
    var rotateFlipType =
      rotateNamed is null ? RotateFlipType.RotateNoneFlipNone :
      int.TryParse(rotateNamed, out var rotateNumeric) ?
        rotateNumeric switch
        {
          0 => RotateFlipType.RotateNoneFlipNone,
          -90 or 270 => RotateFlipType.Rotate270FlipNone,
          90 => RotateFlipType.Rotate90FlipNone,
          180 => RotateFlipType.RotateNoneFlipXY,
          _ => throw new Exception($"invalid rotation {rotateNamed} given")
        }
        :
        (Enum.TryParse(rotateNamed, ignoreCase: true, out RotateFlipType rf) ?
          rf :
          throw new Exception($"invalid rotation {rotateNamed} given"));

    var threshold = arguments.GetInt(128, "threshold");
    // The default -1 means no cut, since EpsonPrinter only cuts for values of zero or more.
    var partialCut = arguments.GetInt(-1, "partialCut");
    var fullCut = arguments.GetInt(-1, "fullCut");

    // The template carries no bitmap; JobPrinter attaches one for each rendered image.
    var job = new Job(
      PrinterType: printerType,
      PixelBitmap: null,
      OpenCashDrawer: openCashDrawer,
      PartialCut: partialCut,
      FullCut: fullCut,
      X: x,
      Y: y,
      Rotate: rotateFlipType,
      Threshold: threshold);

    var queueDir = arguments["printQueue"];
    if (queueDir is not null)
    {
      Debug.WriteLine($"running on queue dir {queueDir}");
      // The loop never breaks, so the code after it runs only when no printQueue argument is
      // given.
      while (true)
      {
        // Extensions are compared lowercased, and files whose names start with an underscore are
        // left alone.
        var paths =
          Directory.GetFiles(queueDir).
          Where(f=>IsImagePath(f) && !HasTempFileName(f)).
          ToArray();
        if (paths.Length == 0)
        {
          Thread.Sleep(1000);
          continue;
        }

        foreach (var imagePath in paths)
        {
          try
          {
            Debug.WriteLine($"output {imagePath}");

            using (var image = Bitmap.FromFile(imagePath) as Bitmap)
            {
              SendOutputBytes(
                JobPrinter.RenderImage(job, image),
                printerName,
                tcpAddress);
            }
            // Any exception, whether from decoding, rendering or sending, skips this delete and is
            // only logged, so the file is picked up again on the next pass.
            File.Delete(imagePath);
          }
          catch (Exception ex)
          {
            Debug.WriteLine($"error on output for {imagePath}: {ex}");
          }
        }
      }
    }

    // File.Exists returns false for a null path, so a missing input argument renders a job without
    // an image, for example just a cut or a cash drawer pulse.
    var inputFileExists = File.Exists(inputPath);
    var fullInputPath = inputFileExists ? Path.GetFullPath(inputPath!) : null;

    if ( 
      string.IsNullOrEmpty(outputFilePath) &&
      string.IsNullOrEmpty(printerName) && 
      string.IsNullOrEmpty(tcpAddress))
    {
      throw new Exception(
        "[input=xxx] type=epson|zebra" +
        " {[output=xxx] | [printer=xxx] | [tcp=ip:port] }" +
        " [opencashdrawer] [partialcut=n] [fullcut=n] [x=xoffset] [y=yoffset] [rotate=rotatefliptype] [threshold=0..255]");
    }


    byte[] outputBytes;
    if (inputFileExists && !IsImagePath(fullInputPath!))
    {
      Debug.WriteLine($"print raw {fullInputPath}");
      outputBytes = File.ReadAllBytes(fullInputPath!);
    }
    else
    {
      Debug.WriteLine(inputFileExists ? $"print image {fullInputPath}" : $"open cash drawer:{openCashDrawer}");
      using var inputImage = inputFileExists ? Bitmap.FromFile(fullInputPath!) as Bitmap : null;
      outputBytes = JobPrinter.RenderImage(job, inputImage);
    }

    if (!SendOutputBytes(
      outputBytes,
      printerName,
      tcpAddress))
    {
      // Reached only when neither a printer name nor a TCP address was given.
      var fullOutputPath = Path.GetFullPath(outputFilePath!);
      Debug.WriteLine($"write {outputBytes.Length} to {fullOutputPath}");
      File.WriteAllBytes(fullOutputPath, outputBytes);
    }
    
  }

  static bool HasTempFileName(string path) =>
    Path.GetFileName(path).StartsWith("_");

  static bool IsImagePath(string path) =>
    ImageExtensions.Contains(Path.GetExtension(path).ToLower());

  static bool SendOutputBytes(byte[] outputBytes, string? printerName, string? tcpAddress)
  {
    if (printerName is not null)
    {
      // A failed send throws, so a queued file is kept.
      var result = new RawPrinter(printerName).SendBytesToPrinter(outputBytes);
      Debug.WriteLine($"send {outputBytes.Length} raw bytes to {printerName}: {result}");
      if (!result) throw new Exception($"sending to printer {printerName} failed");
      return true;
    }
    else if (tcpAddress is not null)
    {
      var parts = tcpAddress.Split(':');
      var host = parts[0];
      // The address is either host or host:port. Without a port, 9100 is used, and a non-numeric
      // port makes int.Parse throw.
      var port = parts.Length > 1 ? int.Parse(parts[1]) : 9100;
      using (var client = new System.Net.Sockets.TcpClient(host, port))
      using (var stream = client.GetStream())
      {
        stream.Write(outputBytes, offset: 0, outputBytes.Length);
        client.Close();
        return true;
      }
    }
    return false;
  }
}
