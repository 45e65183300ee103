// Stand-in of the BraleLio service: the HTTP server and every API endpoint the app calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraleLio.Server
{
	public class ServiceStandIn
	{
		private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
		private const string CalendarDateFormat = "yyyy-MM-ddTHH:mm:ss";

		private HttpListener listener;
		private Thread acceptThread;
		private Timer dueTimer;
		private readonly Dictionary<string, Func<Call, JToken>> endpoints;

		public ServiceStandIn()
		{
			endpoints = Endpoints();
		}

		// seed.json beside the program (it is copied to the output of every project that references this one)
		public static string DefaultSeedPath
		{
			get { return Path.Combine(AppContext.BaseDirectory, "seed.json"); }
		}

		// The whole state; read or change it only while holding Lock.
		public ServiceState State { get; private set; }
		public object Lock { get; } = new object();
		public int Port { get; private set; }
		public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }
		// Prints one line per request (method, path, status) when set.
		public bool Verbose { get; set; }

		// Loads the seed and starts listening on http://127.0.0.1:port/ (port 0: any free port, see Port).
		public void Start(int port, string seedPath)
		{
			if (port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			State = ServiceState.Load(seedPath, DateTime.Now);
			Port = port;
			listener = new HttpListener();
			listener.Prefixes.Add(BaseUrl);
			listener.Start();
			acceptThread = new Thread(AcceptLoop);
			acceptThread.IsBackground = true;
			acceptThread.Start();
			dueTimer = new Timer(o => RunDueWork(), null, 5000, 5000);
		}

		public void Stop()
		{
			if (dueTimer != null)
			{
				dueTimer.Dispose();
				dueTimer = null;
			}
			if (listener != null)
			{
				try
				{
					listener.Stop();
					listener.Close();
				}
				catch (ObjectDisposedException)
				{
				}
				listener = null;
			}
		}

		// Delivers the Send Later messages that are due and brings back re-sent threads whose time has come.
		public void RunDueWork()
		{
			lock (Lock)
			{
				RunDueWork(DateTime.Now);
			}
		}

		public UserRecord User(string username)
		{
			lock (Lock)
			{
				return State.UserByName(username);
			}
		}

		public string PushIdOf(string username)
		{
			lock (Lock)
			{
				UserRecord u = State.UserByName(username);
				return u == null ? null : u.PushId;
			}
		}

		public static string Sha1Hex(byte[] data)
		{
			using (SHA1 sha = SHA1.Create())
			{
				return Convert.ToHexString(sha.ComputeHash(data)).ToLowerInvariant();
			}
		}

		private void AcceptLoop()
		{
			HttpListener l = listener;
			while (l != null && l.IsListening)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = l.GetContext();
				}
				catch (Exception)
				{
					break;
				}
				ThreadPool.QueueUserWorkItem(o => Serve(ctx));
			}
		}

		#region HTTP

		private class Call
		{
			public HttpListenerRequest Request;
			public Dictionary<string, string> Form = new Dictionary<string, string>(StringComparer.Ordinal);
			public byte[] Body;
			public SessionRecord Session;
			public UserRecord User;
			public DateTime Now;
			public string SetSessionCookie;

			public string F(string name)
			{
				string v;
				return Form.TryGetValue(name, out v) ? v : null;
			}
		}

		private void Serve(HttpListenerContext ctx)
		{
			string path = ctx.Request.Url.AbsolutePath;
			int status = 200;
			try
			{
				RunDueWork();
				if (path.StartsWith("/api/", StringComparison.Ordinal))
				{
					status = ServeApi(ctx, path.Substring(5));
				}
				else if (path == "/getUserImage.php" || path == "/getUserImage")
				{
					status = ServeUserImage(ctx);
				}
				else if (path.StartsWith("/accountFiles/", StringComparison.Ordinal))
				{
					status = ServeAccountFile(ctx, path.Substring("/accountFiles/".Length));
				}
				else
				{
					status = WriteBytes(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
				}
			}
			catch (Exception e)
			{
				status = 500;
				try
				{
					WriteBytes(ctx, 500, "application/json", Encoding.UTF8.GetBytes(Err("Server error: " + e.Message).ToString(Formatting.None)));
				}
				catch (Exception)
				{
				}
			}
			if (Verbose)
			{
				Console.WriteLine(ctx.Request.HttpMethod + " " + path + " " + status);
			}
		}

		private int ServeApi(HttpListenerContext ctx, string name)
		{
			name = name.TrimEnd('/');
			if (name.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
			{
				name = name.Substring(0, name.Length - 4);
			}

			Call call = new Call();
			call.Request = ctx.Request;
			call.Body = ReadAll(ctx.Request.InputStream);
			foreach (string key in ctx.Request.QueryString.AllKeys)
			{
				if (key != null)
				{
					call.Form[key] = ctx.Request.QueryString[key];
				}
			}
			string contentType = ctx.Request.ContentType ?? "";
			if (!name.Equals("attachmentUpload", StringComparison.OrdinalIgnoreCase) && !contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
			{
				ParseForm(Encoding.UTF8.GetString(call.Body), call.Form);
			}

			JToken result;
			lock (Lock)
			{
				call.Now = DateTime.Now;
				call.Session = FindSession(ctx.Request);
				if (call.Session != null)
				{
					call.Session.LastSeen = call.Now;
					call.User = State.UserById(call.Session.UserId);
				}
				result = Api(name, call);
			}

			int status = 200;
			if (result == null)
			{
				status = 404;
				result = Err("Unknown API call: " + name);
			}
			if (call.SetSessionCookie != null)
			{
				ctx.Response.AppendHeader("Set-Cookie", "sessionId=" + call.SetSessionCookie + "; path=/");
			}
			return WriteBytes(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(result.ToString(Formatting.None)));
		}

		private int ServeUserImage(HttpListenerContext ctx)
		{
			string hash = ctx.Request.QueryString["hash"] ?? "";
			byte[] data;
			lock (Lock)
			{
				State.Pictures.TryGetValue(hash, out data);
			}
			if (data == null)
			{
				return WriteBytes(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("No such picture"));
			}
			return WriteBytes(ctx, 200, "image/png", data);
		}

		// accountFiles/messageFiles/{acctId}/{hash}/{name} or a seeded account file such as accountFiles/userSounds/x.mp3
		private int ServeAccountFile(HttpListenerContext ctx, string rest)
		{
			string[] parts = rest.Split('/').Select(Uri.UnescapeDataString).ToArray();
			byte[] data = null;
			string name = parts[parts.Length - 1];
			lock (Lock)
			{
				if (parts.Length == 4 && parts[0] == "messageFiles")
				{
					if (parts[1] == State.Account.Id.ToString(CultureInfo.InvariantCulture))
					{
						State.MessageFiles.TryGetValue(parts[2], out data);
					}
				}
				else
				{
					State.AccountFiles.TryGetValue(string.Join("/", parts), out data);
				}
			}
			if (data == null)
			{
				return WriteBytes(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("No such file"));
			}
			return WriteBytes(ctx, 200, ContentTypeOf(name), data);
		}

		private static int WriteBytes(HttpListenerContext ctx, int status, string contentType, byte[] data)
		{
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = contentType;
			ctx.Response.ContentLength64 = data.Length;
			ctx.Response.OutputStream.Write(data, 0, data.Length);
			ctx.Response.OutputStream.Close();
			return status;
		}

		private static string ContentTypeOf(string name)
		{
			switch (Path.GetExtension(name).ToLowerInvariant())
			{
				case ".png": return "image/png";
				case ".jpg":
				case ".jpeg": return "image/jpeg";
				case ".gif": return "image/gif";
				case ".bmp": return "image/bmp";
				case ".webp": return "image/webp";
				case ".mp3": return "audio/mpeg";
				case ".txt": return "text/plain";
				case ".pdf": return "application/pdf";
				default: return "application/octet-stream";
			}
		}

		private static byte[] ReadAll(Stream s)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				s.CopyTo(ms);
				return ms.ToArray();
			}
		}

		private static void ParseForm(string body, Dictionary<string, string> into)
		{
			foreach (string pair in body.Split('&'))
			{
				if (pair == "")
				{
					continue;
				}
				int eq = pair.IndexOf('=');
				string key = eq < 0 ? pair : pair.Substring(0, eq);
				string value = eq < 0 ? "" : pair.Substring(eq + 1);
				into[WebUtility.UrlDecode(key)] = WebUtility.UrlDecode(value);
			}
		}

		// The file part of a multipart/form-data body (the first part with a filename, else the first part).
		private static byte[] MultipartFile(byte[] body, string contentType)
		{
			string boundary = null;
			foreach (string piece in contentType.Split(';'))
			{
				string p = piece.Trim();
				if (p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
				{
					boundary = p.Substring(9).Trim('"');
				}
			}
			if (boundary == null)
			{
				return null;
			}
			byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
			byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
			byte[] first = null;
			int pos = IndexOf(body, delimiter, 0);
			while (pos >= 0)
			{
				int start = pos + delimiter.Length;
				int next = IndexOf(body, delimiter, start);
				if (next < 0)
				{
					break;
				}
				int headersEnd = IndexOf(body, headerEnd, start);
				if (headersEnd > 0 && headersEnd < next)
				{
					string headers = Encoding.UTF8.GetString(body, start, headersEnd - start);
					int dataStart = headersEnd + 4;
					int dataEnd = next - 2;
					byte[] data = new byte[Math.Max(0, dataEnd - dataStart)];
					Array.Copy(body, dataStart, data, 0, data.Length);
					if (headers.IndexOf("filename=", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return data;
					}
					if (first == null)
					{
						first = data;
					}
				}
				pos = next;
			}
			return first;
		}

		private static int IndexOf(byte[] hay, byte[] needle, int from)
		{
			for (int i = from; i <= hay.Length - needle.Length; i++)
			{
				int j = 0;
				while (j < needle.Length && hay[i + j] == needle[j])
				{
					j++;
				}
				if (j == needle.Length)
				{
					return i;
				}
			}
			return -1;
		}

		private SessionRecord FindSession(HttpListenerRequest request)
		{
			string header = request.Headers["Cookie"] ?? "";
			foreach (string piece in header.Split(';', ','))
			{
				string p = piece.Trim();
				if (p.StartsWith("sessionId=", StringComparison.Ordinal))
				{
					SessionRecord s;
					if (State.Sessions.TryGetValue(p.Substring(10), out s))
					{
						return s;
					}
				}
			}
			return null;
		}

		#endregion

		#region Helpers

		private static JObject Ok()
		{
			return new JObject { ["status"] = "OK" };
		}

		private static JObject Err(string message)
		{
			return new JObject { ["status"] = "ERR", ["message"] = message };
		}

		private static string YN(bool b)
		{
			return b ? "1" : "0";
		}

		private static string Fmt(DateTime d)
		{
			return d.ToString(DateFormat, CultureInfo.InvariantCulture);
		}

		private static bool? ParseBool(string v)
		{
			if (v == null)
			{
				return null;
			}
			switch (v.Trim().ToLowerInvariant())
			{
				case "true":
				case "1":
				case "yes":
					return true;
				case "false":
				case "0":
				case "no":
				case "":
					return false;
				default:
					return null;
			}
		}

		private static bool Flag(JToken t)
		{
			return t != null && t.Type != JTokenType.Null && (ParseBool(t.ToString()) ?? false);
		}

		private static long? ParseLong(string v)
		{
			long n;
			if (v != null && long.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
			{
				return n;
			}
			return null;
		}

		private static long? ParseLong(JToken t)
		{
			return t == null || t.Type == JTokenType.Null ? null : ParseLong(t.ToString());
		}

		// A GetDates object as the app reads it.
		private static JObject Dates(DateTime d, DateTime now)
		{
			string time = d.ToString("h:mm tt", CultureInfo.InvariantCulture).ToLowerInvariant();
			string list;
			if (d.Date == now.Date)
			{
				list = time;
			}
			else if (d.Year == now.Year)
			{
				list = d.ToString("MMM d", CultureInfo.InvariantCulture);
			}
			else
			{
				list = d.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
			}
			return new JObject
			{
				["dateTime"] = Fmt(d),
				["stamp"] = new DateTimeOffset(d).ToUnixTimeSeconds(),
				["relative"] = Relative(d, now),
				["date"] = d.ToString("MMM d, yyyy", CultureInfo.InvariantCulture),
				["time"] = time,
				["list"] = list
			};
		}

		private static string Relative(DateTime d, DateTime now)
		{
			TimeSpan span = now - d;
			bool future = span < TimeSpan.Zero;
			if (future)
			{
				span = -span;
			}
			string amount;
			if (span.TotalMinutes < 1)
			{
				return "just now";
			}
			else if (span.TotalHours < 1)
			{
				amount = Plural((int)span.TotalMinutes, "minute");
			}
			else if (span.TotalDays < 1)
			{
				amount = Plural((int)span.TotalHours, "hour");
			}
			else if (!future && d.Date == now.Date.AddDays(-1))
			{
				return "Yesterday";
			}
			else if (span.TotalDays < 7)
			{
				amount = Plural((int)span.TotalDays, "day");
			}
			else
			{
				return d.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
			}
			return future ? "in " + amount : amount + " ago";
		}

		private static string Plural(int n, string word)
		{
			return n + " " + word + (n == 1 ? "" : "s");
		}

		private JObject UserRef(long userId)
		{
			UserRecord u = State.UserById(userId);
			return new JObject
			{
				["id"] = userId,
				["displayName"] = u == null ? "Unknown" : u.DisplayName,
				["imageHash"] = u == null ? "" : u.ImageHash
			};
		}

		private JArray UserList(IEnumerable<long> ids)
		{
			JArray a = new JArray();
			foreach (long id in ids)
			{
				UserRecord u = State.UserById(id);
				a.Add(new JObject
				{
					["id"] = id.ToString(CultureInfo.InvariantCulture),
					["displayName"] = u == null ? "Unknown" : u.DisplayName
				});
			}
			return a;
		}

		private static JArray AttachmentList(IEnumerable<AttachmentRecord> list)
		{
			JArray a = new JArray();
			foreach (AttachmentRecord r in list)
			{
				a.Add(new JObject
				{
					["id"] = r.Id.ToString(CultureInfo.InvariantCulture),
					["name"] = r.Name,
					["hash"] = r.Hash
				});
			}
			return a;
		}

		private static JArray FieldList(IEnumerable<FieldValue> list)
		{
			JArray a = new JArray();
			foreach (FieldValue f in list)
			{
				a.Add(new JObject { ["id"] = f.Id, ["value"] = f.Value });
			}
			return a;
		}

		private static string RichText(string text)
		{
			return WebUtility.HtmlEncode(text ?? "").Replace("\r\n", "\n").Replace("\n", "<br>");
		}

		// One record of getBraleLio3: a thread's message, or the thread itself in list mode.
		private JObject Record(ThreadRecord t, MessageRecord m, string text, long viewerId, bool rich, DateTime now)
		{
			ThreadUserState st = t.StateOf(viewerId) ?? new ThreadUserState();
			JObject r = new JObject
			{
				["id"] = t.Id,
				["messageId"] = m.Id,
				["subject"] = t.Subject,
				["fromUserId"] = UserRef(m.FromUserId),
				["dateSent"] = Dates(m.DateSent, now),
				["lastUpdated"] = Dates(t.LastUpdated, now),
				["urgent"] = YN(t.Urgent),
				["mustReply"] = YN(t.MustReply),
				["noReply"] = YN(t.NoReply),
				["confidential"] = YN(t.Confidential),
				["plainText"] = text
			};
			if (rich)
			{
				r["msgText"] = RichText(text);
			}
			r["unread"] = YN(st.Unread);
			r["silence"] = YN(st.Silence);
			r["toUserIds"] = UserList(t.ToUserIds);
			r["attachments"] = AttachmentList(m.Attachments);
			r["fields"] = FieldList(t.Fields);
			return r;
		}

		private JObject PendingRecord(PendingSend p, bool rich, DateTime now)
		{
			JObject r = new JObject
			{
				["id"] = p.Id,
				["messageId"] = p.Id,
				["subject"] = p.Subject,
				["fromUserId"] = UserRef(p.UserId),
				["dateSent"] = Dates(p.DueAt, now),
				["lastUpdated"] = Dates(p.DueAt, now),
				["sendDate"] = Fmt(p.DueAt),
				["urgent"] = YN(p.Urgent),
				["mustReply"] = YN(p.MustReply),
				["noReply"] = YN(p.NoReply),
				["confidential"] = YN(p.Confidential),
				["plainText"] = p.Text
			};
			if (rich)
			{
				r["msgText"] = RichText(p.Text);
			}
			r["unread"] = "0";
			r["silence"] = "0";
			r["toUserIds"] = UserList(p.ToUserIds);
			r["attachments"] = AttachmentList(p.Attachments);
			r["fields"] = FieldList(p.Fields);
			return r;
		}

		private JObject LogRecord(LogEvent e, bool rich, DateTime now)
		{
			UserRecord u = State.UserById(e.UserId);
			JObject from = u != null ? UserRef(u.Id) : new JObject { ["id"] = 0, ["displayName"] = "BraleLio", ["imageHash"] = "" };
			JObject r = new JObject
			{
				["id"] = e.Id,
				["messageId"] = e.Id,
				["subject"] = e.Kind + (u != null ? " - " + u.DisplayName : ""),
				["fromUserId"] = from,
				["dateSent"] = Dates(e.Time, now),
				["lastUpdated"] = Dates(e.Time, now),
				["urgent"] = "0",
				["mustReply"] = "0",
				["noReply"] = "1",
				["confidential"] = "0",
				["plainText"] = e.Text
			};
			if (rich)
			{
				r["msgText"] = RichText(e.Text);
			}
			r["unread"] = "0";
			r["silence"] = "0";
			r["toUserIds"] = new JArray();
			r["attachments"] = new JArray();
			r["fields"] = new JArray();
			return r;
		}

		private bool CanSee(ThreadRecord t, long userId)
		{
			return t != null && t.States.ContainsKey(userId);
		}

		private int UnreadIn(long userId, long folderId)
		{
			return State.Threads.Count(t =>
			{
				ThreadUserState s = t.StateOf(userId);
				return s != null && s.FolderId == folderId && s.Unread && s.HiddenUntil == null;
			});
		}

		private static bool RepliedBy(ThreadRecord t, long userId)
		{
			return t.FromUserId == userId || t.Messages.Skip(1).Any(m => m.FromUserId == userId);
		}

		private void AddEvent(DateTime now, long userId, string kind, string text)
		{
			State.AdminLog.Add(new LogEvent { Id = State.NextEventId++, Time = now, UserId = userId, Kind = kind, Text = text });
		}

		private static string NewSessionId()
		{
			return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
		}

		#endregion

		#region Threads and delivery

		private ThreadRecord CreateThread(long id, long fromId, string subject, List<long> to, bool urgent, bool mustReply, bool noReply,
			bool confidential, List<FieldValue> fields, List<AttachmentRecord> attachments, string text, DateTime when, long aboutId)
		{
			ThreadRecord t = new ThreadRecord
			{
				Id = id,
				Subject = subject ?? "",
				FromUserId = fromId,
				Urgent = urgent,
				MustReply = mustReply,
				NoReply = noReply,
				Confidential = confidential,
				AboutThreadId = aboutId,
				LastUpdated = when
			};
			t.ToUserIds.AddRange(to);
			t.Fields.AddRange(fields);
			MessageRecord m = new MessageRecord { Id = id, FromUserId = fromId, Text = text ?? "", DateSent = when };
			m.Attachments.AddRange(attachments);
			t.Messages.Add(m);
			t.States[fromId] = new ThreadUserState { FolderId = State.SentId };
			foreach (long u in to)
			{
				t.States[u] = new ThreadUserState { FolderId = State.OpenId, Unread = true };
			}
			State.Threads.Add(t);
			return t;
		}

		private MessageRecord AddReply(ThreadRecord t, long id, long fromId, string text, List<AttachmentRecord> attachments, DateTime when)
		{
			MessageRecord m = new MessageRecord { Id = id, FromUserId = fromId, Text = text ?? "", DateSent = when };
			m.Attachments.AddRange(attachments);
			t.Messages.Add(m);
			if (when > t.LastUpdated)
			{
				t.LastUpdated = when;
			}
			foreach (KeyValuePair<long, ThreadUserState> p in t.States)
			{
				if (p.Key == fromId)
				{
					p.Value.Unread = false;
					continue;
				}
				p.Value.Unread = true;
				if (p.Value.FolderId == State.TrashId)
				{
					p.Value.FolderId = State.OpenId;
				}
			}
			return m;
		}

		private void Deliver(PendingSend p)
		{
			if (p.ReplyToThreadId > 0)
			{
				ThreadRecord t = State.ThreadById(p.ReplyToThreadId);
				if (CanSee(t, p.UserId))
				{
					AddReply(t, p.Id, p.UserId, p.Text, p.Attachments, p.DueAt);
				}
				return;
			}
			CreateThread(p.Id, p.UserId, p.Subject, p.ToUserIds, p.Urgent, p.MustReply, p.NoReply, p.Confidential, p.Fields,
				p.Attachments, p.Text, p.DueAt, p.AboutThreadId);
		}

		private void RunDueWork(DateTime now)
		{
			if (State == null)
			{
				return;
			}
			List<PendingSend> due = State.SendLater.Where(p => p.DueAt <= now).OrderBy(p => p.DueAt).ToList();
			foreach (PendingSend p in due)
			{
				State.SendLater.Remove(p);
				Deliver(p);
			}
			foreach (ThreadRecord t in State.Threads)
			{
				foreach (ThreadUserState s in t.States.Values)
				{
					if (s.HiddenUntil != null && s.HiddenUntil <= now)
					{
						s.HiddenUntil = null;
						s.Unread = true;
						s.FolderId = State.OpenId;
					}
				}
			}
		}

		#endregion

		#region API

		// The endpoints that need a session, by name (without ".php").
		private Dictionary<string, Func<Call, JToken>> Endpoints()
		{
			return new Dictionary<string, Func<Call, JToken>>(StringComparer.OrdinalIgnoreCase)
			{
				["getUserData"] = c => UserDataResponse(c.User, c.Session.Id),
				["setAndroidRegId"] = SetAndroidRegId,
				["getFolders"] = GetFolders,
				["getBraleLio3"] = GetBraleLio3,
				["getBraleLioCount"] = GetBraleLioCount,
				["sendPrireLix"] = SendPrireLix,
				["attachmentUpload"] = AttachmentUpload,
				["movePrireLix"] = MovePrireLix,
				["updateUnread"] = c => UpdateFlag(c, "unread"),
				["updateSilence"] = c => UpdateFlag(c, "silence"),
				["resendPrireLix"] = ResendPrireLix,
				["updateMyTimezone"] = UpdateMyTimezone,
				["getMessageFieldCaptions"] = c => GetMessageFieldCaptions(),
				["getQuickReplies"] = c => QuickItems("replies", State.QuickReplies),
				["getQuickMessages"] = c => QuickItems("messages", State.QuickMessages),
				["getUsers2"] = GetUsers2,
				["getCalendarItemsAll3"] = GetCalendarItems,
				["getToDoLists"] = GetToDoLists,
				["todoToggleItemDone"] = ToDoToggleItemDone,
				["updateToDoItemVars"] = UpdateToDoItemVars,
				["getNotificationSettings"] = GetNotificationSettings,
				["updateNotificationSettings"] = UpdateNotificationSettings
			};
		}

		// The answer to one API call, or null when there is no such endpoint.
		private JToken Api(string name, Call c)
		{
			switch (name.ToLowerInvariant())
			{
				case "logindo": return LoginDo(c);
				case "logoutdo": return LogoutDo(c);
				case "logerror": return LogError(c);
			}
			Func<Call, JToken> endpoint;
			if (!endpoints.TryGetValue(name, out endpoint))
			{
				return null;
			}
			if (c.User == null)
			{
				return Err("Your session has expired. Please log in again.");
			}
			return endpoint(c);
		}

		private bool AccountMatches(string account)
		{
			IPAddress ip;
			account = (account ?? "").Trim();
			return account == ""
				|| account.Equals("Server", StringComparison.OrdinalIgnoreCase)
				|| account.Equals(State.Account.Tag, StringComparison.OrdinalIgnoreCase)
				|| account.Equals(State.Account.Name, StringComparison.OrdinalIgnoreCase)
				|| IPAddress.TryParse(account, out ip);
		}

		private JObject LoginDo(Call c)
		{
			string username = (c.F("username") ?? "").Trim();
			string password = c.F("password") ?? "";
			if (username == "" || password == "")
			{
				return Err("Please enter your username and password.");
			}
			if (!AccountMatches(c.F("account")))
			{
				return Err("Unknown account \"" + c.F("account") + "\".");
			}
			UserRecord u = State.UserByName(username);
			if (u == null || u.Deleted || u.Password != password)
			{
				if (u != null)
				{
					AddEvent(c.Now, u.Id, "Failed login", "Wrong password for " + u.Username + ".");
				}
				return Err("Invalid username or password.");
			}
			SessionRecord s = new SessionRecord
			{
				Id = NewSessionId(),
				UserId = u.Id,
				Created = c.Now,
				LastSeen = c.Now,
				Type = c.F("type") ?? "",
				Version = c.F("version") ?? "",
				OsVersion = c.F("osVersion") ?? ""
			};
			State.Sessions[s.Id] = s;
			u.LastLogin = c.Now;
			double tz;
			if (double.TryParse(c.F("tz"), NumberStyles.Float, CultureInfo.InvariantCulture, out tz))
			{
				u.TimeZoneOffset = tz;
			}
			string client = (s.Type + " " + s.Version).Trim();
			if (s.OsVersion != "")
			{
				client += (client == "" ? "" : ", ") + "Android " + s.OsVersion;
			}
			AddEvent(c.Now, u.Id, "Login", u.DisplayName + " logged in" + (client == "" ? "." : " (" + client + ")."));
			c.SetSessionCookie = s.Id;
			return UserDataResponse(u, s.Id);
		}

		private JObject NotifyJson(UserRecord u)
		{
			JObject o = new JObject();
			foreach (string key in ServiceState.NotifyKeys)
			{
				o[key] = YN(u.Notify[key]);
			}
			return o;
		}

		private JObject UserDataResponse(UserRecord u, string sessionId)
		{
			AdminSettingsRecord a = State.AdminSettings;
			return new JObject
			{
				["status"] = "OK",
				["userData"] = new JObject
				{
					["id"] = u.Id.ToString(CultureInfo.InvariantCulture),
					["sessionId"] = sessionId,
					["name"] = u.DisplayName,
					["admin"] = YN(u.Admin),
					["accountId"] = State.Account.Id.ToString(CultureInfo.InvariantCulture),
					["noSendUser"] = false,
					["noReplyUser"] = false,
					["displayType"] = "O",
					["enterKeyReplyAction"] = "S",
					["reverseThreadOrder"] = false,
					["defaultUserlistGroup"] = "rec",
					["playSoundReg"] = u.PlaySoundReg,
					["playSoundUrg"] = u.PlaySoundUrg,
					["playSoundRep"] = u.PlaySoundRep,
					["regSound"] = u.RegSound,
					["urgSound"] = u.UrgSound,
					["repSound"] = u.RepSound,
					["notificationSettings"] = NotifyJson(u)
				},
				["adminSettings"] = new JObject
				{
					["userCanChangeSettings"] = a.UserCanChangeSettings,
					["enableNoActivity"] = false,
					["enableNoActivitySeconds"] = 0,
					["replyToAll"] = a.ReplyToAll,
					["noPhotos"] = a.NoPhotos,
					["ackText"] = a.AckText,
					["disableMustReply"] = a.DisableMustReply
				},
				["cdn_client_files"] = null
			};
		}

		private JObject LogoutDo(Call c)
		{
			string pushId = c.F("removeGcmId");
			if (!string.IsNullOrEmpty(pushId))
			{
				foreach (UserRecord u in State.Users.Where(u => u.PushId == pushId))
				{
					u.PushId = null;
				}
			}
			if (c.Session == null)
			{
				return Err("You are not logged in.");
			}
			State.Sessions.Remove(c.Session.Id);
			AddEvent(c.Now, c.User.Id, "Logout", c.User.DisplayName + " logged out.");
			return Ok();
		}

		private JObject SetAndroidRegId(Call c)
		{
			string pushId = (c.F("gcmId") ?? "").Trim();
			if (pushId == "")
			{
				return Err("Missing gcmId.");
			}
			foreach (UserRecord u in State.Users.Where(u => u.PushId == pushId && u.Id != c.User.Id))
			{
				u.PushId = null;
			}
			c.User.PushId = pushId;
			return Ok();
		}

		private JObject LogError(Call c)
		{
			string data = c.F("data") ?? "";
			if (data.Trim() == "")
			{
				return Err("Nothing to log.");
			}
			long userId = 0;
			if (c.User != null)
			{
				userId = c.User.Id;
			}
			else
			{
				long? acct = ParseLong(c.F("accountId"));
				long? uid = ParseLong(c.F("userId"));
				if (acct == State.Account.Id && uid != null && State.UserById(uid.Value) != null)
				{
					userId = uid.Value;
				}
			}
			AddEvent(c.Now, userId, "Error", data);
			return Ok();
		}

		private JObject GetFolders(Call c)
		{
			JArray folders = new JArray();
			foreach (FolderRecord f in State.FoldersOf(c.User.Id))
			{
				folders.Add(new JObject
				{
					["folderId"] = f.Id.ToString(CultureInfo.InvariantCulture),
					["folderName"] = f.Name,
					["unreadCount"] = UnreadIn(c.User.Id, f.Id).ToString(CultureInfo.InvariantCulture)
				});
			}
			return new JObject { ["status"] = "OK", ["folders"] = folders };
		}

		private static JObject ListResponse(string folderId, string folderName, int unread, JArray records)
		{
			return new JObject
			{
				["status"] = "OK",
				["folderId"] = folderId,
				["folderName"] = folderName,
				["unreadCount"] = unread,
				["bralelio"] = records
			};
		}

		private JObject GetBraleLio3(Call c)
		{
			long me = c.User.Id;
			bool rich = ParseBool(c.F("noRichText")) != true;
			string msgIdText = c.F("msgId");
			long? msgId = null;
			if (!string.IsNullOrEmpty(msgIdText))
			{
				msgId = ParseLong(msgIdText);
				if (msgId == null)
				{
					return Err("Invalid msgId.");
				}
			}
			string folderName = c.F("folderName");
			string folderIdText = c.F("folderId");
			bool adminLogs = ParseBool(c.F("adminLogs")) == true || (folderIdText ?? "").Trim() == "-1"
				|| string.Equals(folderName, "Admin Logs", StringComparison.OrdinalIgnoreCase);
			bool sendLater = ParseBool(c.F("sendLater")) == true || string.Equals(folderName, "Send Later", StringComparison.OrdinalIgnoreCase);

			JArray records = new JArray();
			if (adminLogs)
			{
				if (!c.User.Admin)
				{
					return Err("The Admin Logs are only available to administrators.");
				}
				foreach (LogEvent e in State.AdminLog.OrderByDescending(e => e.Id))
				{
					if (msgId == null || e.Id == msgId)
					{
						records.Add(LogRecord(e, rich, c.Now));
					}
				}
				return ListResponse("-1", "Admin Logs", 0, records);
			}
			if (sendLater)
			{
				foreach (PendingSend p in State.SendLater.Where(p => p.UserId == me).OrderByDescending(p => p.DueAt))
				{
					if (msgId == null || p.Id == msgId)
					{
						records.Add(PendingRecord(p, rich, c.Now));
					}
				}
				return ListResponse(folderIdText ?? State.OpenId.ToString(CultureInfo.InvariantCulture), "Send Later", 0, records);
			}
			if (msgId != null)
			{
				ThreadRecord t = State.ThreadById(msgId.Value);
				if (!CanSee(t, me))
				{
					return ListResponse(folderIdText ?? "", folderName ?? "", 0, records);
				}
				foreach (MessageRecord m in t.Messages)
				{
					records.Add(Record(t, m, m.Text, me, rich, c.Now));
				}
				FolderRecord tf = State.FolderById(me, t.StateOf(me).FolderId);
				return ListResponse(tf.Id.ToString(CultureInfo.InvariantCulture), tf.Name, UnreadIn(me, tf.Id), records);
			}

			FolderRecord f = null;
			long? folderId = ParseLong(folderIdText);
			if (folderId != null && folderId.Value > 0)
			{
				f = State.FolderById(me, folderId.Value);
			}
			else if (!string.IsNullOrEmpty(folderName))
			{
				f = State.FolderNamed(me, folderName);
			}
			if (f == null)
			{
				return Err("Folder not found.");
			}
			IEnumerable<ThreadRecord> threads = State.Threads
				.Where(t => t.StateOf(me) != null && t.StateOf(me).FolderId == f.Id && t.StateOf(me).HiddenUntil == null)
				.OrderByDescending(t => t.LastUpdated).ThenByDescending(t => t.Id);
			foreach (ThreadRecord t in threads)
			{
				MessageRecord newest = t.Messages[t.Messages.Count - 1];
				records.Add(Record(t, t.Messages[0], newest.Text, me, rich, c.Now));
			}
			return ListResponse(f.Id.ToString(CultureInfo.InvariantCulture), f.Name, UnreadIn(me, f.Id), records);
		}

		private JObject GetBraleLioCount(Call c)
		{
			long? msgId = ParseLong(c.F("msgId"));
			if (msgId == null)
			{
				return Err("Invalid msgId.");
			}
			ThreadRecord t = State.ThreadById(msgId.Value);
			if (!CanSee(t, c.User.Id))
			{
				return Err("PrireLix not found.");
			}
			return new JObject { ["status"] = "OK", ["unreadCount"] = t.StateOf(c.User.Id).Unread ? 1 : 0 };
		}

		private JObject SendPrireLix(Call c)
		{
			string j = c.F("j");
			if (string.IsNullOrWhiteSpace(j))
			{
				return Err("Nothing to send.");
			}
			JObject o;
			try
			{
				o = JObject.Parse(j);
			}
			catch (JsonException)
			{
				return Err("Invalid PrireLix data.");
			}
			long me = c.User.Id;
			long id = ParseLong(o["id"]) ?? 0;
			string text = (string)o["plainText"] ?? (string)o["msgText"] ?? "";

			List<AttachmentRecord> attachments = new List<AttachmentRecord>();
			foreach (JToken a in (o["attachments"] as JArray) ?? new JArray())
			{
				string hash = ((string)a["hash"] ?? "").Trim();
				string name = Path.GetFileName(((string)a["name"] ?? "").Replace('\\', '/')).Trim();
				if (name == "")
				{
					return Err("An attachment has no name.");
				}
				if (!State.MessageFiles.ContainsKey(hash))
				{
					return Err("The attachment \"" + name + "\" has not been uploaded.");
				}
				attachments.Add(new AttachmentRecord { Name = name, Hash = hash.ToLowerInvariant() });
			}
			List<FieldValue> fields = new List<FieldValue>();
			foreach (JToken f in (o["fields"] as JArray) ?? new JArray())
			{
				string fid = (string)f["id"];
				if (!string.IsNullOrEmpty(fid))
				{
					fields.Add(new FieldValue { Id = fid, Value = (string)f["value"] ?? "" });
				}
			}
			DateTime? due = null;
			string sendDate = ((string)o["sendDate"] ?? "").Trim();
			if (sendDate != "")
			{
				DateTime d;
				if (!DateTime.TryParseExact(sendDate, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
					&& !DateTime.TryParse(sendDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
				{
					return Err("Invalid send date.");
				}
				if (d > c.Now)
				{
					due = d;
				}
			}

			if (id > 0)
			{
				ThreadRecord t = State.ThreadById(id);
				if (!CanSee(t, me))
				{
					return Err("PrireLix not found.");
				}
				if (t.NoReply)
				{
					return Err("No Replies can be made to this PrireLix.");
				}
				if (text.Trim() == "" && attachments.Count == 0)
				{
					return Err("You cannot send a blank reply.");
				}
				long newId = State.NextId++;
				foreach (AttachmentRecord a in attachments)
				{
					a.Id = State.NextId++;
				}
				if (due != null)
				{
					State.SendLater.Add(new PendingSend
					{
						Id = newId, UserId = me, Created = c.Now, DueAt = due.Value, ReplyToThreadId = t.Id,
						Subject = t.Subject, Text = text, ToUserIds = t.ToUserIds.ToList(), Attachments = attachments
					});
				}
				else
				{
					AddReply(t, newId, me, text, attachments, c.Now);
				}
				return new JObject { ["status"] = "OK", ["id"] = newId.ToString(CultureInfo.InvariantCulture) };
			}

			List<long> to = new List<long>();
			foreach (JToken r in (o["toUsers"] as JArray) ?? new JArray())
			{
				long? uid = ParseLong(r);
				UserRecord u = uid == null ? null : State.UserById(uid.Value);
				if (u == null || u.Deleted)
				{
					return Err("Unknown recipient: " + r + ".");
				}
				if (u.Id != me && !to.Contains(u.Id))
				{
					to.Add(u.Id);
				}
			}
			if (to.Count == 0)
			{
				return Err("Please select at least one recipient.");
			}
			string subject = ((string)o["subject"] ?? "").Trim();
			long about = 0;
			if (id < 0)
			{
				ThreadRecord t = State.ThreadById(-id);
				if (!CanSee(t, me))
				{
					return Err("PrireLix not found.");
				}
				about = t.Id;
				subject = t.Subject.StartsWith("Re: ", StringComparison.Ordinal) ? t.Subject : "Re: " + t.Subject;
			}
			if (text.Trim() == "" && attachments.Count == 0)
			{
				return Err("You cannot send a blank PrireLix.");
			}
			long threadId = State.NextId++;
			foreach (AttachmentRecord a in attachments)
			{
				a.Id = State.NextId++;
			}
			bool urgent = Flag(o["urgent"]);
			bool mustReply = Flag(o["mustReply"]);
			bool noReply = Flag(o["noReply"]);
			bool confidential = Flag(o["confidential"]);
			if (due != null)
			{
				State.SendLater.Add(new PendingSend
				{
					Id = threadId, UserId = me, Created = c.Now, DueAt = due.Value, AboutThreadId = about, Subject = subject, Text = text,
					ToUserIds = to, Urgent = urgent, MustReply = mustReply, NoReply = noReply, Confidential = confidential,
					Fields = fields, Attachments = attachments
				});
			}
			else
			{
				CreateThread(threadId, me, subject, to, urgent, mustReply, noReply, confidential, fields, attachments, text, c.Now, about);
			}
			return new JObject { ["status"] = "OK", ["id"] = threadId.ToString(CultureInfo.InvariantCulture) };
		}

		private JObject AttachmentUpload(Call c)
		{
			byte[] data = c.Body;
			string contentType = c.Request.ContentType ?? "";
			if (contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
			{
				data = MultipartFile(c.Body, contentType);
			}
			if (data == null || data.Length == 0)
			{
				return Err("No file was uploaded.");
			}
			string hash = Sha1Hex(data);
			State.MessageFiles[hash] = data;
			return new JObject { ["status"] = "OK", ["hash"] = hash };
		}

		private JObject MovePrireLix(Call c)
		{
			long me = c.User.Id;
			long? msgId = ParseLong(c.F("msgId"));
			if (msgId == null)
			{
				return Err("Invalid msgId.");
			}
			string folder = (c.F("folder") ?? "").Trim();
			PendingSend pending = State.SendLater.FirstOrDefault(p => p.Id == msgId && p.UserId == me);
			if (pending != null)
			{
				if (!folder.Equals("Trash", StringComparison.OrdinalIgnoreCase))
				{
					return Err("Send Later BraleLio cannot be Saved. They can only be Trashed.");
				}
				State.SendLater.Remove(pending);
				return Ok();
			}
			ThreadRecord t = State.ThreadById(msgId.Value);
			if (!CanSee(t, me))
			{
				return Err("PrireLix not found.");
			}
			FolderRecord target;
			if (folder == "" || folder.Equals("Open", StringComparison.OrdinalIgnoreCase))
			{
				target = State.FolderById(me, State.OpenId);
			}
			else if (folder.Equals("Save", StringComparison.OrdinalIgnoreCase))
			{
				target = State.FolderById(me, State.SavedId);
			}
			else
			{
				target = State.FolderNamed(me, folder);
			}
			if (target == null)
			{
				return Err("Folder \"" + folder + "\" not found.");
			}
			if (target.Id == State.SentId && t.FromUserId != me)
			{
				return Err("Only BraleLio you sent can be moved to Sent.");
			}
			if (target.Id != State.OpenId && t.MustReply && !State.AdminSettings.DisableMustReply && !RepliedBy(t, me))
			{
				if (State.AdminSettings.AckText != "")
				{
					return Err("This PrireLix must be replied to or acknowledged before it can be Trashed or Saved!");
				}
				return Err("This PrireLix must be replied to before it can be Trashed or Saved!");
			}
			t.StateOf(me).FolderId = target.Id;
			return Ok();
		}

		private JObject UpdateFlag(Call c, string field)
		{
			long? msgId = ParseLong(c.F("msgId"));
			bool? value = ParseBool(c.F(field));
			if (msgId == null || value == null || c.F(field) == null)
			{
				return Err("Invalid msgId or " + field + ".");
			}
			ThreadRecord t = State.ThreadById(msgId.Value);
			if (!CanSee(t, c.User.Id))
			{
				return Err("PrireLix not found.");
			}
			if (field == "unread")
			{
				t.StateOf(c.User.Id).Unread = value.Value;
			}
			else
			{
				t.StateOf(c.User.Id).Silence = value.Value;
			}
			return Ok();
		}

		private JObject ResendPrireLix(Call c)
		{
			long? msgId = ParseLong(c.F("msgId"));
			long? minutes = ParseLong(c.F("minutes"));
			if (msgId == null)
			{
				return Err("Invalid msgId.");
			}
			if (minutes == null || minutes <= 0)
			{
				return Err("Invalid number of minutes.");
			}
			if (State.SendLater.Any(p => p.Id == msgId && p.UserId == c.User.Id))
			{
				return Err("Send Later BraleLio cannot be Re-Sent.");
			}
			ThreadRecord t = State.ThreadById(msgId.Value);
			if (!CanSee(t, c.User.Id))
			{
				return Err("PrireLix not found.");
			}
			t.StateOf(c.User.Id).HiddenUntil = c.Now.AddMinutes(minutes.Value);
			return Ok();
		}

		private JObject UpdateMyTimezone(Call c)
		{
			double tz;
			if (!double.TryParse(c.F("to"), NumberStyles.Float, CultureInfo.InvariantCulture, out tz) || tz < -14 || tz > 14)
			{
				return Err("Invalid time zone offset.");
			}
			c.User.TimeZoneOffset = tz;
			return Ok();
		}

		private JArray GetMessageFieldCaptions()
		{
			JArray a = new JArray();
			foreach (FieldCaptionRecord f in State.FieldCaptions)
			{
				a.Add(new JObject { ["id"] = f.Id, ["caption"] = f.Caption, ["type"] = f.Type });
			}
			return a;
		}

		private static JObject QuickItems(string key, List<QuickItemRecord> items)
		{
			JArray a = new JArray();
			foreach (QuickItemRecord q in items)
			{
				a.Add(new JObject { ["id"] = q.Id, ["messageText"] = q.Text });
			}
			return new JObject { ["status"] = "OK", [key] = a };
		}

		private JObject GetUsers2(Call c)
		{
			bool withDeleted = ParseBool(c.F("includeDeletedUsers")) == true;
			JArray users = new JArray();
			foreach (UserRecord u in State.Users.Where(u => withDeleted || !u.Deleted))
			{
				JToken status = JValue.CreateNull();
				if (u.LastImageUpload != null)
				{
					status = new JObject { ["lastImageUpload"] = Dates(u.LastImageUpload.Value, c.Now) };
				}
				users.Add(new JObject
				{
					["id"] = u.Id.ToString(CultureInfo.InvariantCulture),
					["displayName"] = u.DisplayName,
					["status"] = status,
					["emailsCount"] = u.EmailsCount,
					["mobileCount"] = u.MobileCount,
					["imageHash"] = u.ImageHash,
					["onMyUserList"] = u.OnMyUserList,
					["facebookId"] = null,
					["facebookShowPhoto"] = false,
					["deleted"] = u.Deleted
				});
			}
			return new JObject { ["status"] = "OK", ["users"] = users };
		}

		private JObject GetCalendarItems(Call c)
		{
			long? weeks = ParseLong(c.F("weeks"));
			if (weeks == null || weeks <= 0 || weeks > 520)
			{
				return Err("Invalid number of weeks.");
			}
			DateTime from = c.Now.Date;
			DateTime until = from.AddDays(7 * weeks.Value);
			JArray items = new JArray();
			foreach (CalendarRecord e in State.Calendar.Where(e => e.End >= from && e.Start < until).OrderBy(e => e.Start))
			{
				JObject o = new JObject
				{
					["type"] = "event",
					["id"] = e.Id,
					["calendarId"] = 1,
					["start"] = e.Start.ToString(CalendarDateFormat, CultureInfo.InvariantCulture),
					["end"] = e.End.ToString(CalendarDateFormat, CultureInfo.InvariantCulture),
					["allDay"] = e.AllDay,
					["startDate"] = e.Start.Date.ToString(CalendarDateFormat, CultureInfo.InvariantCulture),
					["endDate"] = e.End.Date.ToString(CalendarDateFormat, CultureInfo.InvariantCulture),
					["creatorId"] = e.CreatorId,
					["title"] = e.Title,
					["description"] = e.Description
				};
				if (e.Color != null)
				{
					o["color"] = e.Color;
				}
				if (e.TextColor != null)
				{
					o["textColor"] = e.TextColor;
				}
				if (e.BackgroundColor != null)
				{
					o["backgroundColor"] = e.BackgroundColor;
				}
				o["canEdit"] = e.CreatorId == c.User.Id;
				items.Add(o);
			}
			return new JObject { ["status"] = "OK", ["items"] = items };
		}

		private JObject GetToDoLists(Call c)
		{
			JArray lists = new JArray();
			foreach (ToDoListRecord l in State.ToDoLists.Where(l => l.VisibleTo(c.User.Id)))
			{
				JArray items = new JArray();
				foreach (ToDoItemRecord i in l.Items)
				{
					items.Add(new JObject
					{
						["id"] = i.Id,
						["title"] = i.Title,
						["completedDate"] = i.CompletedDate == null ? JValue.CreateNull() : Dates(i.CompletedDate.Value, c.Now),
						["dueDate"] = i.DueDate == null ? JValue.CreateNull() : Dates(i.DueDate.Value, c.Now)
					});
				}
				lists.Add(new JObject
				{
					["id"] = l.Id,
					["title"] = l.Title,
					["canEdit"] = l.EditableBy(c.User.Id),
					["items"] = items
				});
			}
			return new JObject { ["status"] = "OK", ["lists"] = lists };
		}

		private static readonly string NoEditPrivileges = "You do not have privileges to edit this list.";

		private JObject ToDoToggleItemDone(Call c)
		{
			long? id = ParseLong(c.F("id"));
			bool? done = ParseBool(c.F("done"));
			if (id == null || done == null || c.F("done") == null)
			{
				return Err("Invalid id or done.");
			}
			ToDoListRecord list = State.ToDoLists.FirstOrDefault(l => l.VisibleTo(c.User.Id) && l.Items.Any(i => i.Id == id));
			if (list == null)
			{
				return Err("To-Do item not found.");
			}
			if (!list.EditableBy(c.User.Id))
			{
				return Err(NoEditPrivileges);
			}
			ToDoItemRecord item = list.Items.First(i => i.Id == id);
			item.CompletedDate = done.Value ? (DateTime?)c.Now : null;
			return Ok();
		}

		private JObject UpdateToDoItemVars(Call c)
		{
			JArray ops;
			try
			{
				JToken v = JToken.Parse(c.F("v") ?? "");
				ops = v as JArray ?? new JArray(v);
			}
			catch (JsonException)
			{
				return Err("Invalid To-Do data.");
			}
			if (ops.Count == 0)
			{
				return Err("Invalid To-Do data.");
			}
			JObject result = null;
			foreach (JToken op in ops)
			{
				if (!(op is JObject))
				{
					return Err("Invalid To-Do data.");
				}
				result = ToDoOperation((JObject)op, c);
				if ((string)result["status"] != "OK")
				{
					return result;
				}
			}
			return result;
		}

		private JObject ToDoOperation(JObject op, Call c)
		{
			long me = c.User.Id;
			if (Flag(op["addNewList"]))
			{
				string name = ((string)op["name"] ?? "").Trim();
				if (name == "")
				{
					return Err("Please enter a name for the list.");
				}
				ToDoListRecord l = new ToDoListRecord
				{
					Id = State.NextToDoId++,
					Title = name,
					UserIds = new List<long> { me },
					EditorIds = new List<long> { me }
				};
				State.ToDoLists.Add(l);
				return new JObject { ["status"] = "OK", ["id"] = l.Id.ToString(CultureInfo.InvariantCulture) };
			}
			long? listId = ParseLong(op["listId"]);
			ToDoListRecord list = listId == null ? null : State.ToDoLists.FirstOrDefault(l => l.Id == listId && l.VisibleTo(me));
			if (list == null)
			{
				return Err("To-Do list not found.");
			}
			if (!list.EditableBy(me))
			{
				return Err(NoEditPrivileges);
			}
			if (Flag(op["addNew"]))
			{
				string title = ((string)op["title"] ?? "").Trim();
				if (title == "")
				{
					return Err("Please enter text for the new item.");
				}
				ToDoItemRecord item = new ToDoItemRecord { Id = State.NextToDoId++, Title = title };
				list.Items.Insert(0, item);
				return new JObject { ["status"] = "OK", ["id"] = item.Id.ToString(CultureInfo.InvariantCulture) };
			}
			if (Flag(op["delete"]))
			{
				long? id = ParseLong(op["id"]);
				ToDoItemRecord item = list.Items.FirstOrDefault(i => i.Id == id);
				if (item == null)
				{
					return Err("To-Do item not found.");
				}
				list.Items.Remove(item);
				return Ok();
			}
			return Err("Unknown To-Do operation.");
		}

		private JObject GetNotificationSettings(Call c)
		{
			JObject o = NotifyJson(c.User);
			o.AddFirst(new JProperty("status", "OK"));
			return o;
		}

		private JObject UpdateNotificationSettings(Call c)
		{
			Dictionary<string, bool> changes = new Dictionary<string, bool>();
			foreach (string key in ServiceState.NotifyKeys)
			{
				string v = c.F(key);
				if (v == null)
				{
					continue;
				}
				bool? b = ParseBool(v);
				if (b == null || v.Trim() == "")
				{
					return Err("Invalid value for " + key + ".");
				}
				changes[key] = b.Value;
			}
			if (changes.Count == 0)
			{
				return Err("No notification settings given.");
			}
			foreach (KeyValuePair<string, bool> p in changes)
			{
				c.User.Notify[p.Key] = p.Value;
			}
			return Ok();
		}

		#endregion
	}
}
