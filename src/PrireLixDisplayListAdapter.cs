/*
 * Binds a list of PrireLixClass items to an Android list. The first item is drawn as a header with
 * linkified text, and each later item as a message row with sender photo, name, date, linkified
 * body and attachments. Each attachment becomes an underlined link that opens its server URL in a
 * viewer activity. Image attachments also show a thumbnail once LoadBitmapsIntoCache has decoded a
 * scaled bitmap from the local cache into the attachment, so thumbnails appear only on GetView
 * calls made after that pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Net;
using Android.Graphics;
using Android.Provider;
using Android.Text;
using Android.Text.Util;
using Android.Util;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraleLio 
{
	class PrireLixDisplayListAdapter : BaseAdapter 
	{
		private Activity context;

		/// <summary>
		/// Public and filled by the caller; index 0 is always rendered as the header, so only its
		/// header text is read.
		/// </summary>
		public List<PrireLixClass> items = new List<PrireLixClass>();

		public PrireLixDisplayListAdapter(Activity context) 
		{
			this.context = context;
		}

		public override int Count 
		{
			get 
			{
				return items.Count;
			}
		}

		/// <summary>
		/// Returns the position itself rather than the item; GetItemAtPosition returns the data.
		/// </summary>
		public override Java.Lang.Object GetItem(int position) 
		{
			return position;
		}

		public override long GetItemId(int position) 
		{
			return position;
		}
		
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
		    PrireLixClass item = items[position];
			
			// The header layout returns early, so no message or attachment fields of the first
			// item are used.
			if (position == 0)
			{
				LinearLayout viewHeader = context.LayoutInflater.Inflate(Resource.Layout.ListItemMessageViewHeader, parent, false) as LinearLayout;
				
				TextView txtMessage = viewHeader.FindViewById(Resource.Id.txtMessage) as TextView;
	            txtMessage.SetText(item.header, TextView.BufferType.Normal);
				
				Linkify.AddLinks(txtMessage, MatchOptions.All);
				return viewHeader;
			}

			// A fresh layout is inflated on every call, ignoring convertView, so attachment views
			// added on an earlier call are never carried into this row.
			LinearLayout viewMessage = context.LayoutInflater.Inflate(Resource.Layout.ListItemMessageView, parent, false) as LinearLayout;
			
			ImageView imgMessageUserPhoto = viewMessage.FindViewById(Resource.Id.imgMessageUserPhoto) as ImageView;
			TextView txtFrom = viewMessage.FindViewById(Resource.Id.txtFrom) as TextView;
			TextView txtDateTime = viewMessage.FindViewById(Resource.Id.txtDateTime) as TextView;
			TextView txtMessageText = viewMessage.FindViewById(Resource.Id.txtMessageText) as TextView;

			imgMessageUserPhoto.SetImageBitmap(item.userPhoto);
            txtFrom.SetText(item.fromDisplayName, TextView.BufferType.Normal);
			txtDateTime.SetText(item.dateDisplay, TextView.BufferType.Normal);
			txtMessageText.SetText(item.msgText, TextView.BufferType.Normal);
			
			Linkify.AddLinks(txtMessageText, MatchOptions.All);
			
			if (item.attachments.Count > 0)
			{
				try
				{
					LinearLayout lnrAttachments = viewMessage.FindViewById(Resource.Id.lnrAttachments) as LinearLayout;

					// One LayoutParams instance with a 5-pixel top margin is shared by every link
					// and thumbnail added below.
					LinearLayout.LayoutParams lpButtonWithGap = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
					lpButtonWithGap.TopMargin = 5;
					
					for (int i = 0; i < item.attachments.Count; i++) // whip through attachments in this message
					{
						// A failing attachment is logged with its name, and the loop goes on to
						// the next one.
						try
						{
							var attachment = item.attachments[i];
							// Declared inside the loop, so each click handler captures its own
							// attachment's URL.
							String attachmentFileURL = GlobalClass.hostsite + "accountFiles/messageFiles/" + GlobalClass.acctId + "/" + attachment.hash + "/" + attachment.name;
							
							var button = new TextView(context);
							button.LayoutParameters = lpButtonWithGap;
							button.SetText(attachment.name, TextView.BufferType.Normal);
							button.SetTextColor(Color.DodgerBlue);
							button.SetTextSize(Android.Util.ComplexUnitType.Sp, 16);
							button.PaintFlags = button.PaintFlags | PaintFlags.UnderlineText;
							button.Click += delegate
							{
								var uri = Android.Net.Uri.Parse(attachmentFileURL);
								var intent = new Intent(Intent.ActionView, uri);
								context.StartActivity(intent);
							};
							lnrAttachments.AddView(button);
							
							// now display the pic if this is an image
							if (attachment.extension == ".bmp" || attachment.extension == ".gif" || attachment.extension == ".jpg" || attachment.extension == ".jpeg" || attachment.extension == ".png" || attachment.extension == ".webp")
							{
								// Set by LoadBitmapsIntoCache; until then an image attachment
								// shows only its link.
								if (attachment.image != null) // null if not found just yet
								{
									ImageView imgPhoto = new ImageView(context);
									imgPhoto.SetImageBitmap(attachment.image);

									imgPhoto.LayoutParameters = lpButtonWithGap;
									imgPhoto.Click += delegate
									{
										var uri = Android.Net.Uri.Parse(attachmentFileURL);
										var intent = new Intent(Intent.ActionView, uri);
										context.StartActivity(intent);
									};
									lnrAttachments.AddView(imgPhoto);
								}
							}
						} 
						catch (System.Exception attException)
						{
   							Console.WriteLine("PrireLixDisplayListAdapter - GetView Error - item a.name=" + item.attachments[i].name + " - " + attException.Message);
						}
					} // whip around attachments
				}
				catch (System.Exception ex)
				{
   					Console.WriteLine("PrireLixDisplayListAdapter - GetView Error - " + ex.Message);
				}
			} //any attachments
			return viewMessage;
		}

		public PrireLixClass GetItemAtPosition(int position) 
		{
			return items[position];
		}
		
		// -----------------------------------------------------------------------------------------------------------------------

		public void LoadBitmapsIntoCache() 
		{
			//locals
			int iWidth = 500;
			int iHeight = 500;

			// Fills attachment.image for image extensions whose bitmap is still null and whose
			// cached file exists, so repeated calls only pick up newly downloaded files.
			foreach (PrireLixClass item in items) 
			{
				foreach (Attachment attachment in item.attachments) 
				{
					try
					{
						if (attachment.image == null) // not loaded yet
						{
							if (attachment.extension == ".bmp" || attachment.extension == ".gif" || attachment.extension == ".jpg" || attachment.extension == ".jpeg" || attachment.extension == ".png" || attachment.extension == ".webp")
							{
								string attFile = System.IO.Path.Combine(GlobalClass.cacheDir, attachment.savedAs); // full path
								var attMediaFile = new Java.IO.File(attFile);
								if (attMediaFile.Exists()) // file might not already be downloaded
								{
									BitmapFactory.Options outOpts = new BitmapFactory.Options();
									// First pass: with InJustDecodeBounds set, DecodeFile only
									// fills OutWidth, OutHeight and OutMimeType.
									outOpts.InJustDecodeBounds = true; // to allow size interogation
									using (Bitmap b =  BitmapFactory.DecodeFile(attFile, outOpts)) {}
									
									string mimeType = outOpts.OutMimeType;
						
									// Decodes only if the file's actual content type, not just its
									// extension, is one of these.
									if (mimeType == "image/bmp" || mimeType == "image/gif" || mimeType == "image/jpeg" || mimeType == "image/png" || mimeType == "image/webp")
									{
										outOpts.InSampleSize = CalculateInSampleSize(outOpts, iWidth, iHeight); // sample size
										// Second pass reads pixels at the chosen sample size,
										// shrinking each side by that factor.
										outOpts.InJustDecodeBounds = false; // to allow pixel reads
										attachment.image = BitmapFactory.DecodeFile(attFile, outOpts);
									}
								}
							}
						}
					} 
					catch (Exception ex) 
					{
						Console.WriteLine("PrireLixDisplayListAdapter - LoadBitmapsIntoCache Error - " + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// When either side exceeds the request, divides the shorter side by its requested length
		/// and truncates. For example, 2000 by 1000 gives 1000 / 500 = 2, 1200 by 800 gives 1.6,
		/// truncated to 1, and anything within 500 by 500 keeps 1.
		/// </summary>
		private int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight) 
		{
			// locals
			double inSampleSize = 1;
			
			try
			{
				float height = options.OutHeight;
				float width = options.OutWidth;

				if (height > reqHeight || width > reqWidth) 
				{
					inSampleSize = (width > height) ? height / reqHeight : width / reqWidth;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("PrireLixDisplayListAdapter - CalculateInSampleSize Error - " + ex.Message);
			}
			
			return (int)inSampleSize;
		}
	}
}
