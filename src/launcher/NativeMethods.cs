using System.Runtime.InteropServices;

namespace CrimeAndPunishmentLauncher;

/// <summary>Win32 calls the borderless window needs.</summary>
internal static class NativeMethods
{
	private const int WM_NCLBUTTONDOWN = 0xA1;
	private const int HTCAPTION = 2;

	/// <summary>Hands a mouse press on the window's background to Windows as a press on the
	/// caption, so the window moves with the mouse. Where user32 is missing (Mono) nothing happens.</summary>
	public static void DragWindow(IntPtr handle)
	{
		try
		{
			ReleaseCapture();
			SendMessage(handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
	}

	[DllImport("user32.dll")]
	private static extern bool ReleaseCapture();

	[DllImport("user32.dll")]
	private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
