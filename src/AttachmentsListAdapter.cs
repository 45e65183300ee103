/*
 * Binds the attachment list owned by a Compose_Msg activity to a list view, showing each
 * attachment's name and an icon that removes it. The adapter keeps no copy of the list: Count,
 * GetView and GetItemAtPosition all read context.attachments directly.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Content.Res;
using Android.Views.InputMethods;
using Android.Media;
using Java.Net;

namespace BraleLio
{
	class AttachmentsListAdapter: BaseAdapter
	{
		Compose_Msg context;

		public AttachmentsListAdapter (Compose_Msg context)
		{
			this.context = context;
		}

		public override int Count
		{
			get { 
				return context.attachments.Count;
			}
		}

		public override Java.Lang.Object GetItem (int position)
		{ 
			// Returns the position itself, not the attachment; callers wanting the Attachment use
			// GetItemAtPosition.
			return position; 
		} 

		public override long GetItemId (int position)
		{ 
			return position; 
		}

		public override View GetView (int position, View convertView, ViewGroup parent)
		{
			Attachment item = context.attachments[position];

			// A new row is inflated on every call and convertView is ignored, so each row gets
			// exactly one Click handler.
			var view = context.LayoutInflater.Inflate(Resource.Layout.attachment_item, parent, false) as LinearLayout;
			TextView itemText = view.FindViewById<TextView>(Resource.Id.attachmentText); 
			ImageView rightIcon = view.FindViewById<ImageView>(Resource.Id.appendixImg);

			//set text
			itemText.SetText(item.name, TextView.BufferType.Normal);

			// Removes the Attachment captured when the row was built, not whatever sits at this
			// position later, then redraws the list.
			rightIcon.Click += (sender, e) =>
			{
				context.attachments.Remove(item);
				NotifyDataSetChanged();
			};

			return view;
		}

		public Attachment GetItemAtPosition (int position)
		{
			return context.attachments [position]; 
		}
	}
}
