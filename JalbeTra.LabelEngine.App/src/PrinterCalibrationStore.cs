/*
 * Per-printer print offsets in inches, matched by printer name, held as one serializable list.
 */
namespace JalbeTra.LabelEngine.App;

public sealed class PrinterCalibrationStore
{
    public List<PrinterCalibration> Printers { get; set; } = [];
}

public sealed class PrinterCalibration
{
    public string PrinterName { get; set; } = "";
    public double OffsetXIn { get; set; }
    public double OffsetYIn { get; set; }
}
