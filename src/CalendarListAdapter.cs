/*
 * Turns the server's calendar JSON into a flat, date-sectioned list for a list view. The
 * constructor runs three phases. First it parses each entry and normalises its dates, colours and
 * time text. Next it drops entries that do not match the filter. Last it sorts by start time and
 * inserts a heading row before each new day. GetView then draws heading rows and entry rows from
 * different layouts. The public items list holds both kinds, told apart by CalendarItem.section.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Text;
using Android.Graphics.Drawables;
using Android.Graphics;
using Java.Lang;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BraleLio.JSON;

namespace BraleLio
{
	class CalendarListAdapter : BaseAdapter
	{
		Activity context;
		public List<CalendarItem> items = new List<CalendarItem>();

		public CalendarListAdapter (GetCalendarItems getCalendarItems, string filter, Activity context)
		{
			this.context = context;

			try
			{
				int len = getCalendarItems.items.Count;
				for (int i = 0; i < len; i++)
				{
					// A malformed entry is skipped on its own. The outer catch only ends parsing
					// if reading the array itself fails.
					try
					{
						CalendarItem item = JsonConvert.DeserializeObject<CalendarItem>(getCalendarItems.items [i].ToString());
						// If startDate is missing it deserialises to year 1, which differs from
						// start.Year. startDate and endDate are then rebuilt from the date parts
						// of start and end, dropping the time.
						if (item.startDate.Year != item.start.Year)
						{
							item.startDate = new DateTime(item.start.Year, item.start.Month, item.start.Day);
							item.endDate = new DateTime(item.end.Year, item.end.Month, item.end.Day);
						}

						if (item.color == null)
							item.color = "";
						if (item.textColor == null)
							item.textColor = "";

						if (item.color == "" && !string.IsNullOrEmpty(item.backgroundColor))
							item.color = item.backgroundColor;
						// Expands shorthand colours, so "#abc" becomes "#aabbcc". Color.ParseColor
						// accepts only the six- or eight-digit form.
						if (item.textColor.Length == 4)
							item.textColor = "#" + item.textColor[1].ToString() + item.textColor[1].ToString() + item.textColor[2].ToString() + item.textColor[2].ToString() + item.textColor[3].ToString() + item.textColor[3].ToString();
						if (item.color.Length == 4)
							item.color = "#" + item.color[1].ToString() + item.color[1].ToString() + item.color[2].ToString() + item.color[2].ToString() + item.color[3].ToString() + item.color[3].ToString();

						// The white background and black text defaults apply only after any
						// backgroundColor fallback and shorthand expansion have left the value
						// empty.
						if (item.color == "")
							item.color = "#FFFFFF";

						if (item.textColor == "")
							item.textColor = "#000000";

						// A single-day entry shows only times, or "all-day". A multi-day entry
						// shows both dates, with the year only on the end date.
						if (item.startDate == item.endDate)
						{
							if (item.allDay)
								item.startEnd = "all-day";
							else
								item.startEnd = item.start.ToString("h:mm tt") + " to " + item.end.ToString("h:mm tt");
						}
						else
						{
							if (item.allDay)
								item.startEnd = item.start.ToString("MMM d") + " to " + item.end.ToString("MMM d yyyy");
							else
								item.startEnd = item.start.ToString("MMM d, h:mm tt") + " to " + item.end.ToString("MMM d yyyy, h:mm tt");
						}

						// A description equal to the title is blanked so the same text is not
						// shown twice.
						if (item.description == item.title)
							item.description = "";

						bool toRemove = false;
						// An empty filter keeps every entry. Otherwise an entry is kept when
						// GlobalClass.TextContains matches the filter in its title or its
						// description.
						if (filter != "")
						{
							if (GlobalClass.TextContains(item.title, filter))
								toRemove = false;
							else if (GlobalClass.TextContains(item.description, filter))
								toRemove = false;
							else
								toRemove = true;
						}

						if (!toRemove)
							items.Add(item);
					}
					catch
					{
					}
				}
			}
			catch
			{
			}

			try{
				// Sorting by start keeps entries of the same day together, which the heading pass
				// below relies on.
				items.Sort((x, y) => DateTime.Compare(x.start, y.start));

				// lastDate starts at the default DateTime, so the first entry gets a heading
				// unless its startDate is also that default.
				DateTime lastDate = new DateTime();
				for (int i = 0; i < items.Count; i++)
				{
					if (items[i].startDate != lastDate)
					{
						lastDate = items[i].startDate;
						CalendarItem sectionHeading = new CalendarItem();
						sectionHeading.section = true;

						// Today's heading gets a "Today" prefix and its own colours; every other
						// day is white on black.
						if (lastDate == DateTime.Today)
						{
							sectionHeading.title = "Today " + lastDate.ToString("ddd, MMM d yyyy");
							sectionHeading.color = "#ffffff92";
							sectionHeading.textColor = "#000000";
						}
						else
						{
							sectionHeading.title = lastDate.ToString("ddd, MMM d yyyy");
							sectionHeading.color = "#000000";
							sectionHeading.textColor = "#FFFFFF";
						}

						// Inserting at i pushes the entry to i+1. The next pass sees that entry's
						// startDate equal to lastDate and adds nothing. For example, entries A and
						// B on day 1 and C on day 2 become heading 1, A, B, heading 2, C.
						items.Insert(i, sectionHeading);
					}
				}
			}	
			catch
			{
			}
		}

		public override int Count
		{
			get { 
				return this.items.Count;
			}
		}

		public override Java.Lang.Object GetItem (int position)
		{ 
			return position; 
		} 

		public override long GetItemId (int position)
		{ 
			return position; 
		}

		/// <summary>
		/// Rows are inflated fresh each time. If a colour cannot be parsed, the layout's default
		/// colours are left in place.
		/// </summary>
		public override View GetView (int position, View convertView, ViewGroup parent)
		{
			CalendarItem item = items [position];

			if (item.section)
			{
				var view = context.LayoutInflater.Inflate(Resource.Layout.calendar_section_item, parent, false) as LinearLayout;
				TextView sectionText = view.FindViewById<TextView>(Resource.Id.sectionText);

				sectionText.SetText (item.title, TextView.BufferType.Normal);
				try{
					sectionText.SetTextColor (Color.ParseColor (item.textColor));
					sectionText.SetBackgroundColor (Color.ParseColor (item.color));
				}
				catch
				{
				}

				return view;
			}
			else
			{
				var view = context.LayoutInflater.Inflate(Resource.Layout.calendar_item, parent, false) as LinearLayout;
				TextView categoryLayout = view.FindViewById<TextView> (Resource.Id.categoryLayout);
				TextView calItemName = view.FindViewById<TextView>(Resource.Id.calItemName);
				TextView calItemDate = view.FindViewById<TextView>(Resource.Id.calItemDate);
				TextView calItemDesc = view.FindViewById<TextView>(Resource.Id.calItemDesc);

				calItemName.SetText (item.title, TextView.BufferType.Normal);
				calItemDate.SetText (item.startEnd, TextView.BufferType.Normal);
				calItemDesc.SetText(item.description, TextView.BufferType.Normal);

				try
				{
					categoryLayout.SetBackgroundColor (Color.ParseColor (item.color));
				}
				catch
				{
				}

				return view;
			}
		}

		public CalendarItem GetItemAtPosition (int position)
		{
			return items [position]; 
		}
	}
}
