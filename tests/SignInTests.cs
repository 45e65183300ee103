/*
 * Checks signing in on the emulated phone and what follows it. This covers the empty login form
 * and signing in to the Open folder. It also covers field checks and a server rejection, and
 * resuming the session after a restart. Opening a thread from a push is checked before and after a
 * restart. The folder's rows, filter and refresh are checked, and so is the placeholder row of an
 * empty folder.
 */
using System.Linq;
using Xunit;

namespace BraleLio.Tests
{
	public class SignInTests : JobTest
	{
		/// <summary>
		/// A reply push for thread 1030, used before and after a restart.
		/// </summary>
		const string Push = "push fromName=Carol Chen message=More photos msgId=1030 urgent=false reply=true";

		[Fact]
		public void StartOpensLogin ()
		{
			// Screen is read straight from the phone because this test runs no command first.
			Assert.StartsWith ("== Login", Screen = Phone.Screen ());
			Assert.Contains ("txtUsername:", Screen);
			Assert.Contains ("txtPassword:", Screen);
			Assert.Contains ("txtAccount:", Screen);
			Assert.Contains ("btnLogin: \"Login\"", Screen);
		}

		[Fact]
		public void SignInShowsOpenFolder ()
		{
			SignIn ("bob", "bob123");
			Assert.StartsWith ("== FolderDisplay \" Open\"", Screen);
			Assert.Contains ("Logging in...", Screen);
			Assert.Contains ("URGENT - Server room is overheating", Screen);
		}

		[Fact]
		public void EmptyFieldFocusesItAndWrongPasswordShowsServerMessage ()
		{
			// Each login tap with a field left empty focuses that field and starts no login: first
			// the password, then the account, then a cleared username.
			Do ("type txtUsername bob", "tap btnLogin");
			Assert.Contains ("txtPassword: [] hint \"Password\" (focus)", Screen);
			Do ("type txtPassword wrong", "tap btnLogin");
			Assert.Contains ("txtAccount: [] hint \"Account\" (focus)", Screen);
			Assert.DoesNotContain ("Logging in...", Screen);
			Do ("type txtAccount 127.0.0.1", "type txtUsername", "tap btnLogin");
			Assert.Contains ("txtUsername: [] hint \"Username\" (focus)", Screen);
			Assert.DoesNotContain ("Logging in...", Screen);

			// With every field filled, the wrong password reaches the server; its message appears
			// in a dialog over the login screen, and ok closes it.
			Do ("type txtUsername bob", "tap btnLogin");
			Assert.StartsWith ("== Login", Screen);
			Assert.Contains ("message \"Invalid username or password.\"", Screen);
			Assert.StartsWith ("== Login", Do ("ok"));
			Assert.DoesNotContain ("dialog", Screen);
		}

		[Fact]
		public void RestartResumesTheSession ()
		{
			SignIn ("bob", "bob123");
			// The saved session lets the restart skip the login, so "Logging in..." never appears.
			Do ("restart");
			Assert.StartsWith ("== FolderDisplay \" Open\"", Screen);
			Assert.DoesNotContain ("Logging in...", Screen);
			Assert.Contains ("Site visit photos", Screen);
		}

		[Fact]
		public void PushTapOpensTheThreadAlsoAfterRestart ()
		{
			SignIn ("bob", "bob123");
			Do (Push);
			Assert.Contains ("notification 0: id 1030 \"Carol Chen\" \"More photos\"", Screen);
			Do ("notification 0");
			Assert.StartsWith ("== PrireLixDisplay", Screen);
			Assert.Contains ("Subject: Site visit photos", Screen);

			// After the restart the push's notification must still open the thread, not the login
			// screen.
			Do ("back", "restart", Push, "notification 0");
			Assert.StartsWith ("== PrireLixDisplay", Screen);
			Assert.Contains ("Subject: Site visit photos", Screen);
			Assert.DoesNotContain ("== Login", Screen);
		}

		[Fact]
		public void FolderShowsThreadsFiltersAndRefreshes ()
		{
			SignIn ("bob", "bob123");
			// Takes the urgent thread's row line so its colours and texts are checked on one row.
			string row = Screen.Split ('\n').First (l => l.Contains ("URGENT - Server room is overheating"));
			Assert.Contains ("bg #FFFF1493", row);
			Assert.Contains ("toDisplayName: \"Alice Admin, Bob Baker, Carol Chen\" color #FFFFFFFF", row);
			Assert.Contains ("messageText: \"Facilities are on their way, they should be here in 30 minutes.\"", row);
			Assert.Matches ("dateTime: \"\\w+ ?\\d*\" color #FF6495ED \\| subject: \"Lunch on Thursday\\?\" color #FF000000", Screen);

			// Tapping row 1's photo swaps it for a check image and changes the row's background.
			Do ("tap 1 imgPhoto");
			Assert.Contains ("1: bg #FFFFFFE0 | imgPhoto: image drawable/check48", Screen);
			// The filter narrows the rows as typed; back restores all 7 rows and hides the filter
			// box.
			Do ("item 1", "search", "type txtFilter lunch");
			Assert.Contains ("lstBraleLio: 1 rows", Screen);
			Assert.Contains ("Lunch on Thursday?", Screen);
			Assert.Contains ("lstBraleLio: 4 rows", Do ("type txtFilter carol"));
			Assert.Contains ("lstBraleLio: 1 rows", Do ("type txtFilter safety training"));
			Assert.Contains ("lstBraleLio: 7 rows", Do ("back"));
			Assert.DoesNotContain ("txtFilter", Screen);

			lock (Server.Lock)
				Server.State.Threads.Find (t => t.Id == 1040).Subject = "Lunch moved to Friday";
			Do ("menu folderDisplayRefreshButton");
			Assert.Contains ("subject: \"Lunch moved to Friday\"", Screen);
		}

		[Fact]
		public void EmptyFolderLeadsToFoldersList ()
		{
			SignIn ("dave", "dave123");
			// Side item 5 opens the Saved folder, which is empty for this user; tapping its
			// placeholder row opens the folders list.
			Do ("home", "item side_navigation_listview 5");
			Assert.StartsWith ("== FolderDisplay \" Saved\"", Screen);
			Assert.Contains ("toDisplayName: \"No BraleLio in this folder\"", Screen);
			Assert.StartsWith ("== FoldersList", Do ("item 0"));
		}
	}
}
