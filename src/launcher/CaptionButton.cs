/*
 * Draws a caption button for a borderless window: a cross when built with closing set, else a
 * horizontal bar. The hover background comes from the mouse position read on each paint, and
 * entering or leaving the control only triggers a repaint.
 */
using System.Drawing.Drawing2D;

namespace CrimeAndPunishmentLauncher;

/// <summary>Minimise or close button of the borderless window's caption.</summary>
internal sealed class CaptionButton : Control
{
	private readonly bool _closing;

	public CaptionButton(bool closing)
	{
		_closing = closing;
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		// The control cannot take focus, so clicking it does not pull focus away from the window's
		// other controls.
		SetStyle(ControlStyles.Selectable, false);
		BackColor = Theme.Background;
		Cursor = Cursors.Hand;
		// Hover is read from the mouse position when painting.
		MouseEnter += (_, _) => Invalidate();
		MouseLeave += (_, _) => Invalidate();
		Size = new Size(UiScale.S(46), UiScale.S(32));
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		var hover = ClientRectangle.Contains(PointToClient(MousePosition));
		if (hover) g.Clear(_closing ? Theme.Error : Theme.Surface);
		g.SmoothingMode = SmoothingMode.AntiAlias;
		using var pen = new Pen(hover ? Theme.Text : Theme.TextMuted, Math.Max(1, UiScale.S(1)));
		// r is half the length of each stroke, so both shapes span 2r around the centre; at factor
		// 1 the cross is 10 by 10 pixels.
		float x = Width / 2f, y = Height / 2f, r = UiScale.S(5);
		if (_closing)
		{
			g.DrawLine(pen, x - r, y - r, x + r, y + r);
			g.DrawLine(pen, x - r, y + r, x + r, y - r);
		}
		else
		{
			g.DrawLine(pen, x - r, y, x + r, y);
		}
	}
}
