namespace PrintPOS;

/// <summary>
/// Renders a job into the raw command bytes of one printer type.
/// </summary>
interface IPOSPrinter
{
  byte[] Print(Job job);
}
