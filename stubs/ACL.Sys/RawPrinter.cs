// Stand-in for RawPrinter of the maker's own ACL.Sys library, which hands bytes to the Windows
// print spooler. This machine has no spooler: the bytes are appended to a file named after the
// printer in the system's temp folder.
using System;
using System.IO;

namespace ACL.Sys;

public class RawPrinter
{
  readonly string PrinterName;

  public RawPrinter(string printerName)
  {
    PrinterName = printerName;
  }

  /// <summary>
  /// Whether the bytes were written.
  /// </summary>
  public bool SendBytesToPrinter(byte[] bytes)
  {
    try
    {
      using var file = new FileStream(Path.Combine(Path.GetTempPath(), PrinterName), FileMode.Append);
      file.Write(bytes, 0, bytes.Length);
      return true;
    }
    catch (Exception)
    {
      return false;
    }
  }
}
