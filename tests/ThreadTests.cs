/*
 * Checks the thread screen against the server. It covers a read thread's header, messages and
 * attachment, and replies, acknowledgements and quick replies. It also covers polling for new
 * replies, moving, marking, silencing, hiding and forwarding, and reply rules set per thread or by
 * the admin. The helpers read server records under Server.Lock; user id 2 is the signed-in user
 * whose per-thread state is checked.
 */
using System;
using System.IO;
using System.Linq;
using BraleLio.Server;
using Xunit;

namespace BraleLio.Tests
{
	public class ThreadTests : JobTest
	{
		/// <summary>
		/// Shown when a must-reply thread is trashed, archived or moved before a reply or
		/// acknowledgement.
		/// </summary>
		const string MustReply = "This PrireLix must be replied to or acknowledged before it can be Trashed or Saved!";

		/// <summary>
		/// Takes the lock only for the lookup; the returned record is read after the lock is
		/// released.
		/// </summary>
		ThreadRecord Thread (long id)
		{
			lock (Server.Lock)
				return Server.State.ThreadById (id);
		}

		/// <summary>
		/// Name of the folder in which the signed-in user, id 2, keeps the thread.
		/// </summary>
		string FolderOf (long thread)
		{
			lock (Server.Lock)
				return Server.State.FolderById (2, Thread (thread).StateOf (2).FolderId).Name;
		}

		[Fact]
		public void ReadThreadShowsHeaderMessagesAndImage ()
		{
			SignIn ("bob", "bob123");
			Do ("item lstBraleLio 0");
			Assert.StartsWith ("== PrireLixDisplay", Screen);
			// The header row lists the participants, subject and the thread's extra lines; the
			// message rows follow in order, the first with an attached image.
			Assert.Contains ("0: txtMessage: \"Carol Chen, Bob Baker\\n\\nSubject: Site visit photos\\nLocation: Warehouse 3\\nBillable\"", Screen);
			Assert.Matches ("1: imgMessageUserPhoto: image \\| txtFrom: \"Carol Chen\" \\| txtDateTime: \"[^\"]+\" \\| txtMessageText: \"Here is the photo[^\"]*\" \\| \"site-photo.png\"[^\n]*\\| image\n", Screen);
			Assert.Matches ("2: imgMessageUserPhoto: image \\| txtFrom: \"Bob Baker\" \\| txtDateTime: \"[^\"]+\" \\| txtMessageText: \"Thanks, looks good.\"", Screen);
			// The attachment must be cached under a hash-prefixed file name.
			Assert.True (File.Exists (Path.Combine (Phone.DataDir, "cache", "bd4d03b7564632a70e56c0fc263897587bb17aa6_site-photo.png")));
			// Opening the thread marks it read on the server.
			Assert.False (Thread (1030).StateOf (2).Unread);

			// Leaving the screen must unregister its broadcast receiver, or the leak appears on
			// screen.
			Assert.DoesNotContain ("leaked IntentReceiver", Do ("back"));
			Do ("item lstBraleLio 1");
			// The header's last line names the thread's kind: urgent, must reply, or no replies.
			Assert.Contains ("Subject: Server room is overheating\\nURGENT\"", Screen);
			Do ("back", "item lstBraleLio 3");
			Assert.Contains ("Subject: Confirm attendance: safety training\\nMust Reply\"", Screen);
			Do ("back", "item lstBraleLio 4");
			Assert.Contains ("Subject: Office closed on Friday\\nNo Replies can be made to this PrireLix\"", Screen);
		}

		[Fact]
		public void ReplyAckQuickReplyAndNewReplies ()
		{
			SignIn ("bob", "bob123");
			Do ("item lstBraleLio 0");
			// With the reply box empty the button reads "Ack." and sends an acknowledgement;
			// typing turns it into "Send".
			Assert.Contains ("cmdSend: \"Ack.\"", Screen);
			Do ("type txtReply Thanks Carol, noted");
			Assert.Contains ("cmdSend: \"Send\"", Screen);
			Do ("tap cmdSend");
			Assert.Contains ("4: imgMessageUserPhoto: image | txtFrom: \"Bob Baker\"", Screen);
			Assert.Contains ("txtMessageText: \"Thanks Carol, noted\"\ntxtReply: []", Screen);
			// A tap with an empty box acknowledges; after that the button stays "Send", and a
			// second acknowledgement is refused, leaving 5 messages.
			Do ("tap cmdSend");
			Assert.Contains ("txtMessageText: \"Acknowledged\"\ntxtReply: []", Screen);
			Assert.Contains ("cmdSend: \"Send\"", Screen);
			Do ("tap cmdSend");
			Assert.Contains ("You have already sent an Acknowledgment to this PrireLix.", Screen);
			Assert.Equal (5, Thread (1030).Messages.Count);

			// The quick-reply dialog lists the preset replies; choice 1 is sent as a reply.
			Do ("ok", "menu menupndisplayreply");
			Assert.Contains ("dialog \"Select Quick Reply\"\n  0: OK\n  1: On my way.", Screen);
			Do ("choose 1");
			Assert.Contains ("txtMessageText: \"On my way.\"\ntxtReply: []", Screen);

			// Adds a reply on the server and marks the thread unread; waiting 11 seconds lets the
			// screen fetch it, play the receive sound and mark it read again.
			lock (Server.Lock) {
				ThreadRecord t = Server.State.ThreadById (1030);
				t.Messages.Add (new MessageRecord { Id = Server.State.NextId++, FromUserId = 3, Text = "More photos at noon", DateSent = DateTime.Now });
				t.StateOf (2).Unread = true;
			}
			Do ("wait 11");
			Assert.Contains ("txtFrom: \"Carol Chen\" | txtDateTime: \"Today", Screen);
			Assert.Contains ("txtMessageText: \"More photos at noon\"\ntxtReply: []", Screen);
			Assert.Contains ("* sound played: raw/pnreceive", Screen);
			Assert.False (Thread (1030).StateOf (2).Unread);

			Server.Stop ();
			// With the server stopped, sending shows the no-response message.
			Do ("type txtReply Anyone there?", "tap cmdSend");
			Assert.Contains ("message \"No response from the server.\"", Screen);
		}

		[Fact]
		public void ThreadActions ()
		{
			SignIn ("bob", "bob123");
			// Thread 1010 must be replied to: trash, archive and moving to folder 2 are each
			// refused, and it stays in Open. Once an acknowledgement is sent, archive moves it to
			// Saved.
			Do ("item lstBraleLio 3", "menu menupndisplaymovetotrash");
			Assert.Contains (MustReply, Screen);
			Do ("ok", "menu menupndisplaymovetoarchive");
			Assert.Contains (MustReply, Screen);
			Do ("ok", "menu menupndisplaymoveto", "choose 2");
			Assert.Contains (MustReply, Screen);
			Assert.Equal ("Open", FolderOf (1010));
			Do ("ok", "tap cmdSend", "menu menupndisplaymovetoarchive");
			Assert.StartsWith ("== FolderDisplay", Screen);
			Assert.Equal ("Saved", FolderOf (1010));
			Assert.DoesNotContain ("Confirm attendance", Screen);

			// Marking unread returns to the folder, with the row drawn as unread and the server
			// flag set.
			Do ("item lstBraleLio 2", "menu menupndisplaymarkunread");
			Assert.StartsWith ("== FolderDisplay", Screen);
			Assert.Contains ("2: bg #FFFF1493 | imgPhoto: image | toDisplayName: \"Bob Baker, Alice Admin\"", Screen);
			Assert.True (Thread (1100).StateOf (2).Unread);
			// Turning silence on returns to the folder; reopening offers "Un-Silence", which
			// clears it.
			Do ("item lstBraleLio 2", "menu menupndisplayturnonsilence");
			Assert.StartsWith ("== FolderDisplay", Screen);
			Assert.True (Thread (1100).StateOf (2).Silence);
			Do ("item lstBraleLio 2");
			Assert.Contains ("menupndisplayturnoffsilence \"Un-Silence\"", Screen);
			Do ("menu menupndisplayturnoffsilence");
			Assert.False (Thread (1100).StateOf (2).Silence);
			// Resend choice 11 sets HiddenUntil and hides the thread from the folder.
			Do ("item lstBraleLio 2", "menu menupndisplayresend", "choose 11");
			Assert.StartsWith ("== FolderDisplay", Screen);
			Assert.NotNull (Thread (1100).StateOf (2).HiddenUntil);
			Assert.DoesNotContain ("Expense report", Screen);

			// Forward leads through recipient choice to a message with "Fwd: " and the quoted
			// original thread.
			Do ("item lstBraleLio 0", "menu menupndisplayforward");
			Assert.StartsWith ("== Compose", Screen);
			Do ("tap lstUsers 2 chkUser", "tap btnNext");
			Assert.StartsWith ("== Compose_Msg", Screen);
			Assert.Contains ("txtSubject: [Fwd: Site visit photos]", Screen);
			Assert.Matches ("txtMsg: \\[.*------------ Original PrireLix ------------.*Carol Chen \\[[^]]+\\]\\\\nHere is the photo.*I'll send more tomorrow", Screen);
			Do ("back", "back", "menu menupndisplaycompose");
			Assert.StartsWith ("== Compose \" Compose\"", Screen);

			Server.Stop ();
			// With the server stopped, trash and resend show the no-response message instead of an
			// exception.
			Do ("back", "menu menupndisplaymovetotrash");
			Assert.Contains ("message \"No response from the server.\"", Screen);
			Do ("ok", "menu menupndisplayresend", "choose 11");
			Assert.Contains ("message \"No response from the server.\"", Screen);
			Assert.DoesNotContain ("exception", Screen);
		}

		[Fact]
		public void RepliesFollowThreadAndAdminSettings ()
		{
			// Empty ack text and reply-to-all off change the rules, and the sign-in afterwards
			// makes the app read these settings.
			lock (Server.Lock) {
				Server.State.AdminSettings.AckText = "";
				Server.State.AdminSettings.ReplyToAll = false;
			}
			SignIn ("bob", "bob123");
			Do ("item lstBraleLio 4");
			// A no-reply thread disables the box and button, and the reply menu explains why.
			Assert.Contains ("txtReply: [] (disabled)\ncmdSend: \"Send\" (disabled)", Screen);
			Do ("menu menupndisplayreply");
			Assert.Contains ("No Replies can be made to this PrireLix.", Screen);

			Do ("ok", "back", "item lstBraleLio 3", "tap cmdSend");
			// Without ack text a must-reply thread refuses a blank send, and its move warning
			// drops "or acknowledged".
			Assert.Contains ("You cannot send a blank reply.", Screen);
			Do ("ok", "menu menupndisplaymovetotrash");
			Assert.Contains ("This PrireLix must be replied to before it can be Trashed or Saved!", Screen);

			Do ("ok", "back", "item lstBraleLio 1", "type txtReply Leaving now", "tap cmdSend");
			// With reply-to-all off, a reply goes into a new "Re: " thread to the sender alone,
			// user 1, and the original keeps 2 messages.
			Assert.Contains ("Your reply has been sent in a new PrireLix.", Screen);
			Assert.Equal (2, Thread (1001).Messages.Count);
			lock (Server.Lock)
				Assert.Contains (Server.State.Threads, t => t.Subject == "Re: Server room is overheating" && t.ToUserIds.SequenceEqual (new long[] { 1 }));
		}
	}
}
