/*
 * A menu entry that sizes and draws itself when its popup menu is shown as an owner-drawn native
 * menu. The message pump calls WmMeasureItem and WmDrawItem for it; these fall back to internal
 * measuring and painting unless handlers are attached, and a click chosen in the native menu
 * arrives through RaiseClick. Each item can hold child items, which become a submenu. It tracks
 * both its direct parent and the PopupMenu at the root of its chain, whose font, image list,
 * background image and running width it uses.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace OpenNETCF.Windows.Forms
{
	public class PopupMenuItem : System.Windows.Forms.MenuItem
	{
		/// <summary>
		/// Divisor for the display's horizontal dpi, so that images scale by whole multiples.
		/// </summary>
		protected const int DPISETTING	= 96;
		
		private EventHandler			clickHandler;
		private DrawItemEventHandler	drawItemHandler;
        private MeasureItemEventHandler measureItemHandler;
		
        /// <summary>
        /// These accessors lock on the instance; the handler list is private, so only OnClick
        /// raises it.
        /// </summary>
        public event System.EventHandler Click
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
			add
			{	
				clickHandler	+= value;
			}
            [MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				clickHandler	-= value;
			}
        }

		public event DrawItemEventHandler DrawItem
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				drawItemHandler += value;
			}
            [MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				drawItemHandler -= value;
			}
		}

        public event MeasureItemEventHandler MeasureItem
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				measureItemHandler += value;
			}
            [MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				measureItemHandler -= value;
			}
        }

        private string				text;
        private PopupMenu.PopupMenuItemCollection itemList;
        private int					imageIndex;
		
		private Font				font;
		private	Color				foreColor;
        private Pen                 blackPen;

        /// <summary>
        /// The root menu and the direct parent are filled by MenuBase. m_hParent and nativeIndex
        /// are set by the root's BuildMenu to the native menu holding this item and the running
        /// index it was given.
        /// </summary>
        internal PopupMenu			menuBase;
        internal Menu				parentMenu;
        internal IntPtr				m_hParent;
        internal int				nativeIndex	= 0;

		private bool				ownerDraw;

        #region MenuBase
        /// <summary>
        /// A PopupMenu value makes it both the root and the parent, and also ties the child
        /// collection to it. Any other value is taken as the parent item, and the root is found by
        /// walking up its parents; a null value leaves both null.
        /// </summary>
        internal Menu MenuBase
		{
			get
			{
				return this.menuBase;
			}
			set
			{
				if(value is PopupMenu)
				{
					menuBase	= value as PopupMenu;
                    parentMenu	= menuBase;
					itemList.menuBase = menuBase;
				}
				else
				{
					PopupMenuItem parentItem = (PopupMenuItem)value;
					parentMenu	= parentItem;
                    menuBase	= GetBaseMenu(parentItem);
				}
			}
		}
		#endregion
		
		#region constructor and destructor

		#region Constructor
		#region PopupMenuItem()
		public PopupMenuItem()
		{
			// The child collection gets this item as its parent, so the collection's root stays
			// empty until the item joins a PopupMenu.
			itemList			= new PopupMenu.PopupMenuItemCollection(this);
			imageIndex			= -1;
			ownerDraw			= false;
			font				= new Font("Tahoma", 8, FontStyle.Bold);
			foreColor			= Color.Black;
			blackPen			= new Pen(Color.Black);
		}
		#endregion
		#region PopupMenuItem(string text)
		/// <summary>
		/// Sets only the private text field, which Text returns.
		/// </summary>
		public PopupMenuItem(string text) : this()
		{
			this.text			= text;
			imageIndex			= -1;
			ownerDraw			= false;
		}
		#endregion
		#endregion
		
		#endregion
		#region private
		#region MeasureItemInternal(MeasureItemEventArgs e)
		/// <summary>
		/// Separators keep the size the pump suggested. Other items get their text height plus six,
		/// and a width of the widest text measured so far in this menu plus twenty, plus the image
		/// width when an image exists. Text widths of 40 then 60 give item widths of 60 then 80,
		/// since the running width only grows. Requires menuBase to be set.
		/// </summary>
		private void MeasureItemInternal(MeasureItemEventArgs e)
		{
			System.Drawing.SizeF size;

			// Find out initial height of menu
			if(Text == "-")
			{
			}
			else
			{
				size				= MeasureString(Text, Font);
                menuBase.menuWidth = Math.Max((int)size.Width, menuBase.menuWidth);
				e.ItemHeight = (int)size.Height + 6;
			    e.ItemWidth = menuBase.menuWidth + 20;
				if(menuBase.ImageList != null)
				{
					if (ImageIndex > -1  && menuBase.ImageList.Images[ImageIndex] != null)
					{
						e.ItemWidth += menuBase.ImageList.ImageSize.Width;
					}
				}
			}
		}
		#endregion
		#region DrawItemInternal(DrawItemEventArgs e)
		/// <summary>
		/// Internal version of DrawItem
		/// </summary>
		/// <param name="e">Draw item event arguments</param>
		private void DrawItemInternal(DrawItemEventArgs e)
		{
			ImageAttributes imgAttr = new ImageAttributes(); 
			Brush brush				= null;
			bool isHr				= false;

			// If item text are '-' then notice to use it so and we are using
			// horizontal rule instead of a regular menu item
			if(this.Text == "-")
			{
				isHr					= true;
			}
			
			// Fill background of specified color or write text on custom background image
			// depending on is it draw item selected event or not.
			if(e.State == DrawItemState.Selected || isHr)
			{
				// Selected items and separators get a highlight background, with highlight-colored
				// text.
				e.DrawBackground(SystemColors.Highlight);
				brush				= new SolidBrush(SystemColors.HighlightText);
			}
			else
			{
				if(menuBase.BackgroundImage != null)
				{
					// Source and destination are the same rectangle, so each item shows the part
					// of the background image that lies under its own bounds.
					e.Graphics.DrawImage(menuBase.BackgroundImage, e.Bounds, e.Bounds, GraphicsUnit.Pixel);
				}
				else					
				{
					e.DrawBackground(e.BackColor);                    
				}

				brush				= new SolidBrush(ForeColor);
			}
			if(isHr)
			{
				// The line runs from x 0 across the item's width at its vertical middle: bounds at
				// top 40 with height 3 draw it at y 41.
				e.Graphics.DrawLine(blackPen, 0, e.Bounds.Top + e.Bounds.Height / 2, e.Bounds.Width, e.Bounds.Top + e.Bounds.Height / 2);               				
			}
			else
			{
				// Get value of current dpi setting. Default for Windows is 96
				// Windows CE may support different dpi settings then Windows and this should be
				// the easiest way to define dpi value.
				int dpiValue				= (int)(e.Graphics.DpiX / DPISETTING);

				// Define rectangle for menu item inside horizontal rule.
				Rectangle drawRectangle	= new Rectangle(10, e.Bounds.Top + 2, e.Bounds.Width, e.Bounds.Height - 2);

				if(menuBase.ImageList != null)
				{
					if (ImageIndex > -1  && menuBase.ImageList.Images[ImageIndex] != null)
					{
						System.Drawing.Image img			= menuBase.ImageList.Images[ImageIndex];
						// The image's top-left pixel color is made transparent when the image is
						// drawn.
						Color clr							= GetBackColor(img as System.Drawing.Bitmap);
						imgAttr.SetColorKey(clr, clr);
				
						// The integer dpi scale is 1 at 96 or 144 dpi and 2 at 192 dpi; the image
						// is drawn at that multiple of its size.
						Rectangle destRect					= new Rectangle(e.Bounds.Left + 2, e.Bounds.Top + 1,
							img.Width * dpiValue ,img.Height * dpiValue);

					    e.Graphics.DrawImage(img, destRect, 0, 0, img.Width,
					        img.Height, GraphicsUnit.Pixel, imgAttr);				

						// Text moves to the right of the image with an eight-pixel gap: a 16-pixel
						// image at scale 1 with left 0 starts the text at 24. Without an image,
						// text starts at x 10.
						drawRectangle		= new Rectangle(e.Bounds.Left + img.Width * dpiValue + 8, e.Bounds.Top + 2, e.Bounds.Width, e.Bounds.Height - 2);
					}
				}

				e.Graphics.DrawString(Text, Font, brush, drawRectangle);
			}
			brush.Dispose();
			imgAttr.Dispose();
		}
		#endregion
		
		#region GetBackColor(System.Drawing.Bitmap image)
		private Color GetBackColor(System.Drawing.Bitmap image)
		{
			return image.GetPixel(0,0);
		}
		#endregion
		#endregion
		
		#region internal
		#region GetBaseMenu(PopupMenuItem item)
		/// <summary>
		/// Walks up Parent links until one is a PopupMenu. Returns null when the chain ends first,
		/// or when a parent is neither an item nor a PopupMenu.
		/// </summary>
		internal PopupMenu GetBaseMenu(PopupMenuItem item)
		{
			if(item == null) return null;
			
			if(item.Parent is PopupMenu)
			{
				return item.Parent as PopupMenu;
			}
			
			return GetBaseMenu(item.Parent as PopupMenuItem);
		}
		#endregion
		
		#region GetBaseMenu()
		internal PopupMenu GetBaseMenu()
		{
			if(Parent is PopupMenu)
			{
				return Parent as PopupMenu;
			}
			
			return GetBaseMenu(Parent as PopupMenuItem);
		}
		#endregion
		
		#region MeasureString(string text, Font font)
		/// <summary>
		/// Measures the whole string with the font selected into a memory DC compatible with the
		/// screen. The extent of 100 only limits the fitted-character count, which is discarded;
		/// the returned size is the full text extent. The old font is selected back before the font
		/// handle is deleted, and then the DC is deleted.
		/// </summary>
		internal System.Drawing.SizeF MeasureString(string text, Font font)
		{
			// Define local variables
			Native.SIZE sizeInfo	= new Native.SIZE();
			int charactersFit		= 0;

			// Get handle to device context
			IntPtr displayDC		= Native.CreateCompatibleDC(IntPtr.Zero);
			IntPtr hFont			= font.ToHfont();
			IntPtr oldFont			= Native.SelectObject(displayDC, hFont);

			// Define resolution to 100px
			int extent				= 100;

			// ...and measure
			Native.GetTextExtentExPoint(displayDC, text,
				text.Length, extent,
				out charactersFit, null, ref sizeInfo);

			// Select old font
			Native.SelectObject(displayDC, oldFont);
			Native.DeleteObject(hFont);

			// Delete used DC
			Native.DeleteDC(displayDC);

			// Return calculated size
			return new SizeF(sizeInfo.width, sizeInfo.height);
		}
		#endregion

		
		#region WmDrawItem
		/// <summary>
		/// Handles WM_DRAWITEM messages
		/// </summary>
		internal void WmDrawItem(DrawItemEventArgs e)
		{
			OnDrawItem(e);
		}
		#endregion
		#region WmMeasureItem
		/// <summary>
		/// Handles WM_MEASUREITEM messages
		/// </summary>
		internal void WmMeasureItem(MeasureItemEventArgs e)
		{
			OnMeasureItem(e);
		}
		#endregion
		
		/// <summary>
		/// Raises the click event
		/// </summary>
		/// <param name="e">Event arguments for event</param>
		internal void RaiseClick(EventArgs e)
		{
			OnClick(e);
        }

		#region OnDrawItem
		/// <summary>
		/// With OwnerDraw set, nothing is painted unless a DrawItem handler is attached.
		/// </summary>
		protected virtual void OnDrawItem(DrawItemEventArgs e)
		{
			// If owner draw then raise DrawItem, otherwise call DrawItemInternal
			if(ownerDraw)
			{
				if(drawItemHandler != null)
				{
					drawItemHandler(this, e);
				}
			}
			else
				DrawItemInternal(e);
		}

		#endregion
		#region OnMeasureItem
		/// <summary>
		/// Unlike drawing, this path depends only on whether a handler exists: any MeasureItem
		/// handler replaces internal measuring, whatever OwnerDraw says.
		/// </summary>
		protected virtual void OnMeasureItem(MeasureItemEventArgs e)
		{
			// Check is anyone attached to measure item event. If not then call MeasureItemInternal
			// manually.
			if(measureItemHandler != null)
			{
				measureItemHandler(this, e);
			}
			else
			{
                        MeasureItemInternal(e);
			}
		}
		#endregion
		#region OnClick(EventArgs e)
		/// <summary>
		/// On Click event
		/// </summary>
		protected override void OnClick(System.EventArgs e)
		{
			// Raises only handlers added through this class's Click event; the base class's click
			// handling is not invoked.
			if(clickHandler != null)
			{
				this.clickHandler(this, e);
			}
		}
		#endregion
		#endregion

		#region public properties
		#region Text
		public string Text
		{
			get
			{
				return this.text;
			}
			set
			{
				// Keeps the private field and the base MenuItem text in step.
				this.text = value;
				base.Text = value;
			}
		}
		#endregion
		#region Parent
		public Menu Parent
		{
			get
			{
				return this.parentMenu;
			}
		}
		#endregion
		#region MenuItems
		public PopupMenu.PopupMenuItemCollection MenuItems
		{
			get
			{
				return this.itemList;
			}
		}
		#endregion
		#region OwnerDraw
		public bool OwnerDraw
		{
			get
			{
				return this.ownerDraw;
			}
			set
			{
				this.ownerDraw = value;
			}
		}
    
		#endregion
		#region Font
		public Font Font
		{
			get
			{
				return font;
			}
			set
			{
				font = value;
			}
		}
		#endregion
		#region ImageIndex
		/// <summary>
		/// -1 means no image; measuring and drawing also skip an index whose image list entry is
		/// null.
		/// </summary>
		public int ImageIndex
		{
			get
			{
				return imageIndex;
			}
			set
			{
				imageIndex = value;
			}
		}
		#endregion
		#region ForeColor
		/// <summary>
		/// Text color used when the item is neither selected nor a separator.
		/// </summary>
		public Color ForeColor
		{
			get
			{
				return foreColor;
			}
			set
			{
				foreColor = value;
			}
		}
		#endregion
		#endregion
	}
}
