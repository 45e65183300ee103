using System;
using System.Collections.Generic;
using Android.Graphics;


using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content.PM;
using Android.Net;
using Android.Util;
using Android.Provider;
using Android.Webkit;
using Android.Telephony;
using Java.IO;
using Java.Net;


namespace BraleLio
{
    /// <summary>
    /// Json.NET fills the public toUserIds and attachments fields as well as the properties.
    /// </summary>
    class PrireLixClass
    {
		//Make sure variable names match json property names so it can be deserialized by the serializer
		public bool selected { get; set; }
        public long msgId { get; set; }
		public long fromUserId { get; set; }
		public string fromDisplayName { get; set; }
		public string subject { get; set; }
		public string msgText { get; set; }
		public bool unread { get; set; }
		public bool silence { get; set; }
		public DateTime dateSent { get; set; }
		public string dateDisplay { get; set; }
		public bool urgent { get; set; }
        public bool mustReply { get; set; }
        public bool noReply { get; set; }
		public bool confidential { get; set; }
		public List<User> toUserIds = new List<User>();
		public List<Attachment> attachments = new List<Attachment>();
        public Android.Graphics.Bitmap userPhoto { get; set; }
        public string header { get; set; }
        public bool reply { get; set; }
        public string displayNames { get; set; }

		//This gives us a list of the display names of the toUserIds for display
		public string toDisplayNames
		{
			get
			{
				string displayNames = "";

				foreach (var user in this.toUserIds)
				{
					if (displayNames != "") { displayNames = displayNames + ", "; }

					displayNames = displayNames + user.displayName;
				}

				return displayNames;
			}
		}

		//This gives us a list of the display names of the fullshot - showing fromDisplayName, unless null. Then shows
		//toUserIds if not null, else blank.
		public string allDisplayNames
		{
			get 
			{
                // A null sender is treated as "", so the list then starts with the first recipient
                // without a leading comma.
                string displayNames = this.fromDisplayName ?? "";

				foreach (var user in this.toUserIds)
				{
					if (displayNames != "") { displayNames = displayNames + ", "; }

					displayNames = displayNames + user.displayName;
				}

				return displayNames;
			}
		}

		public string allDisplayNames_trimmmedDown
		{
			get 
			{
				int count = 0;
                string displayNames = this.fromDisplayName ?? "";

				foreach (var user in this.toUserIds)
				{
					count++;
					if (displayNames != "") { displayNames = displayNames + ", "; }

					displayNames = displayNames + user.displayName;

					// The cap counts recipients only: a sender plus 12 recipients gives the sender
					// and the first 10.
					if (count == 10) {
						break;
					}
				}

				return displayNames;
			}
		}

		public string allDisplayNames_minusSelf
		{
			get 
			{
				string displayNames = "";

				//Add sender if not sent by current user
				if (fromUserId != GlobalClass.userId) {
					if (displayNames != "") { displayNames = displayNames + ", "; }

					displayNames = displayNames + this.fromDisplayName;
				}

				//Add recipients if not current user
				foreach (var user in this.toUserIds)
				{
					if (user.id != GlobalClass.userId) {
						if (displayNames != "") { displayNames = displayNames + ", "; }

						displayNames = displayNames + user.displayName;
					}
				}

				//Is blank is the filter didn't take out the current user, will return the original userlist
				if (displayNames == "") {
					// If the current user is both sender and only recipient, nothing is left after
					// filtering. The sender name is then shown, which may be null.
					displayNames = this.fromDisplayName;
				}

				return displayNames;
			}
		}


		/// <summary>
		/// Example: from the current user to A and B gives "A, B, " followed by GlobalClass.name.
		/// From X to the current user and A gives "X, A, " followed by GlobalClass.name.
		/// </summary>
		public string allDisplayNames_selfAtEnd
		{
			get 
			{
				string displayNames = "";
				bool includesMe = false;

				//This is a bit different than allDisplayNames_minusSelf, because 
				//this one formats user names so that self is always listed at the end of the list of users

				//Add sender if not sent by current user
				if (fromUserId != GlobalClass.userId) {
					if (displayNames != "") { displayNames = displayNames + ", "; }

					displayNames = displayNames + this.fromDisplayName;
				}

				//Add recipients if not current user
				foreach (var user in this.toUserIds)
				{
					if (user.id != GlobalClass.userId) {
						if (displayNames != "") { displayNames = displayNames + ", "; }

						displayNames = displayNames + user.displayName;
					} else {
						includesMe = true;
					}
				}

				//Is blank is the filter didn't take out the current user, will return the original userlist
				if (displayNames == "") {
					displayNames = this.fromDisplayName;
				} else if (fromUserId == GlobalClass.userId || includesMe) {
					// The current user is written as GlobalClass.name, not as the display name
					// stored on the message.
					displayNames = displayNames + ", " + GlobalClass.name;
				}

				return displayNames;
			}
		}
    }
}
