// Stand-in of Android.Provider, Android.Content.ContentResolver and Android.Database from Mono.Android.
using System;

namespace Android.Provider
{
	public static class Settings
	{
		public static class System
		{
			public const string AirplaneModeOn = "airplane_mode_on";

			// The device's settings: airplane mode is off; other names give the default.
			public static int GetInt (Android.Content.ContentResolver cr, string name, int def)
			{
				return name == AirplaneModeOn ? 0 : def;
			}
		}
	}

	public static class MediaStore
	{
		public static class MediaColumns
		{
			public const string Data = "_data";
		}
	}
}

namespace Android.Content
{
	public class ContentResolver : Java.Lang.Object
	{
		// One row: the "_data" column is the file's path for a file: uri and null for any other; other columns are null.
		public Android.Database.ICursor Query (Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			if (uri == null)
				throw new ArgumentNullException (nameof (uri));
			// A null projection gives only the _data column here; on Android it gives all columns.
			var columns = projection ?? new [] { Android.Provider.MediaStore.MediaColumns.Data };
			var row = new string [columns.Length];
			for (int i = 0; i < columns.Length; i++)
				if (columns [i] == Android.Provider.MediaStore.MediaColumns.Data && uri.Scheme == "file")
					row [i] = uri.Path;
			return new Android.Database.RowCursor (columns, row);
		}
	}
}

namespace Android.Database
{
	public interface ICursor : IDisposable
	{
		int GetColumnIndexOrThrow (string columnName);
		bool MoveToFirst ();
		string GetString (int columnIndex);
		bool Requery ();
	}

	// A cursor over a single row.
	sealed class RowCursor : ICursor
	{
		readonly string[] columns;
		readonly string[] row;
		bool onRow, closed;

		public RowCursor (string[] columns, string[] row)
		{
			this.columns = columns;
			this.row = row;
		}

		public int GetColumnIndexOrThrow (string columnName)
		{
			int index = Array.IndexOf (columns, columnName);
			if (index == -1)
				throw new ArgumentException ("column '" + columnName + "' does not exist");
			return index;
		}

		public bool MoveToFirst ()
		{
			onRow = true;
			return true;
		}

		public string GetString (int columnIndex)
		{
			if (!onRow)
				throw new InvalidOperationException ("Index -1 requested, with a size of 1");
			return row [columnIndex];
		}

		public bool Requery ()
		{
			onRow = false;
			return !closed;
		}

		public void Dispose ()
		{
			closed = true;
		}
	}
}
