/*
 * Checks the side-menu tools on the emulated phone. The calendar shows day headings, colours and a
 * filter, and a refresh picks up new events. To-do lists cover ticking, switching lists and views,
 * adding and deleting, with the choices kept over a restart. New to-dos need an editable list.
 * Settings upload only when a notification option changed, and the About and Help screens are
 * checked too. Open signs in and picks a side item; List and Done read the server's to-do records
 * under Server.Lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleLio.Server;
using Xunit;

namespace BraleLio.Tests
{
	public class ToolsTests : JobTest
	{
		/// <summary>
		/// Side items used below: 1 calendar, 2 to-do, 8 settings, 9 about, 11 help.
		/// </summary>
		string Open (int sideItem)
		{
			SignIn ("bob", "bob123");
			return Do ("home", "item side_navigation_listview " + sideItem);
		}

		/// <summary>
		/// Done calls this while already holding Server.Lock; that works because C# lock can be
		/// taken again by the same thread.
		/// </summary>
		ToDoListRecord List (long id)
		{
			lock (Server.Lock)
				return Server.State.ToDoLists.First (l => l.Id == id);
		}

		/// <summary>
		/// An item counts as done when its completion date is set.
		/// </summary>
		bool Done (long listId, string title)
		{
			lock (Server.Lock)
				return List (listId).Items.First (i => i.Title == title).CompletedDate != null;
		}

		[Fact]
		public void CalendarShowsTheYearByDay ()
		{
			Open (1);
			Assert.StartsWith ("== Calendar \" Calendar\"", Screen);
			// 9 rows mix day headings and events; two of the server's events must not be shown.
			Assert.Contains ("lstCalendar: 9 rows", Screen);
			// Today's heading has the light background and black text; other headings are black
			// with white text.
			Assert.Contains ("sectionText: \"Today " + DateTime.Today.ToString ("ddd, MMM d yyyy") + "\" color #FF000000 bg #FFFFFF92", Screen);
			Assert.Contains ("sectionText: \"" + DateTime.Today.AddDays (1).ToString ("ddd, MMM d yyyy") + "\" color #FFFFFFFF bg #FF000000", Screen);
			Assert.Contains ("bg #FF3A87AD | calItemName: \"Inventory day\" | calItemDate: \"all-day\" | calItemDesc: \"Warehouse closed to deliveries\"", Screen);
			Assert.Contains ("bg #FFFF0000 | calItemName: \"Team meeting\" | calItemDate: \"2:00 PM to 3:30 PM\"", Screen);
			Assert.Contains ("bg #FF9B59B6 | calItemName: \"Dentist\"", Screen);
			Assert.Contains ("calItemName: \"Trade show\" | calItemDate: \"" + DateTime.Today.AddDays (3).ToString ("MMM d") + " to ", Screen);
			Assert.Contains ("calItemName: \"Quarterly review\" | calItemDate: \"10:00 AM to 12:00 PM\" | calItemDesc: \"\"", Screen);
			Assert.DoesNotContain ("First aid workshop", Screen);
			Assert.DoesNotContain ("Company anniversary", Screen);

			// "booth" matches one event's description, leaving it and its heading, 2 rows; no
			// match leaves 0 rows, and back clears the filter.
			Do ("search", "type txtFilter booth");
			Assert.Contains ("lstCalendar: 2 rows", Screen);
			Assert.Contains ("Trade show", Screen);
			Do ("type txtFilter nothing like it");
			Assert.Contains ("lstCalendar: 0 rows", Screen);
			Do ("back");
			Assert.DoesNotContain ("txtFilter", Screen);
			Assert.Contains ("lstCalendar: 9 rows", Screen);

			lock (Server.Lock) {
				// Adds two events two days ahead; after the refresh the list has three more rows,
				// the two events and their day's heading.
				Server.State.Calendar.Add (new CalendarRecord { Id = "99", Title = "Board dinner", Description = "", Start = DateTime.Today.AddDays (2).AddHours (19), End = DateTime.Today.AddDays (2).AddHours (21), Color = "#123456" });
				// neither colour nor background colour: white
				Server.State.Calendar.Add (new CalendarRecord { Id = "98", Title = "Site walk", Description = "", Start = DateTime.Today.AddDays (2).AddHours (9), End = DateTime.Today.AddDays (2).AddHours (10) });
			}
			Do ("menu action_refresh");
			Assert.Contains ("lstCalendar: 12 rows", Screen);
			Assert.Contains ("bg #FFFFFFFF | calItemName: \"Site walk\"", Screen);
			Assert.Contains ("bg #FF123456 | calItemName: \"Board dinner\" | calItemDate: \"7:00 PM to 9:00 PM\"", Screen);
		}

		[Fact]
		public void ToDoListsTicksAddsAndDeletes ()
		{
			Open (2);
			Assert.StartsWith ("== Todo \" To-Do\"", Screen);
			Assert.Contains ("cmdLists: \"All Lists\"", Screen);
			Assert.Contains ("cmdComplete: \"To-Do\"", Screen);
			Assert.Contains ("lstTodo: 3 rows", Screen);
			// radio_off marks open items; radio_on with StrikeThruText marks done ones.
			Assert.Contains ("0: todoImage: image drawable/ic_action_radio_off | calItemName: \"Order printer toner\"", Screen);
			Assert.Contains ("Water the plants & herbs", Screen);

			// The view dialog: choice 2 shows open and done items (5 rows), choice 1 only done
			// ones and labels the button "Done".
			Do ("tap cmdComplete", "choose 2");
			Assert.Contains ("lstTodo: 5 rows", Screen);
			Assert.Contains ("1: todoImage: image drawable/ic_action_radio_on | calItemName: \"Book the meeting room\" StrikeThruText", Screen);
			// Tapping an item's image toggles it on screen and on the server, both ways.
			Do ("tap lstTodo 0 todoImage");
			Assert.Contains ("0: todoImage: image drawable/ic_action_radio_on | calItemName: \"Order printer toner\" StrikeThruText", Screen);
			Assert.True (Done (301, "Order printer toner"));
			Do ("tap lstTodo 1 todoImage");
			Assert.Contains ("1: todoImage: image drawable/ic_action_radio_off | calItemName: \"Book the meeting room\"", Screen);
			Assert.False (Done (301, "Book the meeting room"));

			Do ("tap cmdComplete", "choose 1");
			Assert.Contains ("cmdComplete: \"Done\"", Screen);
			Assert.Contains ("lstTodo: 2 rows", Screen);
			// List choice 1 is Office Tasks, list 301 in the server checks below.
			Do ("tap cmdLists", "choose 1");
			Assert.Contains ("cmdLists: \"Office Tasks\"", Screen);
			Assert.Contains ("lstTodo: 1 rows", Screen);

			// A new to-do goes to the top of list 301 on the server, and the view switches back to
			// open items.
			Do ("menu menu_new_todo_note");
			Assert.Contains ("dialog \"New To-Do\"", Screen);
			Do ("type Buy coffee", "ok");
			Assert.Contains ("cmdComplete: \"To-Do\"", Screen);
			Assert.Contains ("0: todoImage: image drawable/ic_action_radio_off | calItemName: \"Buy coffee\"", Screen);
			Assert.Equal ("Buy coffee", List (301).Items [0].Title);

			Do ("search", "type txtFilter coffee");
			Assert.Contains ("lstTodo: 1 rows", Screen);
			// Back clears the filter; a long press on row 0 and choice 0 deletes the item on
			// screen and on the server.
			Do ("back", "hold 0", "choose 0");
			Assert.DoesNotContain ("Buy coffee", Screen);
			Assert.DoesNotContain (List (301).Items, i => i.Title == "Buy coffee");

			// After the restart the chosen list and the open-items view are kept.
			Do ("restart", "home", "item side_navigation_listview 2");
			Assert.Contains ("cmdLists: \"Office Tasks\"", Screen);
			Assert.Contains ("cmdComplete: \"To-Do\"", Screen);
			Assert.Contains ("lstTodo: 2 rows", Screen);
			Assert.Contains ("Water the plants & herbs", Screen);
		}

		[Fact]
		public void ToDoWaitsForItsLists ()
		{
			SignIn ("bob", "bob123");
			// The server is stopped right after sign-in; list, view and new to-do controls must
			// then do nothing instead of throwing.
			Server.Stop ();
			Do ("home", "item side_navigation_listview 2", "tap cmdLists", "tap cmdComplete", "menu menu_new_todo_note");
			Assert.StartsWith ("== Todo", Screen);
			Assert.DoesNotContain ("Exception", Screen);
		}

		[Fact]
		public void NewToDoNeedsAListTheUserMayEdit ()
		{
			lock (Server.Lock)
				List (301).EditorIds = new List<long> { 1 };
			Open (2);
			Do ("tap lstTodo 0 todoImage");
			Assert.Contains ("0: todoImage: image drawable/ic_action_radio_off | calItemName: \"Order printer toner\"", Screen);
			Do ("menu menu_new_todo_note");
			// With all lists shown, a new to-do asks for a list first; a list the user may not
			// edit is refused.
			Assert.Contains ("message \"You must add a list first!\"", Screen);
			Do ("ok", "tap cmdLists", "choose 2", "menu menu_new_todo_note");
			Assert.Contains ("cmdLists: \"Company Checklist\"", Screen);
			Assert.Contains ("message \"You do not have privileges to edit the selected list!\"", Screen);

			// Choice 3 opens the new-list dialog; confirming it empty adds no list, so the count
			// stays 2 and the selection is kept.
			Do ("ok", "tap cmdLists", "choose 3", "ok", "menu menu_new_todo_note");
			Assert.Contains ("cmdLists: \"Company Checklist\"", Screen);
			lock (Server.Lock)
				Assert.Equal (2, Server.State.ToDoLists.Count);
			Do ("ok", "tap cmdLists", "choose 3");
			Assert.Contains ("dialog \"New To-Do List\"", Screen);
			Do ("type Home", "ok");
			Assert.Contains ("cmdLists: \"Home\"", Screen);
			Assert.Contains ("lstTodo: 0 rows", Screen);
			// A name of only spaces adds no to-do.
			Do ("menu menu_new_todo_note", "type  ", "ok");
			Assert.Contains ("lstTodo: 0 rows", Screen);
			Do ("menu menu_new_todo_note", "type Fix the sink", "ok");
			Assert.Contains ("0: todoImage: image drawable/ic_action_radio_off | calItemName: \"Fix the sink\"", Screen);
			lock (Server.Lock)
				Assert.Equal ("Fix the sink", Server.State.ToDoLists.Single (l => l.Title == "Home").Items.Single ().Title);
		}

		[Fact]
		public void SettingsUploadOnlyChangedNotifications ()
		{
			Open (8);
			Assert.StartsWith ("== Settings", Screen);
			Assert.Contains ("pref notifyRegOnline [x] \"Regular: when online\"", Screen);
			Assert.Contains ("pref notifyRegIdle [ ] \"Regular: when idle\"", Screen);
			Assert.Contains ("pref notifyRegDnd [ ] \"Regular: when Do Not Disturb\"", Screen);
			Assert.Contains ("pref notifyUrgDnd [x]", Screen);
			Assert.Contains ("pref playSoundRegular [x] \"Play sound: regular\"", Screen);
			Assert.Contains ("pref playSoundReply [x]", Screen);
			// back from a screen opened over Settings: each preference is shown once
			Do ("push fromName=Carol Chen message=Hi msgId=1030 urgent=false reply=false", "notification 0", "back");
			Assert.StartsWith ("== Settings", Screen);
			Assert.Single (Screen.Split ('\n'), l => l.StartsWith ("pref notifyRegOnline"));

			// Changing only a sound option uploads nothing.
			Do ("tap playSoundUrgent", "back");
			Assert.StartsWith ("== FolderDisplay", Screen);
			Assert.DoesNotContain ("Saving settings...", Screen);

			Do ("home", "item side_navigation_listview 8");
			Assert.Contains ("pref playSoundUrgent [ ]", Screen);
			// Changing a notification option uploads on leaving, and the server then holds the new
			// values.
			Do ("tap notifyRegIdle", "back");
			Assert.StartsWith ("== FolderDisplay", Screen);
			Assert.Contains ("Saving settings...", Screen);
			Assert.True (Server.User ("bob").Notify ["notifyRegIdle"]);
			Assert.False (Server.User ("bob").Notify ["notifyRegDnd"]);

			Server.Stop ();
			// When saving fails, Settings stays open with an error, and ok then leaves it.
			Do ("home", "item side_navigation_listview 8", "tap notifyRegDnd", "back");
			Assert.StartsWith ("== Settings", Screen);
			Assert.Contains ("message \"Your settings could not be saved.\"", Screen);
			Assert.StartsWith ("== FolderDisplay", Do ("ok"));
		}

		[Fact]
		public void AboutShowsVersionAndCopyright ()
		{
			Open (9);
			Assert.StartsWith ("== About \" About\"", Screen);
			Assert.Contains ("txtVersion: \"v5.0\"", Screen);
			Assert.Contains ("txtCopyright: \"Copyright © 2011-" + DateTime.Now.Year + " Northwind Apps, Inc. All Right Reserved\"", Screen);
		}

		[Fact]
		public void HelpLoadsTheHelpPage ()
		{
			Open (11);
			Assert.StartsWith ("== Help \" Help\"", Screen);
			// The Help screen loads a fixed web page.
			Assert.Contains ("webViewHelp: web https://www.messaging-host.example/help", Screen);
		}
	}
}
