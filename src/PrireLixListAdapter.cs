/*
 * Builds a folder's message list from a server JSON response. Each entry becomes a PrireLixClass
 * with decoded flags, sender, recipients, a relative date label and an optional cached sender
 * photo, and only entries matching a text filter are kept. GetView colors each row by selected,
 * unread or normal state. With multi-select enabled, tapping the photo toggles selection, redraws
 * the list and asks the activity to rebuild its options menu, and SelectedCount and
 * SelectedBraleLio report the result. Entries that fail to parse are dropped silently, and an
 * empty response yields one placeholder row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Provider;
using Android.Text;
using Android.Text.Util;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraleLio 
{
	class PrireLixListAdapter : BaseAdapter 
	{
		private Activity context;
		/// <summary>
		/// When true, row photos act as selection toggles.
		/// </summary>
		private bool allowMultiSelect;

		public List<PrireLixClass> items = new List<PrireLixClass>();

		/// <summary>
		/// Each element of getBraleLio.bralelio is turned back into a string and deserialized into
		/// a PrireLix. An exception while building one entry drops only that entry, and one outside
		/// the loop keeps whatever was already added.
		/// </summary>
		public PrireLixListAdapter(BraleLio.JSON.GetBraleLio getBraleLio, string filter, Activity context, bool allowMultiSelect) 
		{
			this.context = context;
			this.allowMultiSelect = allowMultiSelect;
			
			try
			{
				int count = getBraleLio.bralelio.Count;
				for (int p = 0; p < count; p++) 
				{
					try
					{
						BraleLio.JSON.PrireLix pn = JsonConvert.DeserializeObject<BraleLio.JSON.PrireLix>(getBraleLio.bralelio[p].ToString());
						
						DateTime dateSent = Convert.ToDateTime(JsonConvert.DeserializeObject<BraleLio.JSON.GetDates>(pn.dateSent.ToString()).dateTime);
						
						bool unread = false;
						// Flags arrive as strings; only the exact value "1" counts as true, so
						// null or any other value is false.
						if (pn.unread != null && pn.unread == "1")
						{
							unread = true;
						}

						bool silence = false;
						if (pn.silence != null && pn.silence == "1")
						{
							silence = true;
						}
						
						// Null subject and text become empty strings so the urgent prefix and the
						// filter below always work on strings.
						if (pn.subject == null)
						{
							pn.subject = "";
						}
						
						bool urgent = false;
						bool mustReply = false;
						bool noReply = false;
						bool confidential = false;
						
						if (pn.urgent != null && pn.urgent == "1")
						{
							urgent = true;
						}

						if (pn.mustReply != null && pn.mustReply == "1")
						{
							mustReply = true;
						}

						if (pn.noReply != null && pn.noReply == "1")
						{
							noReply = true;
						}
						
						if (pn.confidential != null && pn.confidential == "1")
						{
							confidential = true;
						}
						
						if (pn.plainText == null)
						{
							pn.plainText = "";
						}
						
						// Dates and the sender are nested JSON objects, each deserialized from its
						// own string form.
						var sLastUpdated = JsonConvert.DeserializeObject<BraleLio.JSON.GetDates>(pn.lastUpdated.ToString());
						
						var fromUser = JsonConvert.DeserializeObject<BraleLio.JSON.FromUser>(pn.fromUserId.ToString());

						// The urgent prefix becomes part of the stored subject, so the filter
						// below also matches on it.
						if (urgent)
						{
							if (pn.subject != "")
							{
								pn.subject = "URGENT - " + pn.subject;
							}
							else
							{
								pn.subject = "URGENT";
							}
						}

						PrireLixClass msg = new PrireLixClass();
					
						msg.msgId = pn.id;
						msg.selected = false;
						msg.fromUserId = fromUser.id;
						msg.fromDisplayName = fromUser.displayName;
						msg.subject = pn.subject;
						msg.msgText = pn.plainText;
						msg.unread = unread;
						msg.silence = silence;
						// Both the stored date and its list label come from lastUpdated.
						msg.dateSent = Convert.ToDateTime(sLastUpdated.dateTime);
						msg.dateDisplay = ListDateTime(msg.dateSent);
						msg.urgent = urgent;
						msg.mustReply = mustReply;
						msg.noReply = noReply;
						msg.confidential = confidential;
						
						for (int i = 0; i < pn.toUserIds.Count; i++)
						{
							msg.toUserIds.Add(new User(Convert.ToInt64(pn.toUserIds[i].id), pn.toUserIds[i].displayName));
						}
						
						msg.displayNames = msg.allDisplayNames_trimmmedDown;
						
						// Photo loading is best-effort: the empty catch leaves userPhoto null
						// without losing the message.
						try
						{
							if (fromUser.imageHash != "" && !GlobalClass.noPhotos) // only load if exists and not no photo setting
							{
								// lets get the bitmap from the cache
								string attFile = System.IO.Path.Combine(GlobalClass.cacheDir, fromUser.imageHash); // full path
								var attMediaFile = new Java.IO.File(attFile);
								if (attMediaFile.Exists()) // file might not already be downloaded
								{
									// Decoded without a sample size, so at the file's full
									// resolution.
									msg.userPhoto = BitmapFactory.DecodeFile(attFile);
								}
							}
						} 
						catch
						{
						}
						
						//now determine whether to include on list
						bool bSkip = false;
						// An empty filter keeps every message. Otherwise a message is kept if
						// GlobalClass.TextContains finds the filter in the subject, in
						// allDisplayNames (not the trimmed names shown) or in the text.
						if (filter != "")
						{
							if (GlobalClass.TextContains(msg.subject, filter))
							{
								bSkip = false;
							}
							else if (GlobalClass.TextContains(msg.allDisplayNames, filter))
							{
								bSkip = false;
							}
							else if (GlobalClass.TextContains(msg.msgText, filter)) 
							{
								bSkip = false;
							}
							else 
							{
								bSkip = true;
							}
						}
										
						if (!bSkip)
						{
							items.Add(msg);
						}
					}
					catch
					{
					}
				}
				
				// The placeholder is added only when the response had no entries at all. If the
				// filter or parse errors remove every entry, the list stays empty.
				if (count == 0)
				{
					//dummy msg
					PrireLixClass msg = new PrireLixClass();
				
					msg.msgId = 0;
					msg.selected = false;
					msg.fromUserId = 0;
					msg.displayNames = "No BraleLio in this folder";
					msg.subject = "Click to view all folders";
					msg.msgText = "";
					msg.unread = false;
					msg.silence = false;
					msg.dateSent = System.DateTime.Now;
					msg.dateDisplay = "";
					msg.urgent = false;
					msg.mustReply = false;
					msg.noReply = false;
					msg.confidential = false;
					
					items.Add(msg);
				}
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// Labels by age relative to now. Today shows the time with lowercase am/pm, such as
		/// 3:05pm, and yesterday shows "Yesterday". Up to six days back shows the weekday
		/// abbreviation, and the rest of this year shows month and day. From June onward of last
		/// year, while now is January to May, it also shows month and day; anything older shows
		/// month and year.
		/// </summary>
		string ListDateTime(DateTime d)
		{
			// locals
			string sResult = "";
			
			DateTime today = System.DateTime.Now;
			DateTime yesterday = System.DateTime.Now.AddDays(-1);
			DateTime dWeekAgo = System.DateTime.Now.AddDays(-6);
			// Truncating to midnight keeps every time on the sixth day back inside the weekday
			// range.
			dWeekAgo = new System.DateTime(dWeekAgo.Year, dWeekAgo.Month, dWeekAgo.Day, 0, 0, 0); // reset to start of day
			
			if (d.Day == today.Day && d.Month == today.Month & d.Year == today.Year)
			{
				sResult = d.ToString("h:mm") + d.ToString("tt").ToLower();
			}
			else if (d.Day == yesterday.Day && d.Month == yesterday.Month & d.Year == yesterday.Year)
			{
				sResult = "Yesterday";
			}
			else if (d >= dWeekAgo)
			{
				sResult = d.ToString("ddd");
			}
			else if (d.Year == today.Year)
			{
				sResult = d.ToString("MMM d");
			}
			else if (d.Year == today.Year - 1 && d.Month >= 6 && today.Month < 6) // show month and day with year
			{
				sResult = d.ToString("MMM d");
			}
			else // show year and day
			{
				sResult = d.ToString("MMM yyyy");
			}
			return sResult;
		}

		public override int Count 
		{
			get 
			{
				return items.Count;
			}
		}

		public override Java.Lang.Object GetItem(int position) 
		{
			return position;
		}

		public override long GetItemId(int position) 
		{
			return position;
		}
		
		/// <summary>
		/// convertView is reused here, so every text, color, image and handler is set on each call
		/// to overwrite what a recycled row showed before.
		/// </summary>
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
		    PrireLixClass item = items[position];
			
			LinearLayout view = (convertView ?? context.LayoutInflater.Inflate(Resource.Layout.ListItemMsg, parent, false)) as LinearLayout;
			
			ImageView imgPhoto = view.FindViewById(Resource.Id.imgPhoto) as ImageView;
			TextView toDisplayName = view.FindViewById(Resource.Id.toDisplayName) as TextView;
			TextView dateTime = view.FindViewById(Resource.Id.dateTime) as TextView;
			TextView subject = view.FindViewById(Resource.Id.subject) as TextView;
			TextView messageText = view.FindViewById(Resource.Id.messageText) as TextView;

			if (GlobalClass.noPhotos)
			{
				imgPhoto.Visibility = ViewStates.Gone;
			}
			else
			{
				if (item.selected)
				{
					// A selected row shows a check icon in place of the photo.
					imgPhoto.SetImageResource(Resource.Drawable.check48);
				}
				else
				{
					imgPhoto.SetImageBitmap(item.userPhoto);
				}

				if (allowMultiSelect)
				{
					// Removing before adding keeps a recycled ImageView at one handler. The
					// position is stored in Tag as a string for imgPhoto_Click to read back.
					imgPhoto.Click -= imgPhoto_Click;
					imgPhoto.Click += imgPhoto_Click;
					imgPhoto.Tag = position.ToString();
				}
			}
			
            toDisplayName.SetText(item.displayNames, TextView.BufferType.Normal);
            dateTime.SetText(item.dateDisplay, TextView.BufferType.Normal);
            subject.SetText(item.subject, TextView.BufferType.Normal);
			messageText.SetText(item.msgText, TextView.BufferType.Normal);
			
			// Selected takes precedence over unread, so a selected unread message shows yellow
			// rather than pink.
			if (item.selected)
			{
				toDisplayName.SetTextColor(Color.Black);
				dateTime.SetTextColor(Color.Black);
				subject.SetTextColor(Color.Black);
				messageText.SetTextColor(Color.Rgb(128, 128, 128)); // color gray
				view.SetBackgroundColor(Color.LightYellow);
			}
			else if (item.unread)
			{
				toDisplayName.SetTextColor(Color.White);
				dateTime.SetTextColor(Color.White);
				subject.SetTextColor(Color.White);
				messageText.SetTextColor(Color.White);
				view.SetBackgroundColor(Color.DeepPink);
			}
			else
			{
				toDisplayName.SetTextColor(Color.Black);
				dateTime.SetTextColor(Color.CornflowerBlue);
				subject.SetTextColor(Color.Black);
				messageText.SetTextColor(Color.Rgb(128, 128, 128)); // color gray
				view.SetBackgroundColor(Color.White);
			}

			return view;
		}

		/// <summary>
		/// NotifyDataSetChanged makes GetView redraw the check icon and yellow background, and
		/// InvalidateOptionsMenu makes the activity rebuild its menu. A bad Tag or position is
		/// logged and ignored.
		/// </summary>
		void imgPhoto_Click(object sender, EventArgs e)
		{
			try
			{
				int pos = Convert.ToInt32(((ImageView)sender).Tag.ToString());
				PrireLixClass item = items[pos];
				item.selected = !item.selected;
				
				NotifyDataSetChanged();
				context.InvalidateOptionsMenu();
			}
			catch (System.Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		public PrireLixClass GetItemAtPosition(int position) 
		{
			return items[position];
		}
		
		/// <summary>
		/// Counts items whose selected flag was toggled on by imgPhoto_Click.
		/// </summary>
		public int SelectedCount 
		{
			get
			{
				int ct = 0;

				foreach (PrireLixClass item in items)
				{
					if (item.selected)
					{
						ct = ct + 1;
					}
				}
				return ct;
			}
		}
		
		/// <summary>
		/// Returns the msgId of each selected item in list order, or an empty list when none is
		/// selected.
		/// </summary>
		public List<Int64> SelectedBraleLio()
		{
			List<Int64> ids = new List<Int64>();

			foreach (PrireLixClass item in items)
			{
				if (item.selected)
				{
					ids.Add(item.msgId);
				}
			}
			return ids;
		}

	}
}
