/*
 * Draws a row of equal-width segments, one per label, and reports a left click on a different
 * segment through SelectedChanged. The size is fixed in the constructor from the widest label.
 * Hit-testing and painting both divide the current width by the label count, so they stay in step.
 * Setting Selected from code only repaints and raises no event.
 */
using System.Drawing.Drawing2D;

namespace CrimeAndPunishmentLauncher;

/// <summary>Segmented switch with one segment per label, sized to its labels.</summary>
internal sealed class LanguageSwitch : Control
{
	private readonly string[] _labels;
	private int _selected;

	/// <summary>Raised when the user clicks another segment, with its index.</summary>
	public event Action<int>? SelectedChanged;

	public LanguageSwitch(string[] labels)
	{
		_labels = labels;
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		SetStyle(ControlStyles.Selectable, false);
		BackColor = Theme.Background;
		Cursor = Cursors.Hand;
		Font = UiScale.Font("Segoe UI Semibold", 7.5f);
		// Every segment gets the widest label plus S(12) of padding; for example, labels measuring
		// 20 and 30 px at factor 1 give 42-px segments and an 84-px control.
		var segment = labels.Max(label => TextRenderer.MeasureText(label, Font).Width) + UiScale.S(12);
		Size = new Size(segment * labels.Length, UiScale.S(22));
	}

	public int Selected
	{
		get => _selected;
		set
		{
			_selected = value;
			Invalidate();
		}
	}

	private int SegmentWidth => Width / _labels.Length;

	protected override void OnMouseClick(MouseEventArgs e)
	{
		base.OnMouseClick(e);
		// The clamp sends clicks in the leftover pixels past the last whole segment to the last
		// label. For example, width 85 with two labels gives 42-px segments, and x=84 maps to 2,
		// which is clamped to 1.
		var index = Math.Min(_labels.Length - 1, e.X / SegmentWidth);
		if (e.Button != MouseButtons.Left || index < 0 || index == _selected) return;
		Selected = index;
		SelectedChanged?.Invoke(index);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		var radius = UiScale.S(4);
		using (var outline = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), radius))
		using (var pen = new Pen(Theme.Outline))
		{
			g.DrawPath(pen, outline);
		}
		for (var i = 0; i < _labels.Length; i++)
		{
			var rect = new Rectangle(i * SegmentWidth, 0, SegmentWidth, Height);
			if (i == _selected)
			{
				using var fill = Theme.RoundedRect(new RectangleF(rect.X + 2, rect.Y + 2, rect.Width - 4, rect.Height - 4), radius - 1);
				using var brush = new SolidBrush(Theme.Surface);
				g.FillPath(brush, fill);
			}
			TextRenderer.DrawText(g, _labels[i], Font, rect, i == _selected ? Theme.Text : Theme.TextMuted,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
		}
	}
}
