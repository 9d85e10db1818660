/*
 * Carries what one owner-drawn menu item needs for painting: the graphics surface, font, bounds,
 * item index, selection state and colors. It also has helpers that paint the background and a
 * focus outline onto that surface. The message pump builds one of these per draw request and hands
 * it to the item, whose handlers draw through it.
 */
using System;
using System.Drawing;

namespace OpenNETCF.Windows.Forms
{
	public class DrawItemEventArgs : EventArgs
	{
		Color backColor, foreColor;
		Font font;
		int index;
		Graphics graphics;
		Rectangle rect;
		DrawItemState state;
		
		public DrawItemEventArgs(Graphics graphics, Font font, Rectangle rect, int index, DrawItemState state, Color foreColor, Color backColor)
		{
			this.graphics	= graphics;
			this.font		= font;
			this.rect		= rect;
			this.index		= index;
			this.state		= state;
			this.foreColor	= foreColor;
			this.backColor	= backColor;
		}
		
		/// <summary>
		/// Without explicit colors, text defaults to the system control-text color and the
		/// background to the system window color.
		/// </summary>
		public DrawItemEventArgs(Graphics graphics, Font font, Rectangle rect, int index, DrawItemState state)
		{
			this.graphics	= graphics;
			this.font		= font;
			this.rect		= rect;
			this.index		= index;
			this.state		= state;
			this.foreColor	= SystemColors.ControlText;
			this.backColor	= SystemColors.Window;
		}

		public Rectangle Bounds
		{
			get
			{
				return rect;
			}
		}

		/// <summary>
		/// Only a state exactly equal to Selected uses the highlight color; any other state fills
		/// with the stored back color. Each brush is disposed after its single fill.
		/// </summary>
		public virtual void DrawBackground()
		{
			Brush brush;
			if(state == DrawItemState.Selected)
			{
				brush	= new SolidBrush(SystemColors.Highlight);
			}
			else
			{
				brush	= new SolidBrush(this.backColor);
			}
			graphics.FillRectangle(brush,rect);
			brush.Dispose();
		}

		public virtual void DrawBackground(Color color)
		{
			Brush brush	= new SolidBrush(color);
			graphics.FillRectangle(brush,rect);
			brush.Dispose();
		}
		
		/// <summary>
		/// The outline is pulled in by one pixel from the right edge and then by one more on both
		/// sides: bounds at X 0 with width 100 become X 1 with width 97.
		/// </summary>
		public virtual void DrawFocusRectangle()
		{
			Rectangle rectangle = rect;
			rectangle.Width -= 1;
			rectangle.Inflate(-1, 0);
			Pen pen = new Pen(SystemColors.Highlight);
			graphics.DrawRectangle(pen, rectangle);
			pen.Dispose();
		}
		
		public DrawItemState State
		{
			get
			{
				return state;
			}
		}
		
		public Graphics Graphics
		{
			get
			{
				return graphics;
			}
		}
		public int Index
		{
			get
			{
				return index;
			}
		}
		public Font Font
		{
			get
			{
				return font;
			}
		}

		public Color BackColor
		{
			get
			{
				return backColor;
			}
		}

		public Color ForeColor
		{
			get
			{
				return foreColor;
			}
		}
	}

	public delegate void DrawItemEventHandler(object sender, DrawItemEventArgs e);

	/// <summary>
	/// Members reuse the native owner-draw state bits.
	/// </summary>
	public enum DrawItemState
	{
		None		= 0,
		Selected	= Native.ODS_SELECTED,
		Disabled	= Native.ODS_DISABLED,
		Focus		= Native.ODS_FOCUS
	}
}
