/*
 * Drives the phone app with text commands against the seeded server to test composing, Send Later,
 * re-sending and the folder list. Each step checks the screen text the phone returns. Some steps
 * also read or change Server.State directly, and they always do so while holding Server.Lock. Send
 * Later work is made due by moving its times to now and calling Server.RunDueWork, so no test
 * waits on a clock. The constructor leaves a small text file in the phone's data folder for the
 * attach steps to pick.
 */
using System;
using System.IO;
using System.Linq;
using BraleLio.Server;
using Xunit;

namespace BraleLio.Tests
{
	public class ComposeTests : JobTest
	{
		readonly string note;

		public ComposeTests ()
		{
			Directory.CreateDirectory (Phone.DataDir);
			note = Path.Combine (Phone.DataDir, "budget.txt");
			File.WriteAllText (note, "Figures for the budget meeting.");
		}

		/// <summary>
		/// Returns the thread with the highest Id, which the tests take as the one just sent; First
		/// throws if the server holds no threads.
		/// </summary>
		ThreadRecord Newest ()
		{
			lock (Server.Lock)
				return Server.State.Threads.OrderByDescending (t => t.Id).First ();
		}

		/// <summary>
		/// Row 12 of the side menu is Logout, so this signs the current user out and then signs
		/// another user in on the same phone.
		/// </summary>
		void SignInAs (string user, string pass)
		{
			Do ("home", "item side_navigation_listview 12");
			Assert.StartsWith ("== Login", Screen);
			SignIn (user, pass);
		}

		/// <summary>
		/// Builds the Send Later steps for a time the given number of minutes from now. HH:mm drops
		/// the seconds: at 14:59:50 with 2 minutes the field gets 15:01, up to a minute earlier
		/// than asked.
		/// </summary>
		string[] Later (int minutes)
		{
			DateTime at = DateTime.Now.AddMinutes (minutes);
			return new [] { "type txtSendLaterDate " + at.ToString ("yyyy-MM-dd"), "type txtSendLaterTime " + at.ToString ("HH:mm"), "tap btnSendLaterSave" };
		}

		[Fact]
		public void ComposeSendsToRecipients ()
		{
			SignIn ("bob", "bob123");
			// Recipient rows 0 and 2 are Alice and Carol, whom the server stores as user ids 1 and
			// 3.
			Do ("menu folderDisplayCompose", "item 0", "item 2");
			Assert.Contains ("0: chkUser: [x] \"Alice Admin\"\n  1: chkUser: [ ] \"Bob Baker\"\n  2: chkUser: [x] \"Carol Chen\"", Screen);
			Do ("tap btnNext", "type txtSubject Budget meeting", "type txtMsg Please bring the figures.",
				"tap chkUrgent", "tap chkConfidential", "menu action_quickmsg");
			Assert.Contains ("dialog \"Select Quick Message\"\n  0: Please call me back.\n  1: The meeting has moved to 3pm.", Screen);
			// The chosen quick message is appended to the typed text on a new line, as the next
			// assertions show.
			Do ("choose 1", "menu action_attach", "pick " + note);
			Assert.Contains ("txtMsg: [Please bring the figures.\\nThe meeting has moved to 3pm.]", Screen);
			Assert.Contains ("0: attachmentText: \"" + Path.GetFileName (note) + "\"", Screen);
			Do ("tap btnSend");
			Assert.StartsWith ("== FoldersList", Screen);
			Assert.Contains ("* progress: Sending PrireLix...", Screen);
			Do ("back");

			ThreadRecord t = Newest ();
			Assert.Equal ("Budget meeting", t.Subject);
			Assert.True (t.Urgent && t.Confidential && !t.MustReply && !t.NoReply);
			Assert.Equal (new long[] { 1, 3 }, t.ToUserIds);
			// The attachment's bytes are stored under the hash its message records, so reading
			// them back shows the upload arrived whole.
			lock (Server.Lock)
				Assert.Equal ("Figures for the budget meeting.", System.Text.Encoding.UTF8.GetString (Server.State.MessageFiles [t.Messages [0].Attachments [0].Hash]));

			SignInAs ("carol", "carol123");
			// Carol, a recipient, sees the new thread first in her list, with the urgent flag
			// shown as a prefix on its subject.
			Assert.Contains ("0: bg #FFFF1493 | imgPhoto: image | toDisplayName: \"Bob Baker, Alice Admin, Carol Chen\"", Screen);
			Assert.Contains ("subject: \"URGENT - Budget meeting\"", Screen);
			Do ("item 0");
			Assert.Contains ("txtMessageText: \"Please bring the figures.\\nThe meeting has moved to 3pm.\" | \"" + Path.GetFileName (note) + "\"", Screen);
		}

		[Fact]
		public void SendLaterWaitsThenDelivers ()
		{
			SignIn ("bob", "bob123");
			Do ("menu folderDisplayCompose", "item 2", "tap btnNext", "type txtSubject Later note", "type txtMsg Due soon.",
				"menu action_attach", "pick " + note, "menu action_sendlater");
			Assert.StartsWith ("== SendLater \" Send Later\"", Screen);
			Do (Later (2));
			Assert.StartsWith ("== FoldersList", Screen);
			// Row 5 of the folder list is Send Later.
			Do ("item 5");
			Assert.StartsWith ("== FolderDisplay \" Send Later\"", Screen);
			Assert.Contains ("lstBraleLio: 1 rows\n  0: bg #FFFFFFFF | imgPhoto: image | toDisplayName: \"Bob Baker, Carol Chen\"", Screen);
			Assert.Contains ("subject: \"Later note\" color #FF000000 | messageText: \"Due soon.\"", Screen);
			// The message is only held, so no thread with its subject exists yet.
			Assert.NotEqual ("Later note", Newest ().Subject);

			lock (Server.Lock)
				Server.State.SendLater.ForEach (p => p.DueAt = DateTime.Now);
			Server.RunDueWork ();
			Do ("menu folderDisplayRefreshButton");
			Assert.Contains ("No BraleLio in this folder", Screen);
			SignInAs ("carol", "carol123");
			Assert.Contains ("subject: \"Later note\" color #FFFFFFFF | messageText: \"Due soon.\"", Screen);
			Do ("item 0");
			Assert.Contains ("txtMessageText: \"Due soon.\" | \"" + Path.GetFileName (note) + "\"", Screen);
		}

		[Fact]
		public void ReSendAtDateFromThread ()
		{
			SignIn ("bob", "bob123");
			// Re-sending thread row 2 hides it from bob's Open folder until the chosen time, which
			// is kept in HiddenUntil of thread 1100 for user 2.
			Do ("item 2", "menu menupndisplayresend", "choose 0");
			Assert.StartsWith ("== SendLater", Screen);
			Do (Later (3));
			Assert.StartsWith ("== FolderDisplay \" Open\"", Screen);
			Assert.DoesNotContain ("Expense report question", Screen);
			ThreadUserState s;
			lock (Server.Lock)
				s = Server.State.ThreadById (1100).StateOf (2);
			// Once the seconds are dropped, Later(3) gives a time 2 to 3 minutes ahead, which
			// falls inside this 1 to 4 minute window.
			Assert.InRange (s.HiddenUntil.Value, DateTime.Now.AddMinutes (1), DateTime.Now.AddMinutes (4));

			// Once HiddenUntil has passed and the due work runs, a refresh shows the thread in
			// Open again.
			lock (Server.Lock)
				s.HiddenUntil = DateTime.Now;
			Server.RunDueWork ();
			Do ("menu folderDisplayRefreshButton");
			Assert.Contains ("bg #FFFF1493 | imgPhoto: image | toDisplayName: \"Bob Baker, Alice Admin\"", Screen);
		}

		[Fact]
		public void FoldersListCountsAndOpens ()
		{
			SignIn ("alice", "alice123");
			Do ("home", "item side_navigation_listview 3");
			// Alice sees seven folders ending in Admin Logs, which bob's list of six lacks; the
			// log holds her own login.
			Assert.Contains ("lstFolders: 7 rows\n  0: folderName: \"Open\" | unreadCount: \"\"", Screen);
			Assert.Contains ("5: folderName: \"Send Later\" | unreadCount: \"\"\n  6: folderName: \"Admin Logs\"", Screen);
			Do ("item 6");
			Assert.StartsWith ("== FolderDisplay \" Admin Logs\"", Screen);
			Assert.Contains ("subject: \"Login - Alice Admin\"", Screen);

			Do ("back", "back");
			SignInAs ("bob", "bob123");
			Do ("home", "item side_navigation_listview 3");
			// Bob's Open folder and his custom Projects folder both show unread counts.
			Assert.Contains ("lstFolders: 6 rows\n  0: folderName: \"Open\" | unreadCount: \"3\"", Screen);
			Assert.Contains ("4: folderName: \"Projects\" | unreadCount: \"1\"\n  5: folderName: \"Send Later\"", Screen);
			Do ("item 4");
			Assert.StartsWith ("== FolderDisplay \" Projects\"", Screen);
			Assert.Contains ("subject: \"Project Falcon kickoff\"", Screen);
		}

		[Fact]
		public void ComposeRefusesMistakes ()
		{
			string noDot = Path.Combine (Phone.DataDir, "notes");
			File.WriteAllText (noDot, "x");
			SignIn ("bob", "bob123");
			Do ("menu folderDisplayCompose", "tap btnNext");
			Assert.Contains ("message \"Please select at least one recipient.\"", Screen);
			// Must Reply and No Reply exclude each other: ticking one clears the other.
			Do ("ok", "item 3", "tap btnNext", "tap chkMustReply", "tap chkNoReply");
			Assert.Contains ("chkMustReply: [ ] \"Must Reply\"\nchkNoReply: [x] \"No Reply\"", Screen);
			Do ("tap chkMustReply");
			Assert.Contains ("chkMustReply: [x] \"Must Reply\"\nchkNoReply: [ ] \"No Reply\"", Screen);
			Do ("tap btnSend");
			Assert.Contains ("message \"You cannot send a blank PrireLix.\"", Screen);
			Do ("ok");
			// A file name without an extension is refused with this message.
			Do ("menu action_attach", "pick " + noDot);
			Assert.Contains ("It does not appear to be in the local storage on this device.", Screen);
			// Picking the same file twice still leaves only one attachment.
			Do ("ok", "menu action_attach", "pick " + note, "menu action_attach", "pick " + note);
			Assert.Contains ("lstAttachments: 1 rows", Screen);
			// A date in the past is refused.
			Do ("menu action_sendlater", "type txtSendLaterDate 2001-01-01", "tap btnSendLaterSave");
			Assert.Contains ("message \"Please enter a valid date and time.\"", Screen);
			// Leaving Send Later and then Compose must raise no exception and leave no broadcast
			// receiver registered.
			Do ("ok", "back");
			Assert.StartsWith ("== Compose_Msg", Screen);
			Assert.DoesNotContain ("exception", Screen);
			Assert.DoesNotContain ("leaked IntentReceiver", Screen);
			Assert.DoesNotContain ("leaked IntentReceiver", Do ("back"));
		}

		[Fact]
		public void SendingWithoutAnAnswerSaysSo ()
		{
			SignIn ("bob", "bob123");
			Do ("menu folderDisplayCompose", "item 2", "tap btnNext", "type txtSubject Offline", "type txtMsg Is anyone there?");
			// With the server stopped, both Send and Send Later report no response and stay on
			// their own screens.
			Server.Stop ();
			Do ("tap btnSend");
			Assert.StartsWith ("== Compose_Msg", Screen);
			Assert.Contains ("message \"No response from the server.\"", Screen);
			Do ("ok", "menu action_sendlater");
			Do (Later (2));
			Assert.StartsWith ("== SendLater", Screen);
			Assert.Contains ("message \"No response from the server.\"", Screen);
		}
	}
}
