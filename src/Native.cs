/*
 * Gathers the Windows CE constants, P/Invoke declarations and structure layouts that the menu code
 * uses to build native popup menus, show them, and answer owner-draw measure and draw messages.
 * Constants are bit flags that callers combine with OR. The imports bind to coredll and aygshell,
 * and the structures mirror native layouts so that message parameters can be marshalled into them
 * and back.
 */
using System;
using System.Runtime.InteropServices;

namespace OpenNETCF.Windows.Forms
{
	internal class Native
	{
		/// <summary>
		/// Item state bits reported in a draw request's itemState; code tests them with a bitwise
		/// AND, and the DrawItemState enum reuses the selected, disabled and focus values.
		/// </summary>
		internal const int ODS_SELECTED     = 0x0001;
		internal const int ODS_GRAYED       = 0x0002;
		internal const int ODS_DISABLED     = 0x0004;
		internal const int ODS_CHECKED      = 0x0008;
		internal const int ODS_FOCUS        = 0x0010;
            
		/// <summary>
		/// Draw action bits, saying whether a draw request covers the whole item or only a change
		/// of selection or focus.
		/// </summary>
		internal const int ODA_DRAWENTIRE   = 0x0001;
		internal const int ODA_SELECT       = 0x0002;
		internal const int ODA_FOCUS        = 0x0004;
            
		/// <summary>
		/// Alignment and behaviour flags for TrackPopupMenuEx; with TPM_RETURNCMD the call returns
		/// the chosen command id, or zero when the menu is dismissed, instead of sending a command
		/// message.
		/// </summary>
		internal const int TPM_LEFTALIGN    = 0x0000;
		internal const int TPM_CENTERALIGN  = 0x0004;
		internal const int TPM_RIGHTALIGN   = 0x0008;
		internal const int TPM_TOPALIGN     = 0x0000;
		internal const int TPM_VCENTERALIGN = 0x0010;
		internal const int TPM_BOTTOMALIGN  = 0x0020;
            
		internal const int TPM_HORIZONTAL   = 0x0000;
		internal const int TPM_VERTICAL     = 0x0040;

		internal const int TPM_NONOTIFY     = 0x0080;
		internal const int TPM_RETURNCMD    = 0x0100;

		/// <summary>
		/// Messages the owner window receives for each owner-drawn item: measure before the menu
		/// shows, and draw whenever an item needs painting.
		/// </summary>
		internal const int WM_DRAWITEM      = 0x002B;
		internal const int WM_MEASUREITEM   = 0x002C;

		/// <summary>
		/// Flags for adding and deleting menu items; they combine with OR, so MF_POPUP |
		/// MF_OWNERDRAW gives 0x110.
		/// </summary>
		internal const int MF_BYCOMMAND     = 0x00000;
		internal const int MF_BYPOSITION    = 0x00400;
            
		internal const int MF_SEPARATOR     = 0x00800;
            
		internal const int MF_ENABLED       = 0x00000;
		internal const int MF_GRAYED        = 0x00001;
            
		internal const int MF_UNCHECKED     = 0x00000;
		internal const int MF_CHECKED       = 0x00008;
            
		internal const int MF_STRING        = 0x00000;
		internal const int MF_OWNERDRAW     = 0x00100;
		internal const int MF_POPUP         = 0x00010;
            
		internal const int MF_MENUBARBREAK  = 0x00020;
		internal const int MF_MENUBREAK     = 0x00040;

		internal const int MF_UNHILITE      = 0x00000;
		internal const int MF_HILITE        = 0x00080;

		internal const int MF_END           = 0x00080;
            
		/// <summary>
		/// The MFT names alias the matching MF values, so either spelling gives the same bits.
		/// </summary>
		internal const int MFT_STRING       = MF_STRING;
		internal const int MFT_MENUBARBREAK = MF_MENUBARBREAK;
		internal const int MFT_MENUBREAK    = MF_MENUBREAK;
		internal const int MFT_OWNERDRAW    = MF_OWNERDRAW;
		internal const int MFT_RADIOCHECK   = 0x00000200;
		internal const int MFT_SEPARATOR    = MF_SEPARATOR;

		/// <summary>
		/// Create a memory device context that is compatible with a specified device.
		/// </summary>
		[DllImport("coredll.dll", SetLastError=true)]
		public static extern IntPtr CreateCompatibleDC(IntPtr   hdc);
		
		/// <summary>
		/// Select an object into the specified device context (DC).
		/// The new object replaces the previous object of the same type.
		/// </summary>
		[DllImport("coredll", SetLastError=true)]
		public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
		
		[DllImport("coredll", SetLastError=true)]
		public static extern IntPtr DeleteObject(IntPtr hObject);

		[DllImport("coredll", SetLastError=true)]
		public static extern int DeleteDC(IntPtr hDC);
		
		// Helper functions for native win32 api
		[DllImport("coredll.dll", SetLastError=true)]
		public static extern int GetTextExtentExPoint(IntPtr hdc, string lpszStr,
													  int cchString, int nMaxExtent,
													  out int lpnFit, int[] alpDx,
													  ref SIZE lpSize);

		/// <summary>
		/// With MF_BYPOSITION, uPosition is a zero-based position rather than a command id.
		/// </summary>
		[DllImport("coredll.dll")]
        internal static extern int DeleteMenu(IntPtr hMenu, 
			int uPosition,
			int uFlags);
            
        [DllImport("coredll.dll")]
		internal static extern IntPtr CreatePopupMenu();

		/// <summary>
		/// Destroys the menu with all its entries and submenus.
		/// </summary>
		[DllImport("coredll.dll")]
		internal static extern int DestroyMenu(IntPtr hMenu);
		
		[DllImport("coredll.dll")]
		internal static extern int InsertMenu(IntPtr hMenu, 
			uint uPosition, 
			uint uFlags, 
			uint uIDNewItem, 
			int lpNewItem);
            
		/// <summary>
		/// For owner-drawn items the last argument is not text but a value handed back as itemData
		/// in measure and draw requests; the menu code passes the item's running index.
		/// </summary>
		[DllImport("coredll.dll")]
		internal static extern int AppendMenu(IntPtr hMenu,
			int uFlags,
			int uIDNewItem,
			int lpNewItem);
            
		/// <summary>
		/// Overload that passes a string, for plain text items.
		/// </summary>
		[DllImport("coredll.dll")]
		internal static extern int AppendMenu(IntPtr hMenu,
			int uFlags,
			int uIDNewItem,
			string lpNewItem);

		/// <summary>
		/// The window handle given here receives the owner-draw messages while the menu is tracked.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint="TrackPopupMenuEx")]
		internal static extern int TrackPopupMenuEx(IntPtr hmenu,
			int uFlags,
			int x,
			int y,
			IntPtr hwnd,
			IntPtr lptpm);

		[DllImport("coredll.dll")]
		internal static extern IntPtr GetSubMenu(IntPtr hMenu, int nPos);

		[DllImport("aygshell.dll")]
		internal static extern IntPtr SHFindMenuBar(IntPtr hwnd);

		/// <summary>
		/// Field order matches the native layout, because Marshal.PtrToStructure reads the
		/// message's pointer into it field by field.
		/// </summary>
		internal struct DRAWITEMSTRUCT
		{
			internal int CtlType;
            internal int CtlID;
            internal int itemID;
            internal int itemAction;
            internal int itemState;
            internal IntPtr hwndItem;
            internal IntPtr hDC;
            internal RECT rcItem;
            internal int itemData;
		}

		/// <summary>
		/// Handlers fill itemWidth and itemHeight, and the structure is then written back with
		/// Marshal.StructureToPtr so the system reads the size.
		/// </summary>
		internal struct MEASUREITEMSTRUCT
		{
			internal int CtlType;
            internal int CtlID;
            internal int itemID;
            internal int itemWidth;
            internal int itemHeight;
            internal int itemData;
		}
        
		
		/// <summary>
		/// Holds edges, not a size: width is right minus left.
		/// </summary>
		internal struct RECT
		{
			internal int left;
			internal int top;
			internal int right;
			internal int bottom;
		}

		
		[DllImport("coredll.dll")]
		internal static extern int GetCursorPos(ref POINT lpPoint);
		
		
		internal struct POINT
		{
			public int x;
			public int y;
		}
        public struct SIZE
        {
            public int width;
            public int height;
        }
		
	}
}
