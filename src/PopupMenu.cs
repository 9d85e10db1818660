using Microsoft.WindowsCE.Forms;
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
	/// <summary>
	/// Context menu whose items are built as native owner-drawn entries; a hidden message window
	/// measures and draws them and turns the returned command id back into an item.
	/// </summary>
	public class PopupMenu : System.Windows.Forms.ContextMenu
    {
        #region private fields
		/// <summary>
		/// Every separator uses this one command id so the measure handler can tell separators
		/// apart, and it must never equal a normal item index.
		/// </summary>
		private const int SEPARATOR_ID		= 11111;
		protected const int DPISETTING		= 96;
		private int menuIndex				= 0;
		internal PopupMenuItemCollection itemList;
		internal Hashtable parentList;
		private ArrayList itemsArr;
		internal int		menuWidth;
		private IntPtr hMainMenu;
		/// <summary>
		/// Starts true so the first Show builds the native menu; every change to the collections
		/// sets it again.
		/// </summary>
		private bool rebuildMenu			= true;
		private MessagePump message;

		private ImageList imageList;
		private Image backgroundImage;
		internal Font font;
		private Hashtable menuList;
		#endregion
		
		#region constructor and destructor

		#region Constructor
		#region PopupMenu()
		public PopupMenu()
		{
			hMainMenu			= new IntPtr(0);
			parentList			= new Hashtable();
			itemsArr			= new ArrayList();
			itemList			= new PopupMenuItemCollection(this);
			font				= new Font("Tahoma", 8, FontStyle.Bold);

			message = new MessagePump(this);

			menuList			= new Hashtable();
		}
		#endregion
		
		#endregion
		#endregion
		
		#region methods
        #region Show(Control ctrl, Point pos)
        public virtual void Show(Control ctrl, Point pos)
		{
			Show(pos);
		}
		#endregion
		
		#region Show(Point pos)
		/// <summary>
		/// Rebuilds the native menu only when the structure has changed, then tracks it in a
		/// blocking call and raises Click on the chosen item.
		/// </summary>
		public void Show(Point pos)
		{
			// re-create menu if it happens when
			// new item added or inserted or menu structure
			// or parents structure has been changed
			if(rebuildMenu)
			{
				// Clear whole menu structure if it already exist
				if((int)hMainMenu > 0)Native.DestroyMenu(hMainMenu);
				
				hMainMenu = Native.CreatePopupMenu();

				menuList.Clear();
				this.parentList.Clear();
				// BuildMenu increments before use, so the first item gets index 0, which matches
				// its position in itemsArr.
				menuIndex = -1;

				// itemsArr is cleared before the rebuild because itemData indexes into it, so the
				// list order must follow the order of the build.
				this.itemsArr.Clear();
				this.BuildMenu(hMainMenu, this.itemList);
				this.rebuildMenu = false;
			}
			
			// The message window owns the menu, so the WM_MEASUREITEM and WM_DRAWITEM messages for
			// its items reach MessagePump.
			int returnedMenuValue = Native.TrackPopupMenuEx(hMainMenu, Native.TPM_RETURNCMD, pos.X,pos.Y, this.message.Hwnd, IntPtr.Zero);
			
			// Items are keyed by the string form of their command id, their index plus one, so a
			// dismissed menu (0) finds none.
			PopupMenuItem item = (PopupMenuItem)this.menuList[returnedMenuValue.ToString()];
			
			if (item != null)
			{
				item.RaiseClick(new EventArgs());
			}
		}
		#endregion

		#region OnPopup(EventArgs e)
		protected override void OnPopup(EventArgs e)
		{
			Native.POINT pos = new Native.POINT();
			
			Native.GetCursorPos(ref pos);
			
			this.Show(Control.MousePosition);
		}
		#endregion

		#region public properties
		#region BackgroundImage
		public Image BackgroundImage
		{
			get
			{
				return backgroundImage;
			}
			set
			{
				backgroundImage = value;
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
		#region ImageList
		public ImageList ImageList
		{
			get
			{
				return imageList;
			}
			set
			{
				imageList = value;
			}
		}
		#endregion
		#endregion
		#endregion
		
		#region internal methods
		#region RemoveMenu(int index)
		internal void RemoveMenu(int index)
		{
			PopupMenuItem item	= this.itemList[index];
			try
			{
				Native.DeleteMenu(hMainMenu, index, Native.MF_BYPOSITION);
			}
			catch
			{
			}
			
		}
		#endregion
		#region MeasureString(String text, Font font)
		/// <summary>
		/// Measures the text in pixels with the font selected into a memory DC; the 100 pixel limit
		/// only changes the fit count, not the size returned.
		/// </summary>
		internal SizeF MeasureString(string text, Font font)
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
		private Color GetBackColor(System.Drawing.Bitmap image)
		{
			return image.GetPixel(0,0);
		}
		
		#region BuildMenu(IntPtr hMenu, PopupMenuItemCollection itemList)
		/// <summary>
		/// Walks the items depth first and appends each one with its running index as item data,
		/// which is also its position in itemsArr; each item and its collection are tied to this menu.
		/// </summary>
		private void BuildMenu(IntPtr hMenu, PopupMenuItemCollection itemList)
		{            
			menuIndex++;
            for (int i = 0; i < itemList.Count; i++)
            {
				PopupMenuItem item = itemList[i];				
                item.nativeIndex = menuIndex;
				item.menuBase = this;
				item.MenuItems.menuBase = this;

				// If this item is a parent menu then create
				// popup menu and add handle it. Otherwise create
				// single menu item and add it also to menu list
				if (item.MenuItems.Count > 0)
				{
					IntPtr hParent = Native.CreatePopupMenu();	
					item.m_hParent	= hMenu;

                    // For a submenu the command id holds the child menu handle and the item data
                    // holds the index; the child items come right after it in itemsArr.
                    Native.AppendMenu(hMenu, Native.MF_POPUP | Native.MF_OWNERDRAW, (int)hParent, menuIndex);

					itemsArr.Add(item);

					BuildMenu(hParent, item.MenuItems);
				}
				else
				{
					if(item.Text == "-")
					{
						// Separators share one command id but take their own index, like any item.
						Native.AppendMenu(hMenu, Native.MF_SEPARATOR | Native.MF_OWNERDRAW, SEPARATOR_ID, menuIndex);
					}
					else
					{
						Native.AppendMenu(hMenu, Native.MFT_STRING | Native.MF_OWNERDRAW, menuIndex + 1, menuIndex);
					}

					itemsArr.Add(item);

					menuList.Add((menuIndex + 1).ToString(), item);

                    menuIndex++;
				}
			}
			
			// Records which collection fills each native menu handle; a handle that appears twice
			// would make Add throw.
			parentList.Add(hMenu, itemList);
		}
		#endregion
		
		#endregion
		#region PopupMenuItemCollection class
		/// <summary>
		/// Item list shared by the menu and by each item; every change marks the owning menu for a
		/// rebuild or updates itemsArr.
		/// </summary>
		public class PopupMenuItemCollection : System.Collections.CollectionBase
		{
			#region private fields
			internal PopupMenu	menuBase;
			private Menu		parentMenu;
			#endregion

			#region constructor and destructor

			#region Constructor
			#region PopupMenuItemCollection()
			internal PopupMenuItemCollection()
			{
			}
			#endregion
			#region PopupMenuItemCollection
			internal PopupMenuItemCollection(Menu parentMenu)
			{
				this.parentMenu	= parentMenu;

				if(parentMenu is PopupMenu)
				{
					menuBase	= parentMenu as PopupMenu;
				}
			}
			#endregion
			#endregion
			#endregion

            public int Add(PopupMenuItem menuItem)
            {
                menuItem.MenuBase	= parentMenu;

				if(menuBase != null)
				{
                    menuBase = menuItem.menuBase;
					menuBase.rebuildMenu	= true;
				}
				
                return List.Add(menuItem);
			}

			public int Add(object menuItem)
			{
				PopupMenuItem item	= menuItem as PopupMenuItem;

				if(item != null)
				{
					// Add object also to itemsArr for updated drawing operation
					if (menuBase != null)
					{
						menuBase.itemsArr.Add(menuItem);
						menuBase.rebuildMenu	= true;
					}


					item.MenuBase		= menuBase;
					if (menuBase != null) item.Font	= menuBase.font;

					return List.Add(item);
				}
				
				return -1;
			}

            public int Count
            {
				get
				{
					return List.Count;
				}
            }

			public PopupMenuItem this[int index]
			{
				get
				{
					return (PopupMenuItem)List[index];
				}
                set
				{
					value.MenuBase	= parentMenu;
					if(menuBase != null) menuBase.rebuildMenu	= true;
					List[index] = value;
				}
			}

            public bool Contains(PopupMenuItem value)
            {
                return List.Contains(value);
            }

			public void Clear()
			{
				// The count is taken once and index 0 is removed each time, so every original
				// entry goes even though the list shrinks.
				for(int i=0,count=List.Count;i<count;i++)
				{
					RemoveAt(0);
				}
			}

            public bool Contains(object value)
            {
				return List.Contains((MenuItem)value);
			}

            public int IndexOf(PopupMenuItem value)
            {
                return List.IndexOf(value);
			}

			public int IndexOf(object value)
			{
				return List.IndexOf((PopupMenuItem)value);
			}


			public void Insert(int index, object value)
			{
				PopupMenuItem item	= value as PopupMenuItem;

				if(item != null)
				{
					// Add object also to itemsArr for updated drawing operation
					if (menuBase != null)
					{
						menuBase.itemsArr.Insert(index, item);
						menuBase.rebuildMenu	= true;
					}

					item.MenuBase		= menuBase;
					if (menuBase != null) item.Font	= menuBase.font;

					List.Insert(index, item);
				}
			}
            
			public bool IsFixedSize
			{
				get
				{
					return true;
				}
			}

            public bool IsReadOnly
            {
				get
				{
					return true;
				}
			}

			public void Remove(object value)
			{
				int index = List.IndexOf(value);
				if(index > -1)
				{
					RemoveAt(index);
				}
			}

			public void RemoveAt(int index)
			{
				PopupMenuItem item = (PopupMenuItem)List[index];
				
				if(menuBase != null)
				{
					// The next Show rebuilds the native menu without the item.
					menuBase.rebuildMenu	= true;
				}

				List.RemoveAt(index);

				item.menuBase = null;
			}

			public void CopyTo(System.Array array, int index)
			{
				List.CopyTo(array, index);
			}

            public bool IsSynchronized
            {
				get
				{
					return false;
				}
			}

			public object SyncRoot
			{
				get
				{
					return this;
				}
			}

			public System.Collections.IEnumerator GetEnumerator()
			{
				return List.GetEnumerator();
			}
		}
		#endregion
		
		#region MessagePump class
		/// <summary>
		/// Hidden window that receives the owner-draw messages raised while the popup is being
		/// tracked and sends them to the items.
		/// </summary>
		internal class MessagePump : MessageWindow
		{
			private PopupMenu				popupMenu;
			private IntPtr					hdc;
			private System.Drawing.Graphics	graphics;
			
			public MessagePump(PopupMenu menu)
			{
				this.popupMenu	= menu;
			}
			
			protected override void WndProc(ref Microsoft.WindowsCE.Forms.Message msg)
			{
				// Process WM_MEASUREITEM
				if (msg.Msg == Native.WM_MEASUREITEM)
				{
					Native.MEASUREITEMSTRUCT mis = (Native.MEASUREITEMSTRUCT)Marshal.PtrToStructure(msg.LParam, typeof(Native.MEASUREITEMSTRUCT));
					int itemHeight	= 0;

					// Separator items get an initial height of 3,
					// all other items an initial height of 20
					if(mis.itemID == PopupMenu.SEPARATOR_ID)
						itemHeight = 3;
					else
						itemHeight = 20;

					MeasureItemEventArgs args = new MeasureItemEventArgs(graphics, mis.itemData, itemHeight);
					// Each item starts at 50 pixels wide before its own measure code runs.
					args.ItemWidth = 50;
					PopupMenuItem item = (PopupMenuItem)popupMenu.itemsArr[mis.itemData];
					item.WmMeasureItem(args);

					mis.itemHeight	= args.ItemHeight;
					mis.itemWidth	= args.ItemWidth;
					
					Marshal.StructureToPtr(mis, msg.LParam, false);
				}

				// Process WM_DRAWITEM
				if(msg.Msg == Native.WM_DRAWITEM)
				{
					Native.DRAWITEMSTRUCT dis = (Native.DRAWITEMSTRUCT)Marshal.PtrToStructure(msg.LParam, typeof(Native.DRAWITEMSTRUCT));

					// Re-allocate all resources only if something is changed
					if (hdc != dis.hDC)
					{
						if (graphics != null) graphics.Dispose();
						graphics	= Graphics.FromHdc(dis.hDC);
						hdc			= dis.hDC;
					}

					
					PopupMenuItem item = (PopupMenuItem)popupMenu.itemsArr[dis.itemData];
					
					// Select correct draw state to value
					DrawItemState state	= DrawItemState.None;
					if((dis.itemState & Native.ODS_SELECTED) == Native.ODS_SELECTED)
						state				= DrawItemState.Selected;
					else
						state				= DrawItemState.None;
					
					// Set bounds
                    System.Drawing.Rectangle bounds		= new Rectangle(dis.rcItem.left, dis.rcItem.top, dis.rcItem.right - dis.rcItem.left, dis.rcItem.bottom - dis.rcItem.top);
					
					// Set event arguments
					DrawItemEventArgs args	= new DrawItemEventArgs(graphics, item.Font, bounds, dis.itemData, state);
					
					// Send event to our PopupMenuItem class to handle it
					item.WmDrawItem(args);
				}
				
				// The result is set before the base handler runs, which may overwrite it.
				msg.Result = (System.IntPtr)(-1);
				base.WndProc (ref msg);
			}
		}
		#endregion
	}
}
