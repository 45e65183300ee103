/*
 * Tests the app's list adapters and GlobalClass helpers directly, with no phone or server. Covered
 * areas: calendar rows with day headings, colours and date ranges; to-do rows under completion,
 * list and text filters; message rows with flags, date labels and a filter; rules for display
 * names; folder ids and unread counts; text matching and password encoding; per-user stored data
 * and sound paths kept inside the cache. Input is built as JSON shaped like the server's replies
 * and wrapped in the app's Get classes. Several tests set static GlobalClass fields such as
 * userId, noPhotos and cacheDir before use, so each test sets its own values first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BraleLio.JSON;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraleLio.Tests
{
	/// <summary>The rules the lists and the stored data rest on, through the app's own classes.</summary>
	public class RulesTests
	{
		/// <summary>
		/// Formats with the invariant culture so the JSON text does not depend on the machine's
		/// locale.
		/// </summary>
		static string Fmt (DateTime d)
		{
			return d.ToString ("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Builds one calendar event. startDate and endDate are added only for timed or multi-day
		/// events: an all-day event from today to today gets neither, while a timed event gets
		/// both. This tests the adapter's fallback to start and end.
		/// </summary>
		static JObject Event (string title, DateTime start, DateTime end, bool allDay, string description, string color, string textColor, string backgroundColor)
		{
			JObject o = new JObject { ["title"] = title, ["description"] = description, ["allDay"] = allDay, ["start"] = Fmt (start), ["end"] = Fmt (end) };
			if (!allDay || start.Date != end.Date) {
				o["startDate"] = Fmt (start.Date);
				o["endDate"] = Fmt (end.Date);
			}
			// A null colour stays as JSON null, while an empty string tests an explicit empty
			// value; both take the fallback.
			o["color"] = color;
			o["textColor"] = textColor;
			o["backgroundColor"] = backgroundColor;
			return o;
		}

		[Fact]
		public void CalendarHeadingsColoursAndRanges ()
		{
			DateTime today = DateTime.Today, later = today.AddDays (3);
			// Events are given out of order, so the adapter must sort by start and group them by
			// day.
			var data = new GetCalendarItems { items = new JArray (
				Event ("Trade show", later, later.AddDays (2), true, "Booth 14", null, "", ""),
				Event ("Team meeting", today.AddHours (14), today.AddHours (15.5), false, "Weekly status", "#f00", "#fff", null),
				// no startDate/endDate: taken from start and end
				Event ("Inventory", today, today, true, "Inventory", "", null, "#9b59b6"),
				Event ("Night shift", later.AddHours (22), later.AddDays (1).AddHours (6), false, "", "#123456", "#abc", null)) };
			var items = new CalendarListAdapter (data, "", null).items;

			// Rows sorted by start: today's heading, Inventory (00:00), Team meeting (14:00), the
			// later day's heading, Trade show (00:00), Night shift (22:00).
			Assert.Equal (new [] { true, false, false, true, false, false }, items.Select (i => i.section));
			// Today's heading is prefixed "Today " and has its own light background with black
			// text; other headings are black with white text.
			Assert.Equal ("Today " + today.ToString ("ddd, MMM d yyyy"), items[0].title);
			Assert.Equal (new [] { "#ffffff92", "#000000" }, new [] { items[0].color, items[0].textColor });
			Assert.Equal (later.ToString ("ddd, MMM d yyyy"), items[3].title);
			Assert.Equal (new [] { "#000000", "#FFFFFF" }, new [] { items[3].color, items[3].textColor });

			// all-day on one day; backgroundColor when no colour; description equal to the title dropped; default text colour
			Assert.Equal (new [] { "Inventory", "all-day", "", "#9b59b6", "#000000" },
				new [] { items[1].title, items[1].startEnd, items[1].description, items[1].color, items[1].textColor });
			// time range on one day; 3-digit colours doubled
			Assert.Equal (new [] { "Team meeting", today.AddHours (14).ToString ("h:mm tt") + " to " + today.AddHours (15.5).ToString ("h:mm tt"), "Weekly status", "#ff0000", "#ffffff" },
				new [] { items[2].title, items[2].startEnd, items[2].description, items[2].color, items[2].textColor });
			// multi-day all-day range; default colours
			Assert.Equal (new [] { "Trade show", later.ToString ("MMM d") + " to " + later.AddDays (2).ToString ("MMM d yyyy"), "#FFFFFF", "#000000" },
				new [] { items[4].title, items[4].startEnd, items[4].color, items[4].textColor });
			// multi-day range with times
			Assert.Equal (new [] { later.AddHours (22).ToString ("MMM d, h:mm tt") + " to " + later.AddDays (1).AddHours (6).ToString ("MMM d yyyy, h:mm tt"), "#123456", "#aabbcc" },
				new [] { items[5].startEnd, items[5].color, items[5].textColor });

			// the filter looks at title and description, ignoring case, and drops days left empty
			Assert.Equal (new [] { "Team meeting" }, new CalendarListAdapter (data, "WEEKLY ", null).items.Where (i => !i.section).Select (i => i.title));
			// Only two rows can remain here: the later day's heading, dropped by Skip, and Night
			// shift. So today's heading is gone once none of its events match.
			Assert.Equal (new [] { "Night shift" }, new CalendarListAdapter (data, "night", null).items.Skip (1).Select (i => i.title));
		}

		/// <summary>
		/// Builds one to-do item; a non-null completedDate marks it done, and dueDate is always
		/// null here.
		/// </summary>
		static JObject ToDo (long id, string title, bool done)
		{
			return new JObject { ["id"] = id, ["title"] = title, ["completedDate"] = done ? new JObject { ["dateTime"] = "2026-01-02 10:00:00" } : null, ["dueDate"] = null };
		}

		[Fact]
		public void ToDoStatesListsFilterAndRemoval ()
		{
			var adapter = new ToDoListAdapter (null, null);
			adapter.SetData (new GetToDoLists { lists = new JArray (
				new JObject { ["id"] = 1, ["title"] = "Shop", ["canEdit"] = true, ["items"] = new JArray (ToDo (10, "Milk &amp; eggs", false), ToDo (11, "Bread", true)) },
				new JObject { ["id"] = 2, ["title"] = "Office", ["canEdit"] = false, ["items"] = new JArray (ToDo (20, "Call Bob", false)) }) });
			// Sets the three view settings, rebuilds the rows with UpdateList and returns their
			// titles joined by "|". showCompleted is 0 for open, 1 for done, 2 for both;
			// showListId 0 means every list, otherwise one list's id.
			Func<int, long, string, string> show = (completed, listId, filter) => {
				adapter.showCompleted = completed;
				adapter.showListId = listId;
				adapter.filter = filter;
				adapter.UpdateList ();
				return string.Join ("|", Enumerable.Range (0, adapter.Count).Select (i => adapter.GetItemAtPosition (i).title));
			};

			Assert.Equal (new [] { "Shop", "Office" }, adapter.lists.Select (l => l.title));
			Assert.Equal ("Milk & eggs|Call Bob", show (0, 0, ""));
			Assert.Equal ("Bread", show (1, 0, ""));
			Assert.Equal ("Milk & eggs|Bread|Call Bob", show (2, 0, ""));
			Assert.Equal ("Milk & eggs|Bread", show (2, 1, ""));
			Assert.Equal ("Call Bob", show (0, 2, ""));
			// A row from the read-only list carries canEdit false and its list's id.
			Assert.False (adapter.GetItemAtPosition (0).canEdit);
			Assert.Equal (2, adapter.GetItemAtPosition (0).listId);
			// A leading space in the filter still matches, so it is trimmed; with only done items
			// shown, "milk" finds nothing, so the filter applies after the completion setting.
			Assert.Equal ("Bread", show (2, 0, " bread"));
			Assert.Equal ("", show (1, 0, "milk"));

			show (2, 0, "");
			// With false the item leaves only the visible rows (3 to 2), and the next UpdateList
			// brings it back from the data.
			adapter.RemoveToDoItem (11, false);
			Assert.Equal (2, adapter.Count);
			Assert.Equal ("Milk & eggs|Bread|Call Bob", show (2, 0, ""));
			// With true the item is removed from the data too, so rebuilding no longer shows it.
			adapter.RemoveToDoItem (11, true);
			Assert.Equal ("Milk & eggs|Call Bob", show (2, 0, ""));
		}

		/// <summary>
		/// Builds one thread as the server's JSON. The flags are the strings "1"/"0" or null, the
		/// sender is always id 1, recipients get ids 2, 3, ... in order, and the sent and updated
		/// dates are equal.
		/// </summary>
		static JObject Msg (long id, string subject, string text, DateTime updated, string urgent, string unread, string silence, params string[] to)
		{
			JObject date = new JObject { ["dateTime"] = updated.ToString ("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) };
			return new JObject { ["id"] = id, ["subject"] = subject, ["plainText"] = text, ["urgent"] = urgent, ["unread"] = unread, ["silence"] = silence,
				["fromUserId"] = new JObject { ["id"] = 1, ["displayName"] = "Alice", ["imageHash"] = "" },
				["dateSent"] = date, ["lastUpdated"] = date,
				["toUserIds"] = new JArray (to.Select ((n, i) => new JObject { ["id"] = (i + 2).ToString (), ["displayName"] = n })) };
		}

		[Fact]
		public void MessageListFlagsDatesFilterAndEmptyFolder ()
		{
			GlobalClass.noPhotos = true;
			// lastDec is December of last year, so its label depends on the current month; old is
			// three years back.
			DateTime today = DateTime.Today, lastDec = new DateTime (today.Year - 1, 12, 1), old = today.AddYears (-3);
			var data = new GetBraleLio { bralelio = new JArray (
				Msg (1, "Fire drill", "Leave by stairs", today.AddHours (12), "1", "1", "0", "Bob"),
				Msg (2, null, "Boxes at dock", today.AddDays (-1), "1", "0", "1", "Bob", "Carol"),
				Msg (3, "Lunch", null, today.AddDays (-3), "0", null, null, "Dave"),
				Msg (4, "Old", "", lastDec, "0", "0", "0", "Bob"),
				Msg (5, "Older", "", old, "0", "0", "0", "Bob")) };
			var items = new PrireLixListAdapter (data, "", null, false).items;

			// Urgent threads get an "URGENT - " prefix; a null subject leaves just "URGENT".
			Assert.Equal (new [] { "URGENT - Fire drill", "URGENT", "Lunch", "Old", "Older" }, items.Select (m => m.subject));
			// unread and silence are true only for "1"; "0" and null both give false.
			Assert.Equal (new [] { true, false, false, false, false }, items.Select (m => m.unread));
			Assert.Equal (new [] { false, true, false, false, false }, items.Select (m => m.silence));
			// The names list the sender first, then the recipients in order.
			Assert.Equal ("Alice, Bob, Carol", items[1].displayNames);
			// Null text becomes an empty string.
			Assert.Equal ("", items[2].msgText);
			// Today shows the time with lower-case am/pm, yesterday shows "Yesterday", three days
			// back the weekday, and three years back month and year. Last December shows month and
			// day when the current month is before June, e.g. in March, and month and year from
			// June on, e.g. in August.
			Assert.Equal (new [] { today.AddHours (12).ToString ("h:mm") + today.AddHours (12).ToString ("tt").ToLower (), "Yesterday", today.AddDays (-3).ToString ("ddd"),
				lastDec.ToString (today.Month < 6 ? "MMM d" : "MMM yyyy"), old.ToString ("MMM yyyy") }, items.Select (m => m.dateDisplay));
			// The first of January this year shows month and day; skipped in January's first week,
			// where that date would get a nearer label.
			if (today.DayOfYear > 7)
				Assert.Equal (new DateTime (today.Year, 1, 1).ToString ("MMM d"), new PrireLixListAdapter (new GetBraleLio { bralelio = new JArray (
					Msg (6, "New year", "", new DateTime (today.Year, 1, 1), "0", "0", "0")) }, "", null, false).items[0].dateDisplay);

			// the filter: subject, any name, text; no dummy row when nothing matches
			Func<string, string> filtered = f => string.Join (",", new PrireLixListAdapter (data, f, null, false).items.Select (m => m.msgId));
			// The filter checks the shown subject, so both urgent threads match through their
			// prefix. It also checks every name: a recipient finds one thread, and the sender's
			// name finds all five. Text counts too, and no placeholder row is added when nothing
			// matches.
			Assert.Equal ("1,2", filtered ("urgent"));
			Assert.Equal ("2", filtered ("carol"));
			Assert.Equal ("1,2,3,4,5", filtered ("ALICE"));
			Assert.Equal ("2", filtered ("dock"));
			Assert.Equal ("", filtered ("nothing like this"));

			var empty = new PrireLixListAdapter (new GetBraleLio { bralelio = new JArray () }, "", null, false).items;
			// An empty folder gives a single placeholder row with msgId 0, its message in
			// displayNames and its hint in subject.
			Assert.Equal ("0|No BraleLio in this folder|Click to view all folders", string.Join ("|", empty.Select (m => m.msgId + "|" + m.displayNames + "|" + m.subject)));
		}

		[Fact]
		public void DisplayNamesLeaveOutOrMoveSelf ()
		{
			// Makes id 2 the signed-in user, so the name properties can tell self from others.
			GlobalClass.userId = 2;
			GlobalClass.name = "Bob";
			// Builds a thread from the sender's id and name and the recipient ids; id 2 gets the
			// signed-in user's name and others "User" plus their id.
			Func<long, string, long[], PrireLixClass> msg = (from, fromName, to) => {
				var m = new PrireLixClass { fromUserId = from, fromDisplayName = fromName };
				foreach (long id in to)
					m.toUserIds.Add (new User (id, id == 2 ? "Bob" : "User" + id));
				return m;
			};
			var toMe = msg (1, "Alice", new long[] { 2, 3 });
			// minusSelf drops the signed-in user; selfAtEnd moves that user to the end, whether
			// they were the sender or a recipient.
			Assert.Equal ("Alice, User3", toMe.allDisplayNames_minusSelf);
			Assert.Equal ("Alice, User3, Bob", toMe.allDisplayNames_selfAtEnd);
			var fromMe = msg (2, "Bob", new long[] { 1 });
			Assert.Equal ("User1", fromMe.allDisplayNames_minusSelf);
			Assert.Equal ("User1, Bob", fromMe.allDisplayNames_selfAtEnd);
			var toMyself = msg (2, "Bob", new long[] { 2 });
			// When the signed-in user is the only one left, both properties keep that name, so the
			// text is not empty.
			Assert.Equal ("Bob", toMyself.allDisplayNames_minusSelf);
			Assert.Equal ("Bob", toMyself.allDisplayNames_selfAtEnd);
			var others = msg (1, "Alice", new long[] { 3 });
			// Without the signed-in user among the names, selfAtEnd adds nothing.
			Assert.Equal ("Alice, User3", others.allDisplayNames_selfAtEnd);
			// the list shows the sender and at most ten recipients
			var many = msg (1, "Alice", Enumerable.Range (3, 12).Select (i => (long) i).ToArray ());
			Assert.Equal (11, many.allDisplayNames_trimmmedDown.Split (", ").Length);
			Assert.Equal (13, many.allDisplayNames.Split (", ").Length);
		}

		[Fact]
		public void FolderIdsAndUnreadCounts ()
		{
			// Folder ids and unread counts arrive as strings in the folder list.
			GlobalClass.getFolders = new GetFolders { folders = new JArray (
				new JObject { ["folderId"] = "4", ["folderName"] = "Open", ["unreadCount"] = "3" },
				new JObject { ["folderId"] = "7", ["folderName"] = "Archive", ["unreadCount"] = "0" }) };
			// Name lookup ignores case; "Send Later" and "Admin Logs" give fixed negative ids
			// absent from the list, and an unknown name gives 0.
			Assert.Equal (new long[] { 4, 7, -4, -1, 0 }, new [] { "open", "Archive", "Send Later", "Admin Logs", "Nowhere" }.Select (GlobalClass.GetFolderID));
			// An unknown folder id gives an unread count of 0.
			Assert.Equal (new [] { 3, 0, 0 }, new long[] { 4, 7, 99 }.Select (GlobalClass.GetFolderUnreadCount));

			GlobalClass.getFolders = null;
			// With no folder list loaded, "Open" and "Send Later" give 0, while "Admin Logs" still
			// gives -1; the unread count is 0.
			Assert.Equal (new long[] { 0, 0, -1 }, new [] { "Open", "Send Later", "Admin Logs" }.Select (GlobalClass.GetFolderID));
			Assert.Equal (0, GlobalClass.GetFolderUnreadCount (4));
		}

		[Fact]
		public void TextMatchAndPasswordEncoding ()
		{
			// The filter is trimmed and compared ignoring case; null text never matches.
			Assert.True (GlobalClass.TextContains ("Team Meeting", "  meet "));
			Assert.False (GlobalClass.TextContains ("Team meeting", "lunch"));
			Assert.False (GlobalClass.TextContains (null, "x"));

			Assert.Equal ("YWxpY2UxMjM=", GlobalClass.EncodePassword ("alice123"));
			// The round trip keeps non-ASCII characters; text that is not Base64 decodes to "" and
			// null encodes to "".
			Assert.Equal ("pässwörd €1", GlobalClass.DecodePassword (GlobalClass.EncodePassword ("pässwörd €1")));
			Assert.Equal ("", GlobalClass.DecodePassword ("not base64!"));
			Assert.Equal ("", GlobalClass.EncodePassword (null));
		}

		[Fact]
		public void StoredDataPerUserWithDateAndCacheBounds ()
		{
			// A unique temporary folder serves as the cache; finally deletes it even when an
			// assert fails.
			string dir = Path.Combine (Path.GetTempPath (), "bralelio-rules-" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (dir);
			try {
				GlobalClass.cacheDir = dir;
				GlobalClass.acctId = 1;
				GlobalClass.userId = 2;
				// With true a timestamp is stored next to the data. Reading with true returns it,
				// and it must be within a minute of now; data stored without it gives "".
				GlobalClass.StorePrireLixData ("fields.dat", "[1]", true);
				GlobalClass.StorePrireLixData ("plain.dat", "x");
				Assert.Equal ("[1]", GlobalClass.GetPrireLixData ("fields.dat"));
				Assert.InRange (DateTime.Now - Convert.ToDateTime (GlobalClass.GetPrireLixData ("fields.dat", true)), TimeSpan.Zero, TimeSpan.FromMinutes (1));
				Assert.Equal ("", GlobalClass.GetPrireLixData ("plain.dat", true));
				GlobalClass.userId = 3;
				// After switching userId the same file name reads as "", so stored data is kept
				// per user.
				Assert.Equal ("", GlobalClass.GetPrireLixData ("fields.dat"));

				// a sound file name may not lead out of the cache
				File.WriteAllText (Path.Combine (dir, "bell.mp3"), "");
				// This sound names a file under userSounds that exists in the cache, so its URI
				// points at the cached file by its bare name.
				GlobalClass.regSound = "/accountFiles/userSounds/bell.mp3";
				// Its ".." segments would lead out of the cache folder, so its URI must be empty.
				GlobalClass.urgSound = "userSounds/../../escape.mp3";
				// This name maps to the app's raw resource of the same name.
				GlobalClass.repSound = "default_rep.mp3";
				GlobalClass.regSoundUri = GlobalClass.urgSoundUri = GlobalClass.repSoundUri = null;
				GlobalClass.GetUserSounds ("com.example");
				// GetUserSounds finishes later, so the test polls every 50 ms up to 100 times,
				// about 5 seconds, until repSoundUri is set.
				for (int i = 0; i < 100 && GlobalClass.repSoundUri == null; i++)
					Thread.Sleep (50);
				Assert.Equal ("file://" + Path.Combine (dir, "bell.mp3"), GlobalClass.regSoundUri.ToString ());
				Assert.Equal ("", GlobalClass.urgSoundUri.ToString ());
				Assert.Equal ("android.resource://com.example/" + Resource.Raw.default_rep, GlobalClass.repSoundUri.ToString ());
			} finally {
				Directory.Delete (dir, true);
			}
		}
	}
}
