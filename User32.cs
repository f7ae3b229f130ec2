using System;
using System.Media;
using System.Runtime.InteropServices;
using System.Timers;

namespace PocketCloudAgent {
	/// <summary>
	/// User32 에 접근하기 위한 기본 클래스
	/// </summary>
	public class User32 {
		/// <summary>
		/// Frees an icon handle, such as the one returned by SHGetFileInfo.
		/// </summary>
		[DllImport("User32.dll")]
		public static extern Int32 DestroyIcon(IntPtr hIcon);
	}
}
