/*
 * Wraps a fixed hex string with a selection flag that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dorverex.App.ViewModels;

public sealed partial class SwatchItem(string hex) : ObservableObject
{
	/// <summary>
	/// Toolkit generates the public IsSelected property from this field.
	/// </summary>
	[ObservableProperty] private bool _isSelected;

	public string Hex { get; } = hex;
}
