/*
 * Base class for every test class. Each test starts its own server on port 80 from seed.json and a
 * phone whose data folder is new under the temp path. Dispose stops both and deletes the phone's
 * data folder. Tests run one at a time because all of them bind the same port.
 */
using System;
using System.IO;
using BraleLio.Device;
using BraleLio.Server;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace BraleLio.Tests
{
	/// <summary>A fresh service stand-in on port 80 and a fresh phone for each test, as a user would run them.</summary>
	public abstract class JobTest : IDisposable
	{
		protected readonly ServiceStandIn Server = new ServiceStandIn ();
		protected readonly Phone Phone = new Phone ();
		protected string Screen;

		protected JobTest ()
		{
			Server.Start (80, Path.Combine (AppContext.BaseDirectory, "seed.json"));
			string data = Path.Combine (Path.GetTempPath (), "bralelio-test-" + Guid.NewGuid ().ToString ("N"));
			Phone.Start (data);
		}

		/// <summary>
		/// Runs the commands in order and keeps only the screen after the last one in Screen.
		/// </summary>
		protected string Do (params string[] commands)
		{
			foreach (string command in commands)
				Screen = Phone.Do (command);
			return Screen;
		}

		protected string SignIn (string username, string password)
		{
			return Do ("type txtUsername " + username, "type txtPassword " + password, "type txtAccount 127.0.0.1", "tap btnLogin");
		}

		public void Dispose ()
		{
			Phone.Stop ();
			Server.Stop ();
			try {
				Directory.Delete (Phone.DataDir, true);
			} catch (IOException) {
			}
		}
	}
}
