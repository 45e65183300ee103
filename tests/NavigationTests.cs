/*
 * Tests the side menu the app shows on the home command. The tests check that each row opens the
 * right screen or intent, that the menu opens and closes over the screens that have it, and that
 * Logout returns to the login screen with every screen closed and the server's session and push id
 * cleared. The Menu text appearing in a screen marks the menu as open.
 */
using Xunit;

namespace BraleLio.Tests
{
	public class NavigationTests : JobTest
	{
		const string Menu = "side_navigation_listview: 13 rows";

		/// <summary>
		/// Asserts the menu is open before picking a row, so a missing menu fails here and not at a
		/// later step.
		/// </summary>
		string Pick (int item)
		{
			Assert.Contains (Menu, Do ("home"));
			return Do ("item side_navigation_listview " + item);
		}

		[Fact]
		public void SideMenuOpensEveryScreen ()
		{
			SignIn ("bob", "bob123");
			Assert.Contains ("  10: \"BraleLio on Facebook\"", Do ("home"));
			Assert.Contains ("  12: \"Logout\"", Screen);
			Assert.DoesNotContain (Menu, Do ("back"));
			Assert.StartsWith ("== FolderDisplay \" Open\"", Screen);

			string[] opens = { "== Compose", "== Calendar", "== Todo", "== FoldersList", "== FolderDisplay \" Open\"",
				"== FolderDisplay \" Saved\"", "== FolderDisplay \" Sent\"", "== FolderDisplay \" Trash\"", "== Settings",
				"== About", null, "== Help" };
			for (int i = 0; i < opens.Length; i++) {
				// Row 10 hands off to a browser intent and opens no screen, so there is nothing to
				// go back from.
				if (opens [i] == null) {
					Assert.Contains ("* intent: android.intent.action.VIEW https://www.facebook.com/", Pick (i));
					continue;
				}
				Assert.StartsWith (opens [i], Pick (i));
				Do ("back");
				Assert.StartsWith ("== FolderDisplay \" Open\"", Screen);
				Assert.DoesNotContain ("leaked IntentReceiver", Screen);
			}
		}

		[Fact]
		public void EveryScreenWithTheMenuOpensAndClosesIt ()
		{
			SignIn ("bob", "bob123");
			foreach (int item in new[] { 1, 2, 9, 11 }) {
				// The first 12 characters of the screen stand for its title. The menu must open
				// over that screen, and back must close only the menu.
				string title = Pick (item).Substring (0, 12);
				Assert.Contains (Menu, Do ("home"));
				Assert.StartsWith (title, Screen);
				Assert.DoesNotContain (Menu, Do ("back"));
				Assert.StartsWith (title, Screen);
				Do ("back");
			}
			Assert.StartsWith ("== FolderDisplay \" Open\"", Screen);
		}

		[Fact]
		public void LogoutClosesEveryScreen ()
		{
			SignIn ("bob", "bob123");
			Assert.NotNull (Server.PushIdOf ("bob"));
			Pick (1);
			Pick (2);
			Pick (3);
			// Screens from rows 1, 2 and 3 and a folder are stacked before Logout, which must
			// close all of them.
			Do ("item 1");
			Pick (11);
			Pick (12);
			Assert.StartsWith ("== Login", Screen);
			Assert.Contains ("* progress: Logging out...", Screen);
			Assert.Contains ("txtUsername: [bob]", Screen);
			Assert.Contains ("txtPassword: [] hint", Screen);
			Assert.Contains ("txtAccount: [127.0.0.1]", Screen);
			Assert.Null (Server.PushIdOf ("bob"));
			lock (Server.Lock)
				Assert.Empty (Server.State.Sessions);

			// After a restart, the login screen keeps the username and account, so only the
			// password is typed; back from Open then leaves the app.
			Assert.StartsWith ("== Login", Do ("restart"));
			Do ("type txtPassword bob123", "tap btnLogin");
			Assert.StartsWith ("== FolderDisplay \" Open\"", Screen);
			Assert.Contains ("== (no activity)", Do ("back"));
		}
	}
}
