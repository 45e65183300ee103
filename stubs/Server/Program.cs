// Stand-in of the BraleLio service: starts the server and waits until it is stopped.
// Usage: Server [--port N] [--seed PATH] [--verbose]
using System;
using System.Threading;

namespace BraleLio.Server
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 80;
			string seed = ServiceStandIn.DefaultSeedPath;
			bool verbose = false;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port))
				{
					i++;
				}
				else if (args[i] == "--seed" && i + 1 < args.Length)
				{
					seed = args[++i];
				}
				else if (args[i] == "--verbose")
				{
					verbose = true;
				}
				else
				{
					Console.Error.WriteLine("Usage: Server [--port N] [--seed PATH] [--verbose]");
					return 2;
				}
			}

			ServiceStandIn server = new ServiceStandIn();
			server.Verbose = verbose;
			try
			{
				server.Start(port, seed);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Could not start the BraleLio service stand-in: " + e.Message);
				return 1;
			}
			Console.WriteLine("BraleLio service stand-in listening on " + server.BaseUrl);

			ManualResetEvent stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) =>
			{
				e.Cancel = true;
				stop.Set();
			};
			AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
			stop.WaitOne();
			server.Stop();
			return 0;
		}
	}
}
