/*
 * Window procedure delegate plus a window class struct whose two string fields marshal as pointers
 * to UTF-16 strings; a C# struct keeps field declaration order by default, so reordering fields
 * changes its layout.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix.Evrovex.ClientFulfillmentApp.Interop
{
	public delegate long WindowProcedureHandler(IntPtr hwnd, uint uMsg, uint wparam, uint lparam);
	
	public struct WindowClass
	{
		public uint style;
		public WindowProcedureHandler lpfnWndProc;
		public int cbClsExtra;
		public int cbWndExtra;
		public IntPtr hInstance;
		public IntPtr hIcon;
		public IntPtr hCursor;
		public IntPtr hbrBackground;
		
		[MarshalAs(UnmanagedType.LPWStr)]
		public string lpszMenuName;
		
		[MarshalAs(UnmanagedType.LPWStr)]
		public string lpszClassName;
	}
}
