// Replacement for the ESCPOS_NET library, which no registry here serves: only the members that
// PrintPOS calls.
using System.Linq;

namespace ESCPOS_NET.Utilities;

public static class ByteSplicer
{
  /// <summary>
  /// The chunks concatenated in order.
  /// </summary>
  public static byte[] Combine(params byte[][] chunks) =>
    chunks.SelectMany(chunk => chunk).ToArray();
}
