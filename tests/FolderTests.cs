using System;
using BraleLio.Server;
using Xunit;

namespace BraleLio.Tests
{
	public class FolderTests : JobTest
	{
		// bob's state of a thread on the server
		ThreadUserState Bob (long thread)
		{
			// The server changes its state on its own threads, so reads go through its lock.
			lock (Server.Lock)
				return Server.State.ThreadById (thread).StateOf (2);
		}

		/// <summary>
		/// Folder names are looked up among bob's folders (user 2).
		/// </summary>
		string FolderOf (long thread)
		{
			lock (Server.Lock)
				return Server.State.FolderById (2, Bob (thread).FolderId).Name;
		}

		[Fact]
		public void LongPressActionsReachServerAndList ()
		{
			SignIn ("bob", "bob123");
			// Row 0 starts as thread 1030. After it is saved away, row 0 becomes 1001, and after
			// that is trashed, 1100.
			Do ("hold lstBraleLio 0");
			Assert.Contains ("dialog \"Site visit photos\"\n  0: View\n  1: Trash\n  2: Save\n  3: Mark as read\n  4: Silence", Screen);
			Do ("choose 3");
			Assert.Contains ("0: bg #FFFFFFFF", Screen);
			Assert.False (Bob (1030).Unread);
			Do ("hold lstBraleLio 0", "choose 4");
			Assert.True (Bob (1030).Silence);
			Do ("hold lstBraleLio 0");
			// The labels of options 3 and 4 flip with the thread's state.
			Assert.Contains ("3: Mark as unread\n  4: Un-Silence", Screen);
			Do ("choose 4", "hold lstBraleLio 0", "choose 3");
			Assert.False (Bob (1030).Silence);
			Assert.True (Bob (1030).Unread);
			// #FFFF1493 is the unread row background and #FFFFFFFF the read one.
			Assert.Contains ("0: bg #FFFF1493", Screen);

			Do ("hold lstBraleLio 0", "choose 2");
			Assert.Equal ("Saved", FolderOf (1030));
			Assert.DoesNotContain ("Site visit photos", Screen);
			Do ("hold lstBraleLio 0", "choose 1");
			Assert.Equal ("Trash", FolderOf (1001));
			Assert.DoesNotContain ("Server room", Screen);
			Do ("hold lstBraleLio 0", "choose 0");
			Assert.StartsWith ("== PrireLixDisplay", Screen);
			Assert.Contains ("Subject: Expense report question", Screen);
		}

		[Fact]
		public void SelectionMovesAndReSends ()
		{
			SignIn ("bob", "bob123");
			// reading a thread loads the folders that Move offers
			Do ("item lstBraleLio 2", "back", "tap lstBraleLio 0 imgPhoto", "item lstBraleLio 1");
			// With rows selected, the action bar switches to the selection menu.
			Assert.Contains ("bar #FF0000FF\nmenu: FolderDisplayTrashMenu \"Trash\" | folderDisplayMoveMenu \"Move\" | folderDisplayReSendMenu \"Re-Send\"", Screen);
			// Selected rows show a check image and a pale background.
			Assert.Contains ("1: bg #FFFFFFE0 | imgPhoto: image drawable/check48", Screen);
			Do ("menu folderDisplayMoveMenu");
			Assert.Contains ("dialog \"Select Folder\"\n  0: Saved\n  1: Trash\n  2: Projects", Screen);
			Do ("choose 2");
			Assert.Equal ("Projects", FolderOf (1030));
			Assert.Equal ("Projects", FolderOf (1001));
			Assert.Contains ("menu: folderDisplayCompose", Screen);
			Assert.DoesNotContain ("Site visit photos", Screen);

			// Option 10 hides the thread for more than four minutes.
			Do ("tap lstBraleLio 0 imgPhoto", "menu folderDisplayReSendMenu", "choose 10");
			Assert.True (Bob (1100).HiddenUntil > DateTime.Now.AddMinutes (4));
			Assert.DoesNotContain ("Expense report", Screen);

			Do ("tap lstBraleLio 0 imgPhoto", "menu folderDisplayReSendMenu", "choose 0");
			Assert.StartsWith ("== SendLater", Screen);
			Do ("type txtSendLaterDate 2020-01-01", "tap btnSendLaterSave");
			Assert.Contains ("Please enter a valid date and time.", Screen);
			// Two days ahead is accepted, and the thread is hidden until then.
			Do ("ok", "type txtSendLaterDate " + DateTime.Now.AddDays (2).ToString ("yyyy-MM-dd"), "tap btnSendLaterSave");
			Assert.StartsWith ("== FolderDisplay \" Open\"", Screen);
			Assert.True (Bob (1010).HiddenUntil > DateTime.Now.AddDays (1));
			Assert.DoesNotContain ("Confirm attendance", Screen);

			// With the server stopped, trash and re-send show a message instead of throwing.
			Server.Stop ();
			Do ("hold lstBraleLio 0", "choose 1");
			Assert.Contains ("message \"No response from the server.\"", Screen);
			Do ("ok", "tap lstBraleLio 0 imgPhoto", "menu folderDisplayReSendMenu", "choose 11");
			Assert.Contains ("message \"No response from the server.\"", Screen);
			Assert.DoesNotContain ("exception", Screen);
		}

		[Fact]
		public void TrashFolderRestoresAndSelectionToggles ()
		{
			SignIn ("bob", "bob123");
			// Side-menu row 7 is Trash, where the long-press menu offers only View and Save.
			Do ("home", "item side_navigation_listview 7", "hold lstBraleLio 0");
			Assert.Contains ("dialog \"Old parking notice\"\n  0: View\n  1: Save\n", Screen);
			Do ("back", "tap lstBraleLio 0 imgPhoto");
			Assert.Contains ("menu: FolderDisplayTrashMenu \"Trash\" | folderDisplayMoveMenu \"Move\"\n", Screen);
			// Tapping the only selected row clears the selection, and the bar returns to the
			// compose menu.
			Do ("item lstBraleLio 0");
			Assert.Contains ("bar #FFB22447\nmenu: folderDisplayCompose", Screen);
			// Trash on a thread already in Trash moves it back to Open.
			Do ("tap lstBraleLio 0 imgPhoto", "menu FolderDisplayTrashMenu");
			Assert.Equal ("Open", FolderOf (1070));
			Assert.Contains ("No BraleLio in this folder", Screen);
		}
	}
}
