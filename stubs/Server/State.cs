// Stand-in of the BraleLio service: its in-memory state and the loading of seed.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BraleLio.Server
{
	public class AccountRecord
	{
		public long Id { get; set; }
		public string Name { get; set; }
		public string Tag { get; set; }
	}

	public class AdminSettingsRecord
	{
		public bool UserCanChangeSettings { get; set; }
		public bool ReplyToAll { get; set; }
		public bool NoPhotos { get; set; }
		public string AckText { get; set; }
		public bool DisableMustReply { get; set; }
	}

	public class UserRecord
	{
		public long Id { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string DisplayName { get; set; }
		public bool Admin { get; set; }
		public bool Deleted { get; set; }
		public string ImageHash { get; set; }
		public DateTime? LastImageUpload { get; set; }
		public int EmailsCount { get; set; }
		public int MobileCount { get; set; }
		public bool OnMyUserList { get; set; }
		public bool PlaySoundReg { get; set; }
		public bool PlaySoundUrg { get; set; }
		public bool PlaySoundRep { get; set; }
		public string RegSound { get; set; }
		public string UrgSound { get; set; }
		public string RepSound { get; set; }
		public string PushId { get; set; }
		public double? TimeZoneOffset { get; set; }
		public DateTime? LastLogin { get; set; }
		public Dictionary<string, bool> Notify { get; set; } = new Dictionary<string, bool>();
	}

	public class FolderRecord
	{
		public long Id { get; set; }
		public string Name { get; set; }
		// 0: a folder every user has (Open, Saved, Sent, Trash); else the owner of a custom folder
		public long UserId { get; set; }
	}

	public class AttachmentRecord
	{
		public long Id { get; set; }
		public string Name { get; set; }
		public string Hash { get; set; }
	}

	public class FieldValue
	{
		public string Id { get; set; }
		public string Value { get; set; }
	}

	public class MessageRecord
	{
		public long Id { get; set; }
		public long FromUserId { get; set; }
		public string Text { get; set; }
		public DateTime DateSent { get; set; }
		public List<AttachmentRecord> Attachments { get; set; } = new List<AttachmentRecord>();
	}

	public class ThreadUserState
	{
		public long FolderId { get; set; }
		public bool Unread { get; set; }
		public bool Silence { get; set; }
		// set by resendPrireLix: the thread is out of every list until then
		public DateTime? HiddenUntil { get; set; }
	}

	public class ThreadRecord
	{
		public long Id { get; set; }
		public string Subject { get; set; }
		public long FromUserId { get; set; }
		public List<long> ToUserIds { get; set; } = new List<long>();
		public bool Urgent { get; set; }
		public bool MustReply { get; set; }
		public bool NoReply { get; set; }
		public bool Confidential { get; set; }
		public long AboutThreadId { get; set; }
		public List<FieldValue> Fields { get; set; } = new List<FieldValue>();
		public List<MessageRecord> Messages { get; set; } = new List<MessageRecord>();
		public DateTime LastUpdated { get; set; }
		public Dictionary<long, ThreadUserState> States { get; set; } = new Dictionary<long, ThreadUserState>();

		public IEnumerable<long> Participants
		{
			get
			{
				return new[] { FromUserId }.Concat(ToUserIds).Distinct();
			}
		}

		public ThreadUserState StateOf(long userId)
		{
			ThreadUserState s;
			return States.TryGetValue(userId, out s) ? s : null;
		}
	}

	// A message held in its sender's Send Later list until DueAt.
	public class PendingSend
	{
		public long Id { get; set; }
		public long UserId { get; set; }
		public DateTime Created { get; set; }
		public DateTime DueAt { get; set; }
		// > 0: a reply to that thread; else a new thread (about AboutThreadId when > 0)
		public long ReplyToThreadId { get; set; }
		public long AboutThreadId { get; set; }
		public string Subject { get; set; }
		public string Text { get; set; }
		public List<long> ToUserIds { get; set; } = new List<long>();
		public bool Urgent { get; set; }
		public bool MustReply { get; set; }
		public bool NoReply { get; set; }
		public bool Confidential { get; set; }
		public List<FieldValue> Fields { get; set; } = new List<FieldValue>();
		public List<AttachmentRecord> Attachments { get; set; } = new List<AttachmentRecord>();
	}

	public class SessionRecord
	{
		public string Id { get; set; }
		public long UserId { get; set; }
		public DateTime Created { get; set; }
		public DateTime LastSeen { get; set; }
		public string Type { get; set; }
		public string Version { get; set; }
		public string OsVersion { get; set; }
	}

	// One line of the admin log: logins, failed logins, logouts and logged errors.
	public class LogEvent
	{
		public long Id { get; set; }
		public DateTime Time { get; set; }
		public long UserId { get; set; }
		public string Kind { get; set; }
		public string Text { get; set; }
	}

	public class QuickItemRecord
	{
		public string Id { get; set; }
		public string Text { get; set; }
	}

	public class FieldCaptionRecord
	{
		public string Id { get; set; }
		public string Caption { get; set; }
		public string Type { get; set; }
	}

	public class CalendarRecord
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public bool AllDay { get; set; }
		public string Color { get; set; }
		public string TextColor { get; set; }
		public string BackgroundColor { get; set; }
		public long CreatorId { get; set; }
	}

	public class ToDoItemRecord
	{
		public long Id { get; set; }
		public string Title { get; set; }
		public DateTime? CompletedDate { get; set; }
		public DateTime? DueDate { get; set; }
	}

	public class ToDoListRecord
	{
		public long Id { get; set; }
		public string Title { get; set; }
		// null: every user of the account
		public List<long> UserIds { get; set; }
		// null: every user who sees the list may edit it
		public List<long> EditorIds { get; set; }
		public List<ToDoItemRecord> Items { get; set; } = new List<ToDoItemRecord>();

		public bool VisibleTo(long userId)
		{
			return UserIds == null || UserIds.Contains(userId);
		}

		public bool EditableBy(long userId)
		{
			return VisibleTo(userId) && (EditorIds == null || EditorIds.Contains(userId));
		}
	}

	public class ServiceState
	{
		public static readonly string[] NotifyKeys =
		{
			"notifyRegOnline", "notifyRegOffline", "notifyRegIdle", "notifyRegDnd", "notifyRegReplies",
			"notifyUrgOnline", "notifyUrgOffline", "notifyUrgIdle", "notifyUrgDnd", "notifyUrgReplies"
		};

		public DateTime Started { get; set; }
		public AccountRecord Account { get; set; }
		public AdminSettingsRecord AdminSettings { get; set; }
		public List<UserRecord> Users { get; } = new List<UserRecord>();
		public List<FolderRecord> Folders { get; } = new List<FolderRecord>();
		public List<ThreadRecord> Threads { get; } = new List<ThreadRecord>();
		public List<PendingSend> SendLater { get; } = new List<PendingSend>();
		public Dictionary<string, SessionRecord> Sessions { get; } = new Dictionary<string, SessionRecord>();
		// uploaded and seeded attachment bytes by hex SHA-1
		public Dictionary<string, byte[]> MessageFiles { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		// other files under accountFiles/, by path (e.g. "userSounds/chime.mp3")
		public Dictionary<string, byte[]> AccountFiles { get; } = new Dictionary<string, byte[]>();
		// user pictures by imageHash
		public Dictionary<string, byte[]> Pictures { get; } = new Dictionary<string, byte[]>();
		public List<LogEvent> AdminLog { get; } = new List<LogEvent>();
		public List<FieldCaptionRecord> FieldCaptions { get; } = new List<FieldCaptionRecord>();
		public List<QuickItemRecord> QuickReplies { get; } = new List<QuickItemRecord>();
		public List<QuickItemRecord> QuickMessages { get; } = new List<QuickItemRecord>();
		public List<CalendarRecord> Calendar { get; } = new List<CalendarRecord>();
		public List<ToDoListRecord> ToDoLists { get; } = new List<ToDoListRecord>();
		public long NextId { get; set; }
		public long NextToDoId { get; set; }
		public long NextEventId { get; set; } = 900001;

		public long OpenId { get { return FolderNamed(0, "Open").Id; } }
		public long SavedId { get { return FolderNamed(0, "Saved").Id; } }
		public long SentId { get { return FolderNamed(0, "Sent").Id; } }
		public long TrashId { get { return FolderNamed(0, "Trash").Id; } }

		public UserRecord UserById(long id)
		{
			return Users.FirstOrDefault(u => u.Id == id);
		}

		public UserRecord UserByName(string username)
		{
			return Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
		}

		public ThreadRecord ThreadById(long id)
		{
			return Threads.FirstOrDefault(t => t.Id == id);
		}

		// the folders a user sees: the four common ones and his own
		public List<FolderRecord> FoldersOf(long userId)
		{
			return Folders.Where(f => f.UserId == 0 || f.UserId == userId).ToList();
		}

		public FolderRecord FolderNamed(long userId, string name)
		{
			return Folders.FirstOrDefault(f => (f.UserId == 0 || f.UserId == userId) && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public FolderRecord FolderById(long userId, long id)
		{
			return Folders.FirstOrDefault(f => (f.UserId == 0 || f.UserId == userId) && f.Id == id);
		}

		public static ServiceState Load(string seedPath, DateTime now)
		{
			JObject seed = JObject.Parse(File.ReadAllText(seedPath));
			string dir = Path.GetDirectoryName(Path.GetFullPath(seedPath));
			ServiceState s = new ServiceState();
			s.Started = now;
			long maxId = 0;

			JObject acct = (JObject)seed["account"];
			s.Account = new AccountRecord { Id = (long)acct["id"], Name = (string)acct["name"], Tag = (string)acct["tag"] };

			JObject adm = (JObject)seed["adminSettings"] ?? new JObject();
			s.AdminSettings = new AdminSettingsRecord
			{
				UserCanChangeSettings = (bool?)adm["userCanChangeSettings"] ?? true,
				ReplyToAll = (bool?)adm["replyToAll"] ?? true,
				NoPhotos = (bool?)adm["noPhotos"] ?? false,
				AckText = (string)adm["ackText"] ?? "",
				DisableMustReply = (bool?)adm["disableMustReply"] ?? false
			};

			JObject defNotify = (JObject)seed["defaultNotificationSettings"] ?? new JObject();
			foreach (JObject u in seed["users"])
			{
				UserRecord user = new UserRecord
				{
					Id = (long)u["id"],
					Username = (string)u["username"],
					Password = (string)u["password"],
					DisplayName = (string)u["displayName"],
					Admin = (bool?)u["admin"] ?? false,
					Deleted = (bool?)u["deleted"] ?? false,
					ImageHash = (string)u["imageHash"] ?? "",
					EmailsCount = (int?)u["emailsCount"] ?? 0,
					MobileCount = (int?)u["mobileCount"] ?? 0,
					OnMyUserList = (bool?)u["onMyUserList"] ?? true,
					PlaySoundReg = (bool?)u["playSoundReg"] ?? true,
					PlaySoundUrg = (bool?)u["playSoundUrg"] ?? true,
					PlaySoundRep = (bool?)u["playSoundRep"] ?? true,
					RegSound = (string)u["regSound"] ?? "default_reg.mp3",
					UrgSound = (string)u["urgSound"] ?? "default_urg.mp3",
					RepSound = (string)u["repSound"] ?? "default_rep.mp3"
				};
				JObject own = (JObject)u["notificationSettings"] ?? new JObject();
				foreach (string key in NotifyKeys)
				{
					user.Notify[key] = (bool?)own[key] ?? (bool?)defNotify[key] ?? true;
				}
				string picture = (string)u["picture"];
				if (picture != null && user.ImageHash != "")
				{
					s.Pictures[user.ImageHash] = File.ReadAllBytes(Path.Combine(dir, "pictures", picture));
					user.LastImageUpload = now.AddDays(-((double?)u["imageUploadedDaysAgo"] ?? 1));
				}
				s.Users.Add(user);
			}

			foreach (JObject f in seed["folders"])
			{
				s.Folders.Add(new FolderRecord { Id = (long)f["id"], Name = (string)f["name"], UserId = (long?)f["userId"] ?? 0 });
			}

			foreach (JObject f in seed["accountFiles"] ?? new JArray())
			{
				s.AccountFiles[(string)f["path"]] = Convert.FromBase64String((string)f["base64"]);
			}
			foreach (JObject f in seed["messageFiles"] ?? new JArray())
			{
				byte[] bytes = Convert.FromBase64String((string)f["base64"]);
				s.MessageFiles[ServiceStandIn.Sha1Hex(bytes)] = bytes;
			}

			foreach (JObject t in seed["threads"])
			{
				ThreadRecord thread = new ThreadRecord
				{
					Id = (long)t["id"],
					Subject = (string)t["subject"] ?? "",
					FromUserId = (long)t["from"],
					Urgent = (bool?)t["urgent"] ?? false,
					MustReply = (bool?)t["mustReply"] ?? false,
					NoReply = (bool?)t["noReply"] ?? false,
					Confidential = (bool?)t["confidential"] ?? false
				};
				thread.ToUserIds.AddRange(t["to"].Select(x => (long)x));
				foreach (JObject fv in t["fields"] ?? new JArray())
				{
					thread.Fields.Add(new FieldValue { Id = (string)fv["id"], Value = (string)fv["value"] });
				}
				foreach (JObject m in t["messages"])
				{
					MessageRecord msg = new MessageRecord
					{
						Id = (long)m["id"],
						FromUserId = (long)m["from"],
						Text = (string)m["text"] ?? "",
						DateSent = now.AddMinutes(-(double)m["minutesAgo"])
					};
					foreach (JObject a in m["attachments"] ?? new JArray())
					{
						AttachmentRecord att = new AttachmentRecord { Id = Convert.ToInt64((string)a["id"]), Name = (string)a["name"], Hash = (string)a["hash"] };
						msg.Attachments.Add(att);
						maxId = Math.Max(maxId, att.Id);
					}
					thread.Messages.Add(msg);
					maxId = Math.Max(maxId, msg.Id);
				}
				thread.LastUpdated = thread.Messages.Max(m => m.DateSent);
				foreach (long p in thread.Participants)
				{
					bool sender = p == thread.FromUserId;
					thread.States[p] = new ThreadUserState { FolderId = sender ? s.SentId : s.OpenId };
				}
				JObject states = (JObject)t["states"] ?? new JObject();
				foreach (JProperty p in states.Properties())
				{
					long userId = Convert.ToInt64(p.Name);
					ThreadUserState st = thread.States[userId];
					JObject v = (JObject)p.Value;
					if (v["folder"] != null)
					{
						st.FolderId = s.FolderNamed(userId, (string)v["folder"]).Id;
					}
					st.Unread = (bool?)v["unread"] ?? false;
					st.Silence = (bool?)v["silence"] ?? false;
				}
				s.Threads.Add(thread);
				maxId = Math.Max(maxId, thread.Id);
			}

			foreach (JObject c in seed["messageFieldCaptions"])
			{
				s.FieldCaptions.Add(new FieldCaptionRecord { Id = (string)c["id"], Caption = (string)c["caption"], Type = (string)c["type"] });
			}
			foreach (JObject q in seed["quickReplies"])
			{
				s.QuickReplies.Add(new QuickItemRecord { Id = (string)q["id"], Text = (string)q["messageText"] });
			}
			foreach (JObject q in seed["quickMessages"])
			{
				s.QuickMessages.Add(new QuickItemRecord { Id = (string)q["id"], Text = (string)q["messageText"] });
			}

			DateTime today = now.Date;
			foreach (JObject c in seed["calendar"])
			{
				DateTime day = today.AddDays((int?)c["dayOffset"] ?? 0).AddMonths((int?)c["monthOffset"] ?? 0);
				CalendarRecord item = new CalendarRecord
				{
					Id = (string)c["id"],
					Title = (string)c["title"],
					Description = (string)c["description"] ?? "",
					AllDay = (bool?)c["allDay"] ?? false,
					Color = (string)c["color"],
					TextColor = (string)c["textColor"],
					BackgroundColor = (string)c["backgroundColor"],
					CreatorId = (long?)c["creatorId"] ?? 1
				};
				int days = (int?)c["days"] ?? 1;
				if (item.AllDay)
				{
					item.Start = day;
					item.End = day.AddDays(days - 1);
				}
				else
				{
					item.Start = day + TimeSpan.Parse((string)c["start"], CultureInfo.InvariantCulture);
					item.End = day.AddDays(days - 1) + TimeSpan.Parse((string)c["end"], CultureInfo.InvariantCulture);
				}
				s.Calendar.Add(item);
			}

			long maxToDo = 0;
			foreach (JObject l in seed["todoLists"])
			{
				ToDoListRecord list = new ToDoListRecord { Id = (long)l["id"], Title = (string)l["title"] };
				if (l["users"] != null && l["users"].Type == JTokenType.Array)
				{
					list.UserIds = l["users"].Select(x => (long)x).ToList();
				}
				if (l["editors"] != null && l["editors"].Type == JTokenType.Array)
				{
					list.EditorIds = l["editors"].Select(x => (long)x).ToList();
				}
				foreach (JObject i in l["items"])
				{
					ToDoItemRecord item = new ToDoItemRecord { Id = (long)i["id"], Title = (string)i["title"] };
					if (i["completedDaysAgo"] != null)
					{
						item.CompletedDate = now.AddDays(-(double)i["completedDaysAgo"]);
					}
					if (i["dueInDays"] != null)
					{
						item.DueDate = today.AddDays((double)i["dueInDays"]).AddHours(17);
					}
					list.Items.Add(item);
					maxToDo = Math.Max(maxToDo, item.Id);
				}
				s.ToDoLists.Add(list);
				maxToDo = Math.Max(maxToDo, list.Id);
			}

			s.NextId = Math.Max(maxId + 1, 5001);
			s.NextToDoId = maxToDo + 1;
			return s;
		}
	}
}
