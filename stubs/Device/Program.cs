// Stand-in of the phone, as a program: one command a line from standard input, the screen printed after each.
using System;
using System.IO;

namespace BraleLio.Device
{
	static class Program
	{
		static int Main (string[] args)
		{
			string dataDir = Path.Combine (Path.GetTempPath (), "bralelio-device");
			for (int i = 0; i < args.Length; i++) {
				if (args [i] == "--data" && i + 1 < args.Length) {
					dataDir = args [++i];
				} else {
					Console.Error.WriteLine ("usage: Device [--data DIR]");
					return 2;
				}
			}

			// The screens go to standard output; what the app itself writes on the console goes to standard error, as to Android's log.
			var screen = Console.Out;
			Console.SetOut (Console.Error);

			// An exception the app leaves unhandled on a worker thread ends its process, as on Android: say why.
			AppDomain.CurrentDomain.UnhandledException += (sender, e) => screen.WriteLine ("crash: " + e.ExceptionObject);

			var phone = new Phone ();
			phone.Start (dataDir);
			screen.Write (phone.Screen ());
			string line;
			while ((line = Console.ReadLine ()) != null) {
				line = line.Trim ();
				// Commands from a file or a pipe are not on the terminal: show each before its screen.
				if (Console.IsInputRedirected)
					screen.WriteLine ("\n$ " + line);
				else
					screen.WriteLine ();
				if (line == "quit")
					break;
				screen.Write (phone.Do (line));
			}
			phone.Stop ();
			return 0;
		}
	}
}
