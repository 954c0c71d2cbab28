/*
 * Editor preferences: default printer, grid display and snapping with spacing in inches (0.1 by
 * default), and which guided tours were dismissed.
 */
namespace JalbeTra.LabelEngine.App;

public sealed class LabelEngineSettings
{
    public string? PrinterName { get; set; }
    public bool ShowGrid { get; set; }
    public bool SnapToGrid { get; set; }
    public double GridSpacingIn { get; set; } = 0.1;
    public bool ToursDismissedGlobally { get; set; }
    public bool MainTourDismissed { get; set; }
    public bool AutomationSettingsTourDismissed { get; set; }
}
