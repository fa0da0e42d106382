/*
 * Builds one ESC/POS byte stream for a job. PrintImage yields command chunks in a fixed order:
 * initialize and enable, the image, at most one cut, then the cash drawer pulses. Print joins them
 * into a single array.
 */
using ESCPOS_NET.Emitters;
using System.Collections.Generic;
using ESCPOS_NET.Utilities;
using System.Linq;

namespace PrintPOS
{
  /// https://download4.epson.biz/sec_pubs/pos/reference_en/escpos/ol.html
  class EpsonPrinter : IPOSPrinter
  {
    private static readonly BaseCommandEmitter Emitter = new EPSON();

    public byte[] Print(Job job) =>
      ByteSplicer.Combine(PrintImage(job).ToArray());

    IEnumerable<byte[]> PrintImage(Job job)
    {
      foreach (byte[] setup in SetupSequence())
      {
        yield return setup;
      }
      if (job.PixelBitmap is not null)
      {
        yield return Emitter.PrintImage(
          job.PixelBitmap,
          false,
          false,
          -1,
          1);
      }
      // A negative value means no cut. A partial cut wins, so a full cut is sent only when
      // PartialCut is negative.
      if (job.PartialCut >= 0)
      {
        yield return Emitter.PartialCutAfterFeed(job.PartialCut);
      }
      else if (job.FullCut >= 0)
      {
        yield return Emitter.FullCutAfterFeed(job.FullCut);
      }
      if (job.OpenCashDrawer)
      {
        yield return CashDrawerOpenAll();
      }
    }

    /// <summary>
    /// Sends the pin 2 pulse twice and the pin 5 pulse twice, so a drawer wired to either pin gets
    /// a pulse.
    /// </summary>
    private static byte[] CashDrawerOpenAll() =>
      ByteSplicer.Combine(new byte[][]
      {
        Emitter.CashDrawerOpenPin2(),
        Emitter.CashDrawerOpenPin2(),
        Emitter.CashDrawerOpenPin5(),
        Emitter.CashDrawerOpenPin5()
      });

    /// <summary>
    /// Print calls this with no argument, so automatic status back stays off.
    /// </summary>
    private static IEnumerable<byte[]> SetupSequence(bool enableStatusBackMonitoring = false)
    {
      yield return Emitter.Initialize();
      yield return Emitter.Enable();
      if (enableStatusBackMonitoring)
      {
        yield return Emitter.EnableAutomaticStatusBack();
      }
    }
  }
}
