/*
 * Carries one menu item's measurement request: handlers read the index and graphics and write back
 * a height and width, which the pump copies into the native measure structure.
 */
using System;
using System.Drawing;

namespace OpenNETCF.Windows.Forms
{
	public class MeasureItemEventArgs
	{
		Graphics graphics;
		int index;
		int itemHeight;
		int itemWidth = 0;
		
		/// <summary>
		/// Height and width both start at zero with this constructor.
		/// </summary>
		public MeasureItemEventArgs(Graphics graphics, int index)
		{
			this.graphics = graphics;
			this.index = index;
		}
		
		public MeasureItemEventArgs(Graphics graphics, int index, int itemHeight) : this(graphics, index)
		{
			this.itemHeight = itemHeight;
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
			set
			{
				index = value;
			}
		}
		
		public int ItemHeight
		{
			get
			{
				return itemHeight;
			}
			set
			{
				itemHeight = value;
			}
		}
		
		public int ItemWidth
		{
			get
			{
				return itemWidth;
			}
			set
			{
				itemWidth = value;
			}
		}
	}

	public delegate void MeasureItemEventHandler(object sender, MeasureItemEventArgs e);
}
