/*
 * Drives the emulated phone through push handling after signing in. The push token saved on the
 * device must match the push id the server holds, before and after a refresh. Incoming pushes
 * become numbered notifications with a sound and open their thread. The sound settings change what
 * plays, and background fetches write photos, sounds and the user's time zone. Server.Lock is
 * taken around each direct read or change of server records.
 */
using System;
using System.IO;
using SkiaSharp;
using Xunit;

namespace BraleLio.Tests
{
	public class PushTests : JobTest
	{
		/// <summary>
		/// Path of a file in the app's cache folder; tests pass names such as a thread's or a
		/// folder's cache file.
		/// </summary>
		string Cached (string name)
		{
			return Path.Combine (Phone.DataDir, "cache", name);
		}

		/// <summary>
		/// Trim drops surrounding whitespace such as a trailing newline, so the stored token can be
		/// compared as is with the server's copy.
		/// </summary>
		string Token ()
		{
			return File.ReadAllText (Path.Combine (Phone.DataDir, "gcm_token")).Trim ();
		}

		[Fact]
		public void TokenReachesServer ()
		{
			SignIn ("bob", "bob123");
			Assert.Contains ("* service started: RegistrationIntentService", Screen);
			string first = Server.PushIdOf ("bob");
			Assert.Equal (Token (), first);
			// After the refresh the device and server must agree again, and the value must differ
			// from the first one, so the new token was sent and the old one was not kept.
			Do ("refresh-token");
			Assert.Equal (Token (), Server.PushIdOf ("bob"));
			Assert.NotEqual (first, Server.PushIdOf ("bob"));
		}

		[Fact]
		public void PushShowsNotificationAndOpensThread ()
		{
			SignIn ("bob", "bob123");
			// Records the folder cache's write time so the check after the push can show the push
			// rewrote it.
			DateTime open = File.GetLastWriteTimeUtc (Cached ("7_2_Open"));
			// The thread's cache file must be absent, so any content found after the push can only
			// come from the push handling.
			Assert.False (File.Exists (Cached ("7_2_1030")));
			Do ("push fromName=Carol Chen message=New photos are up msgId=1030 urgent=false reply=false");
			Assert.Contains ("notification 0: id 1030 \"Carol Chen\" \"New photos are up\" sound raw/normal_beep icon yes", Screen);
			Assert.Contains ("* sound played: raw/normal_beep", Screen);
			Assert.Contains ("I'll send more tomorrow.", File.ReadAllText (Cached ("7_2_1030")));
			Assert.True (File.GetLastWriteTimeUtc (Cached ("7_2_Open")) > open);

			// Two pushes in one command: the urgent flag picks the urgent sound, and the reply
			// flag picks the reply sound and drops the icon; notifications are numbered in arrival
			// order.
			Do ("push fromName=Alice Admin message=Fire drill now msgId=1001 urgent=true reply=false",
				"push fromName=Dave Diaz message=See you msgId=1040 urgent=false reply=true");
			Assert.Contains ("notification 1: id 1001 \"Alice Admin\" \"Fire drill now\" sound raw/urgent_beep icon yes", Screen);
			Assert.Contains ("notification 2: id 1040 \"Dave Diaz\" \"See you\" sound raw/reply_beep icon no", Screen);

			Do ("notification 0");
			Assert.StartsWith ("== PrireLixDisplay", Screen);
			Assert.Contains ("Subject: Site visit photos", Screen);
			// Opening a notification removes it from the list.
			Assert.DoesNotContain ("notification 0: id 1030", Screen);

			// without an answer from the server the cached thread and folder stay
			Server.Stop ();
			// With the server stopped, a second push for the same thread must leave both cache
			// files with their earlier content.
			Do ("push fromName=Carol Chen message=Still there msgId=1030 urgent=false reply=false");
			Assert.Contains ("I'll send more tomorrow.", File.ReadAllText (Cached ("7_2_1030")));
			Assert.Contains ("Site visit photos", File.ReadAllText (Cached ("7_2_Open")));
		}

		[Fact]
		public void SoundsFollowSettings ()
		{
			SignIn ("bob", "bob123");
			// Side item 8 is Settings; tapping both toggles turns off the regular and urgent
			// sounds, while reply sounds stay on.
			Do ("home", "item side_navigation_listview 8", "tap playSoundRegular", "tap playSoundUrgent", "back");
			Do ("push fromName=Carol Chen message=Quiet msgId=1030 urgent=false reply=false",
				"push fromName=Alice Admin message=Still quiet msgId=1001 urgent=true reply=false",
				"push fromName=Carol Chen message=Loud msgId=1030 urgent=false reply=true");
			// The third push reuses the first push's id and takes over notification 0, so only two
			// remain. As a reply it still plays, while the urgent one plays nothing.
			Assert.Contains ("notification 0: id 1030 \"Carol Chen\" \"Loud\" sound raw/reply_beep", Screen);
			Assert.Contains ("notification 1: id 1001 \"Alice Admin\" \"Still quiet\" sound none", Screen);
		}

		[Fact]
		public void BackgroundDataReachesCache ()
		{
			SignIn ("bob", "bob123");
			Do ("item 2", "back");
			Assert.Contains ("0: bg #FFFF1493 | imgPhoto: image | toDisplayName: \"Carol Chen, Bob Baker\"", Screen);
			// The sender's photo is cached under its image hash; a fully transparent corner and a
			// fully opaque centre are required.
			using (SKBitmap picture = SKBitmap.Decode (Cached (Server.User ("carol").ImageHash))) {
				Assert.Equal (0, picture.GetPixel (0, 0).Alpha);
				Assert.Equal (255, picture.GetPixel (picture.Width / 2, picture.Height / 2).Alpha);
			}
			// The account sound file in the cache must match the server's bytes exactly.
			lock (Server.Lock)
				Assert.Equal (Server.State.AccountFiles ["userSounds/chime.mp3"], File.ReadAllBytes (Cached ("chime.mp3")));

			Do ("menu folderDisplayCompose");
			Assert.Contains ("lstUsers: 4 rows\n  0: chkUser: [ ] \"Alice Admin\"", Screen);
			// A user the server keeps but leaves out of the compose list must not appear.
			Assert.DoesNotContain ("Erin Former", Screen);

			lock (Server.Lock)
				Server.User ("bob").TimeZoneOffset = 9.5;
			Do ("restart");
			Assert.StartsWith ("== FolderDisplay", Screen);
			Assert.Equal (TimeZoneInfo.Local.GetUtcOffset (DateTime.Now).TotalHours, Server.User ("bob").TimeZoneOffset);
		}
	}
}
