/*
 * Converts inches and millimetres to PDF points, 72 per inch.
 */
namespace JalbeTra.LabelEngine.Pdf;

public static class Units
{
    /// <summary>
    /// 25.4 mm is one inch, so 25.4 mm gives 72 points.
    /// </summary>
    public static double MmToPoints(double mm) => mm * 72.0 / 25.4;

    public static double InchesToPoints(double inches) => inches * 72.0;
}
