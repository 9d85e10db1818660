// Stand-in for the .NET Compact Framework's Microsoft.WindowsCE.Forms assembly, which no registry
// serves: only the MessageWindow and Message members that src/ uses. The window handle is the native
// address of the window procedure, which the coredll stand-in calls to send a message.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsCE.Forms
{
	public struct Message
	{
		public int Msg { get; set; }
		public IntPtr LParam { get; set; }
		public IntPtr Result { get; set; }
	}

	public class MessageWindow
	{
		private delegate IntPtr WindowProcedure(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

		// Kept alive for as long as the window, since native code calls it through Hwnd.
		private readonly WindowProcedure procedure;

		public MessageWindow()
		{
			procedure = Dispatch;
			Hwnd = Marshal.GetFunctionPointerForDelegate(procedure);
		}

		public IntPtr Hwnd { get; private set; }

		protected virtual void WndProc(ref Message m)
		{
		}

		private IntPtr Dispatch(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
		{
			Message m = new Message();
			m.Msg = msg;
			m.LParam = lParam;
			WndProc(ref m);
			return m.Result;
		}
	}
}
