using System;
using System.Windows;

namespace JalbeTra.LabelEngine.App;

/// <summary>
/// One step of the main window's first-run feature tour. Each step highlights one UI element and shows a
/// card with a title and body.
/// </summary>
public sealed class TourStep
{
	/// <summary>Card heading.</summary>
	public required string Title { get; init; }

	/// <summary>Card body text.</summary>
	public required string Body { get; init; }

	/// <summary>The element to spotlight.</summary>
	public Func<FrameworkElement> GetTarget { get; init; }

	/// <summary>Called when this step becomes active.</summary>
	public Action OnEnter { get; init; }

	/// <summary>Shows a "don't show this again" checkbox on this step.</summary>
	public bool ShowOptOutCheckbox { get; init; }
}
