/*
 * Provides extension methods on Android Context and on .NET FileSystemInfo. The Context methods
 * hide the soft keyboard and fetch a LayoutInflater. The FileSystemInfo methods test whether an
 * entry is a directory, a file or visible. Each file test returns false for a null or nonexistent
 * entry.
 */
using System.IO;
using Android.Runtime;
using Android.Views;
using Android.Content;
using Android.Views.InputMethods;

namespace ZenlaTix.Droid
{
	public static class Helpers
	{
		/// <summary>
		/// Hides the soft keyboard shown for the view's window.
		/// </summary>
		public static void HideKeyboard(this Context context, View view)
		{
			var inputMethodManager = (InputMethodManager)context.GetSystemService(Context.InputMethodService);
			inputMethodManager.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
		}

		public static LayoutInflater GetLayoutInflater(this Context context)
		{
			// GetSystemService returns a Java object, so JavaCast is needed to get the managed
			// LayoutInflater wrapper.
			return context.GetSystemService(
				Context.LayoutInflaterService).JavaCast<LayoutInflater>();
		}

		public static bool IsDirectory(this FileSystemInfo fsi)
		{
			if (fsi == null || !fsi.Exists)
				return false;

			// The Directory attribute is checked as a bit flag, so other attributes set on the
			// same entry do not affect the result.
			if ((fsi.Attributes & FileAttributes.Directory) ==
				FileAttributes.Directory)
			{
				return true;
			}
			return false;
		}

		public static bool IsFile(this FileSystemInfo fsi)
		{
			if (fsi == null || !fsi.Exists)
				return false;

			// Since only directories and files are 
			// used, simply return the opposite of IsDirectory

			return !fsi.IsDirectory();
		}

		public static bool IsVisible(this FileSystemInfo fsi)
		{
			if (fsi == null || !fsi.Exists)
				return false;

			// An entry is visible unless its Hidden attribute bit is set.
			if ((fsi.Attributes &
				FileAttributes.Hidden) == FileAttributes.Hidden)
				return false;

			return true;
		}


	}
}
