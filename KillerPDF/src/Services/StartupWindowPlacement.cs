using System;
using System.Windows;
namespace KillerPDF.Services;
/// <summary>
/// Work out where the main window should open.
///
/// The saved bounds (WindowWidth / WindowHeight / WindowTop / WindowLeft)
/// and WindowState are read back through a setting lookup and turned into a
/// placement. This is a pure function: it touches no WPF window and no
/// setting store.
///
/// Layout: positions are in the virtual screen, the rectangle all monitors
/// together cover. VirtualScreenLeft/Top are where the union starts, which
/// is negative when a monitor sits left of or above the primary. The
/// settings are stored in the same space, so no scaling is applied here.
///
/// Only Left and Top are range checked. Width and Height are taken as-is
/// once they parse and exceed the minimum. A saved position that would put
/// the window off every monitor is dropped.
/// </summary>
internal readonly record struct StartupWindowPlacement(
	double? Width,
	double? Height,
	double? Left,
	double? Top,
	bool Maximized
)
{
	internal static readonly StartupWindowPlacement None = new(null, null, null, null, false);

	/// <summary>
	/// The entire placement policy. A torn out window gets no saved
	/// placement, so it is decided first, here, rather than having the
	/// caller remember to skip the read.
	/// </summary>
	internal static StartupWindowPlacement Decide(
		Func<string, string> setting,
		double defaultWidth,
		double defaultHeight,
		double virtualLeft,
		double virtualTop,
		double virtualWidth,
		double virtualHeight,
		bool tornOut)
	{
		if (tornOut)
			return None;

		double? width = default, height = default, left = default, top = default;

		// Width and height are kept or dropped together: both must parse and both exceed 200.
		if (int.TryParse(setting("WindowWidth"), out var savedWidth)
			&& int.TryParse(setting("WindowHeight"), out var savedHeight)
			&& savedWidth > 200 && savedHeight > 200)
		{
			width = savedWidth;
			height = savedHeight;
		}

		if (int.TryParse(setting("WindowTop"), out var savedTop)
			&& int.TryParse(setting("WindowLeft"), out var savedLeft))
		{
			// A rejected saved size falls back to the default, so visibility is judged by the size
			// the window will actually get.
			var effectiveWidth = width ?? defaultWidth;
			var effectiveHeight = height ?? defaultHeight;
			var virtualRight = virtualLeft + virtualWidth;
			var virtualBottom = virtualTop + virtualHeight;

			// Keeps the position only if more than 100 of the width and the top 50 of the height
			// lie inside the virtual screen. With the screen spanning -1920 to 1920, a saved left
			// of 1850 is dropped, since 1950 is not below 1920.
			var onScreen = savedLeft + 100 < virtualRight
				&& savedLeft + effectiveWidth > virtualLeft
				&& savedTop + 50 < virtualBottom
				&& savedTop + effectiveHeight > virtualTop;

			if (onScreen)
			{
				left = savedLeft;
				top = savedTop;
			}
		}

		// This is independent of the bounds, and an unreadable state means not maximized.
		var maximized = Enum.TryParse(setting("WindowState"), out WindowState state)
			&& state == WindowState.Maximized;

		return new StartupWindowPlacement(width, height, left, top, maximized);
	}
}
