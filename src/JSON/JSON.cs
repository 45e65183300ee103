using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace BraleLio.JSON
{
	/// <summary>
	/// Settings delivered alongside user data. enableNoActivitySeconds is a plain count of seconds,
	/// paired with the enableNoActivity flag.
	/// </summary>
	class AdminSettings 
	{
		public bool userCanChangeSettings { get; set; }
		public bool enableNoActivity { get; set; }
		public int enableNoActivitySeconds { get; set; }
		public bool replyToAll { get; set; }
		public bool noPhotos { get; set; }
		public string ackText { get; set; }
		public bool disableMustReply { get; set; }
	}
		
	/// <summary>
	/// A separate type from BraleLio.Attachment. It carries only id, name and hash, with the id as
	/// a string rather than Int64.
	/// </summary>
	class Attachment 
	{
		public string id { get; set; }
		public string name { get; set; }
		public string hash { get; set; }
	}

	class Folder 
	{
		public string folderId { get; set; }
		public string folderName { get; set; }
		public string unreadCount { get; set; }
	}

	class FromUser 
	{
		public long id { get; set; }
		public string displayName { get; set; }
		public string imageHash { get; set; }
	}

	class GetDates 
	{
		public string dateTime { get; set; }
		public long stamp { get; set; }
		public string relative { get; set; }
		public string date { get; set; }
		public string time { get; set; }
		public string list { get; set; }
	}

	/// <summary>
	/// Wraps the folder array unparsed; each element is expected to match Folder.
	/// </summary>
	public class GetFolders 
	{
		public JArray folders { get; set; }
	}

	/// <summary>
	/// Folder-level response: its status, folder id and name, unread count, and the bralelio array
	/// left as raw JSON.
	/// </summary>
	public class GetBraleLio 
	{
		public string status { get; set; }
		public string folderId { get; set; }
		public string folderName { get; set; }
		public int unreadCount { get; set; }
		public JArray bralelio { get; set; }
	}

	public class GetQuickItems 
	{
		public JArray messages { get; set; }
		public JArray replies { get; set; }
		public JArray subjects { get; set; }
	}

	/// <summary>
	/// userData and adminSettings stay as JObject so they can be converted separately into UserData
	/// and AdminSettings.
	/// </summary>
	class GetUserData 
	{
		public string status { get; set; }
		public string message { get; set; }
		public JObject userData { get; set; }
		public JObject adminSettings { get; set; }
		public string cdn_client_files { get; set; }
	}

	public class GetUsers 
	{
		public JArray users { get; set; }
	}

	class MessageField 
	{
		public string id { get; set; }
		public string caption { get; set; }
		public string type { get; set; }
		public string value { get; set; }
	}

	class NotificationSettings 
	{
		public string notifyRegOnline { get; set; }
		public string notifyRegOffline { get; set; }
		public string notifyRegIdle { get; set; }
		public string notifyRegDnd { get; set; }
		public string notifyRegReplies { get; set; }
		public string notifyUrgOnline { get; set; }
		public string notifyUrgOffline { get; set; }
		public string notifyUrgIdle { get; set; }
		public string notifyUrgDnd { get; set; }
		public string notifyUrgReplies { get; set; }
	}

	/// <summary>
	/// Flags such as urgent, mustReply and unread arrive as strings, not booleans. The sender and
	/// the dates stay as raw JObject.
	/// </summary>
	class PrireLix 
	{
		public Int64 id { get; set; }
		public string subject { get; set; }
		public JObject fromUserId { get; set; }
		public JObject dateSent { get; set; }
		public JObject lastUpdated { get; set; }
		public string urgent { get; set; }
		public string mustReply { get; set; }
		public string noReply { get; set; }
		public string confidential { get; set; }
		public string msgText { get; set; }
		public string plainText { get; set; }
		public string unread { get; set; }
		public string silence { get; set; }
		public string currentDate { get; set; }
		public string sendDate { get; set; }
		public string repeatFreq { get; set; }
		public string repeatUnit { get; set; }
		public string repeatUntil { get; set; }
		public string cmdQueue { get; set; }
		/// <summary>
		/// These are public fields with initialisers, not properties. Newtonsoft.Json still fills
		/// them, and they stay empty lists when the JSON omits them.
		/// </summary>
		public List<Int64> toUsers = new List<long>();
		public List<Int64> toEmails = new List<long>();
		public List<Int64> toMobile = new List<long>();
		public List<Users> toUserIds = new List<Users>();
		public List<Attachment> attachments = new List<Attachment>();
		public List<MessageField> fields = new List<MessageField>();
	}

	class QuickItem 
	{
		public string id { get; set; }
		public string messageText { get; set; }
	}

	class SignUp 
	{
		public string displayName { get; set; }
		public string newUserName { get; set; }
		public string companyName { get; set; }
		public string accountTag { get; set; }
		public string emailAddress { get; set; }
		public string emailAddress2 { get; set; }
	}

	class Status 
	{
		public string id { get; set; }
		public string status { get; set; }
		public string loginType { get; set; }
		public JObject lastLogin { get; set; }
		public JObject lastLogout { get; set; }
		public JObject lastImageUpload { get; set; }
		public JObject doNotDisturbDate { get; set; }
		public JObject lastHit { get; set; }
		public string hash { get; set; }
		public string message { get; set; }
		public string foc { get; set; }
	}

	class UserData 
	{
		public string id { get; set; }
		public string sessionId { get; set; }
		public string name { get; set; }
		public string admin { get; set; }
		public string accountId { get; set; }
		public bool noSendUser { get; set; }
		public bool noReplyUser { get; set; }
		public string displayType { get; set; }
		public string enterKeyReplyAction { get; set; }
		public bool reverseThreadOrder { get; set; }
		public string passwordProtectMessagesSettings { get; set; }
		public string defaultUserlistGroup { get; set; }
		public bool playSoundReg { get; set; }
		public bool playSoundUrg { get; set; }
		public bool playSoundRep { get; set; }
		public string regSound { get; set; }
		public string urgSound { get; set; }
		public string repSound { get; set; }
		public JObject notificationSettings { get; set; }
	}

	public class Users 
	{
		public string id { get; set; }
		public string displayName { get; set; }
		public JObject status { get; set; }
		public int emailsCount { get; set; }
		public int mobileCount { get; set; }
		public string imageHash { get; set; }
		public bool onMyUserList { get; set; }
		public string facebookId { get; set; }
		public bool facebookShowPhoto { get; set; }
		public bool deleted { get; set; }
	}

	/// <summary>
	/// Each element of items is deserialised into a CalendarItem by CalendarListAdapter.
	/// </summary>
	public class GetCalendarItems
	{
		public JArray items { get; set; }
	}

	class CalendarItem
	{
		public string type { get; set; }
		public string id { get; set; }
		public Int64 calendarId { get; set; }
		public DateTime start { get; set; }
		public DateTime end { get; set; }
		public bool allDay { get; set; }
		/// <summary>
		/// startDate and endDate are compared for equality by CalendarListAdapter to decide whether
		/// an entry spans a single day. They are rebuilt from start and end when their year does
		/// not match.
		/// </summary>
		public DateTime startDate { get; set; }
		public DateTime endDate { get; set; }
		public Int64 creatorId { get; set; }
		public string title { get; set; }
		/// <summary>
		/// Display text built by CalendarListAdapter from start, end and allDay.
		/// </summary>
		public string startEnd { get; set; }
		public string description { get; set; }
		/// <summary>
		/// True only for day-heading rows that CalendarListAdapter inserts itself. Those rows have
		/// no start or end.
		/// </summary>
		public bool section { get; set; }
		/// <summary>
		/// Used as a background colour and passed to Color.ParseColor. It is filled from
		/// backgroundColor when empty, and shorthand "#rgb" is expanded.
		/// </summary>
		public string color { get; set; }
		public string textColor { get; set; }
		public string backgroundColor { get; set; }
		public bool canEdit { get; set; }
	}

	public class GetToDoLists
	{
		public JArray lists { get; set; }
	}

	public class ToDoItem
	{
		public Int64 id { get; set; }
		public string title { get; set; }
		public bool completed { get; set; }
		public JObject completedDate { get; set; }
		public JObject dueDate { get; set; }
		public Int64 listId { get; set; }
		public bool canEdit { get; set; }
	}

	public class ToDoList
	{
		public Int64 id { get; set; }
		public string title { get; set; }
		public bool canEdit { get; set; }
		public JArray items { get; set; }
	}
}
