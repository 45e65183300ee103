// Stand-in of Java.IO from Mono.Android: File over the file system.
using System;

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		readonly string path;

		public File (string pathname)
		{
			// ArgumentNullException here, where Java throws NullPointerException.
			if (pathname == null)
				throw new ArgumentNullException (nameof (pathname));
			path = pathname;
		}

		public bool Exists ()
		{
			return System.IO.File.Exists (path) || System.IO.Directory.Exists (path);
		}

		// As in Java: false instead of an exception, and a folder only when it is empty.
		public bool Delete ()
		{
			try {
				if (System.IO.File.Exists (path)) {
					System.IO.File.Delete (path);
					return true;
				}
				if (System.IO.Directory.Exists (path)) {
					System.IO.Directory.Delete (path, false);
					return true;
				}
			} catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) {
			}
			return false;
		}

		// Null when this is not a folder, as in Java.
		public File[] ListFiles ()
		{
			if (!System.IO.Directory.Exists (path))
				return null;
			try {
				return Array.ConvertAll (System.IO.Directory.GetFileSystemEntries (path), p => new File (p));
			} catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) {
				return null;
			}
		}

		// Milliseconds since 1970-01-01 UTC; 0 when there is no such file.
		public long LastModified ()
		{
			if (!Exists ())
				return 0;
			return new DateTimeOffset (System.IO.File.GetLastWriteTimeUtc (path)).ToUnixTimeMilliseconds ();
		}

		public override string ToString () => path;
	}
}
