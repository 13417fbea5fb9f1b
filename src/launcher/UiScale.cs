namespace CrimeAndPunishmentLauncher;

/// <summary>One scale for the whole window: --ui-scale, else the screen's DPI against 96.</summary>
internal static class UiScale
{
	public static float Factor { get; } = LaunchOptions.UiScale ?? ScreenFactor();

	public static int S(int value) => (int)Math.Round(value * Factor);

	/// <summary>A font of the given point size at 96 DPI, scaled in pixels, so that text grows
	/// with the layout and not with the system setting.</summary>
	public static Font Font(string family, float points)
		=> new(family, points * 96f / 72f * Factor, GraphicsUnit.Pixel);

	private static float ScreenFactor()
	{
		using var g = Graphics.FromHwnd(IntPtr.Zero);
		return Math.Max(1f, g.DpiX / 96f);
	}
}
