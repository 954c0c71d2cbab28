/*
 * Routes every feature check through the licensing service's HasFeature. It then either disables a
 * control and explains why in its tooltip, or shows a message box and returns false so the caller
 * can stop.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalbeTra.LabelEngine.App;

public static class LicenseGate
{
    public static bool Allows(string feature)
    {
        return global::LabelEngine.App.Licensing.HasFeature(feature);
    }

    public static string NotLicensedMessage(string feature)
    {
        return "Not included in your license (" + DisplayName(feature) + "). " +
               "Settings > Manage License shows what your license includes.";
    }

    public static void Apply(Control control, string feature)
    {
        bool allowed = Allows(feature);
        control.IsEnabled = allowed;
        // The tooltip is cleared when the feature is allowed, so a control that was once blocked
        // doesn't keep a stale message.
        control.ToolTip = allowed ? null : NotLicensedMessage(feature);
        // WPF hides tooltips on disabled controls by default, so without this line the explanation
        // would never appear on the greyed-out control.
        ToolTipService.SetShowOnDisabled(control, true);
    }

    public static bool EnsureAllowed(Window owner, string feature)
    {
        if (Allows(feature))
            return true;

        string message = NotLicensedMessage(feature);
        // With no owner window, the message box is shown unowned.
        if (owner != null)
            MessageBox.Show(owner, message, "LabelEngine License", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show(message, "LabelEngine License", MessageBoxButton.OK, MessageBoxImage.Information);

        return false;
    }

    private static string DisplayName(string feature)
    {
        // Only "RestApi" is renamed, so any other feature name appears in the message exactly as
        // it was passed.
        return feature == "RestApi" ? "REST API" : feature;
    }
}
