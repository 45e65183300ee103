/*
 * Holds the app's process-wide state as static members and the helpers that talk to the server and
 * the cache directory. That state covers login identity, server addresses, display and sound
 * preferences, folders, users and quick items. Form-encoded POSTs go through PostPageRequest into
 * PostDataRequest with the shared cookieContainer, and replies are kept on disk by
 * StorePrireLixData under names keyed by account and user id. GetMessageFields starts a chain that
 * loads message field captions, then quick replies, then users, then user photos; each step uses
 * cached data while it is fresh and otherwise fetches on a ThreadPool thread before calling the
 * next. Many helpers catch every exception and return an empty string, zero, false or null
 * instead, so callers test for those values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Media;
using System.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android;
using Android.Net;
using Java.Net;
using Android.Graphics;
using System.Threading;
using BraleLio.JSON;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Java.IO;

namespace BraleLio
{
    /// <summary>
    /// Every member is static, so all screens and background threads read and write the same
    /// values. The cache and image helpers build file names and read preferences from acctId,
    /// userId, cacheDir and loginContext, so those need setting first for results to land in the
    /// right place.
    /// </summary>
    class GlobalClass
    {
        /// <summary>
        /// Defaults that ResetDefaults writes back into the matching preference fields; the field
        /// initialisers below repeat the same values.
        /// </summary>
        private const string def_displayType = "O";
        private const string def_enterKeyReplyAction = "S";
        private const bool def_reverseThreadOrder = false;
        private const string def_defaultUserlistGroup = "rec";

        /// <summary>
        /// Notification sound locations, filled on a ThreadPool thread by GetUserSoundsT from the
        /// regSound, urgSound and repSound paths; they stay null until that work finishes.
        /// </summary>
        public static Android.Net.Uri regSoundUri {get; set;}
        public static Android.Net.Uri urgSoundUri {get; set;}
        public static Android.Net.Uri repSoundUri {get; set;}
        /// <summary>
        /// Shared by GetPageSource and PostDataRequest, so cookies the server sets on one request
        /// go out with the next; if it is never assigned, the requests carry no cookies.
        /// </summary>
        public static CookieContainer cookieContainer;

        /// <summary>
        /// Identity of the signed-in user; acctId and userId also prefix every cache file name
        /// written by StorePrireLixData, so changing them switches which cached files are read.
        /// </summary>
        private static string m_username = "";
        private static string m_name = "";
        private static string m_password = "";
        private static string m_account = "";
        private static long m_acctId = 0;
        private static long m_userId = 0;
        private static string m_sessionId = "";
        private static bool m_admin = false;
        private static string m_gcmId = "";

        /// <summary>
        /// Display and reply preferences; ResetDefaults restores the first four from the def_
        /// constants and leaves noSendUser and noReplyUser as they are.
        /// </summary>
        private static string m_displayType = "O";
        private static string m_enterKeyReplyAction = "S";
        private static bool m_reverseThreadOrder = false;
        private static string m_defaultUserlistGroup = "rec";
        private static bool m_noSendUser = false;
        private static bool m_noReplyUser = false;

        /// <summary>
        /// Whether to play each kind of sound, and the server-side path of each sound file;
        /// CheckForSound resolves the paths to local URIs.
        /// </summary>
        private static bool m_playSoundReg = false;
        private static bool m_playSoundUrg = false;
        private static bool m_playSoundRep = false;
        private static string m_regSound = "";
        private static string m_urgSound = "";
        private static string m_repSound = "";

        /// <summary>
        /// Fallbacks used by the domain, hostsite and cdnsite getters while the matching backing
        /// field is empty.
        /// </summary>
        public readonly static string def_domain = "www.messaging-host.example";
        public readonly static string pnWebsite = "https://www.messaging-host.example/";
        private static string m_domain = "";
        private static string m_hostsite = "";
        private readonly static string defCdnsite = "https://files.messaging-host.example/";
        /// <summary>
        /// One generator shared by every RandomString call, created once per process.
        /// </summary>
        private readonly static Random r_rng = new Random();
        public static Context loginContext;
        private static string m_cdnsite = "";
        public readonly static string dwordconn = "YOUR_CONNECTION_SECRET";
        public readonly static string registryLoc = "Software\\Alpha Media Inc.\\BraleLio\\5";
        public readonly static string termStr = ":tPN5Str";
        /// <summary>
        /// The character with code zero.
        /// </summary>
        public readonly static char sepChar = Convert.ToChar(0);
        public readonly static string facebookImg = "https://graph.facebook.com/";
        public readonly static string pnFilterDefaultText = "Filter these BraleLio...";
        /// <summary>
        /// The 36 characters RandomString picks from: upper-case letters, then digits.
        /// </summary>
        private const string r_chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        public static bool replyToAll = true;
        public static bool noPhotos = false;
        public static bool disableMustReply = false;
        private static string m_ackText = "";
        public readonly static string GCM_SenderId = "YOUR_GCM_SENDER_ID";

        public static bool loginComplete = false;
        /// <summary>
        /// Directory holding every cache file, sound and user photo; CachePath keeps file names
        /// inside it.
        /// </summary>
        public static string cacheDir = "";
        public static int reSendMinutes = 0;
        /// <summary>
        /// Folder list from the server; GetFolderID and GetFolderUnreadCount deserialize each entry
        /// of its folders collection on every call.
        /// </summary>
        public static BraleLio.JSON.GetFolders getFolders;
        /// <summary>
        /// Set by GetUsersT; null until the first successful load, which GetUsers treats as a
        /// reason to load now.
        /// </summary>
        public static BraleLio.JSON.Users[] users;
        /// <summary>
        /// Epoch used to turn Java file modification times, given in milliseconds since 1970 UTC,
        /// into DateTime values.
        /// </summary>
        private static DateTime unixStartDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static BraleLio.JSON.GetQuickItems getQuickReplies;
        public static BraleLio.JSON.GetQuickItems getQuickMessages;
        /// <summary>
        /// Time of the last successful user load; GetUsers loads again once ten minutes have passed
        /// since it.
        /// </summary>
        public static DateTime usersLastLoaded;
        /// <summary>
        /// Message field captions, taken from the cache file or from the server by the
        /// GetMessageFields chain.
        /// </summary>
        public static JArray messageField;
        public static TimeZone cTimeZone;
        public static double cTimeZoneOffset;
        public static List<Attachment> tempAttachments;

        public static string domain
        {
            // Returns def_domain while nothing else is set and stores it, so later reads skip the
            // test; assigning an empty string brings the default back on the next read.
            get
            {
                if (m_domain == "")
                {
                    m_domain = GlobalClass.def_domain;
                }
                return m_domain;
            }
            set
            {
                m_domain = value;
            }
        }

        public static string hostsite
        {
            get
            {
                if (GlobalClass.m_hostsite == "")
                {
                    m_hostsite = GlobalClass.pnWebsite;
                }
                return GlobalClass.m_hostsite;
            }
            set
            {
                GlobalClass.m_hostsite = value;

                if (GlobalClass.m_hostsite != "")
                {
                    if (GlobalClass.m_hostsite.Substring(GlobalClass.m_hostsite.Length - 1, 1) != "/")
                    {
                        GlobalClass.m_hostsite += "/";
                    }
                }
            }
        }

        public static string cdnsite
        {
            get
            {
                if (m_cdnsite == "")
                {
                    m_cdnsite = GlobalClass.defCdnsite;
                }
                return GlobalClass.m_cdnsite;
            }
            // Same trailing-slash rule as hostsite, so CheckForSound can append a relative sound
            // path straight after it.
            set
            {
                GlobalClass.m_cdnsite = value;

                if (GlobalClass.m_cdnsite != "")
                {
                    if (GlobalClass.m_cdnsite.Substring(GlobalClass.m_cdnsite.Length - 1, 1) != "/")
                    {
                        GlobalClass.m_cdnsite += "/";
                    }
                }
            }
        }
        /// <summary>
        /// Derived on every read, so a later change to hostsite moves every API call; with the
        /// default host it is pnWebsite followed by "api/".
        /// </summary>
        public static string apiUrl
        {
            get
            {
                return GlobalClass.hostsite + "api/";
            }
        }
        public static string username
        {
            get
            {
                return GlobalClass.m_username;
            }
            set
            {
                GlobalClass.m_username = value;
            }
        }
        public static string name
        {
            get
            {
                return GlobalClass.m_name;
            }
            set
            {
                GlobalClass.m_name = value;
            }
        }

        public static string password
        {
            get
            {
                return GlobalClass.m_password;
            }
            set
            {
                GlobalClass.m_password = value;
            }
        }

        public static string account
        {
            get
            {
                return GlobalClass.m_account;
            }
            set
            {
                GlobalClass.m_account = value;
            }
        }

        public static long acctId
        {
            get
            {
                return GlobalClass.m_acctId;
            }
            set
            {
                GlobalClass.m_acctId = value;
            }
        }

        public static long userId
        {
            get
            {
                return GlobalClass.m_userId;
            }
            set
            {
                GlobalClass.m_userId = value;
            }
        }

        public static string sessionId
        {
            get
            {
                return GlobalClass.m_sessionId;
            }
            set
            {
                GlobalClass.m_sessionId = value;
            }
        }

        public static bool admin
        {
            get
            {
                return GlobalClass.m_admin;
            }
            set
            {
                GlobalClass.m_admin = value;
            }
        }

        public static string gcmId
        {
            get
            {
                return GlobalClass.m_gcmId;
            }
            set
            {
                GlobalClass.m_gcmId = value;
            }
        }

        public static string displayType
        {
            get
            {
                return GlobalClass.m_displayType;
            }
            set
            {
                GlobalClass.m_displayType = value;
            }
        }

        public static string enterKeyReplyAction
        {
            get
            {
                return GlobalClass.m_enterKeyReplyAction;
            }
            set
            {
                GlobalClass.m_enterKeyReplyAction = value;
            }
        }

        public static bool reverseThreadOrder
        {
            get
            {
                return GlobalClass.m_reverseThreadOrder;
            }
            set
            {
                GlobalClass.m_reverseThreadOrder = value;
            }
        }

        public static string defaultUserlistGroup
        {
            get
            {
                return GlobalClass.m_defaultUserlistGroup;
            }
            set
            {
                GlobalClass.m_defaultUserlistGroup = value;
            }
        }

        public static bool playSoundReg
        {
            get
            {
                return m_playSoundReg;
            }
            set
            {
                m_playSoundReg = value;
            }
        }

        public static bool playSoundUrg
        {
            get
            {
                return m_playSoundUrg;
            }
            set
            {
                m_playSoundUrg = value;
            }
        }

        public static bool playSoundRep
        {
            get
            {
                return m_playSoundRep;
            }
            set
            {
                m_playSoundRep = value;
            }
        }

        public static string regSound
        {
            get
            {
                return m_regSound;
            }
            set
            {
                m_regSound = value;
            }
        }


        public static string urgSound
        {
            get
            {
                return m_urgSound;
            }
            set
            {
                m_urgSound = value;
            }
        }


        public static string repSound
        {
            get
            {
                return m_repSound;
            }
            set
            {
                m_repSound = value;
            }
        }

        public static bool noSendUser
        {
            get
            {
                return m_noSendUser;
            }
            set
            {
                m_noSendUser = value;
            }
        }

        public static bool noReplyUser
        {
            get
            {
                return m_noReplyUser;
            }
            set
            {
                m_noReplyUser = value;
            }
        }

        /// <summary>
        /// A null backing value comes out as an empty string, so callers can compare against ""
        /// without a null test.
        /// </summary>
        public static string ackText
        {
            get
            {
                if (m_ackText == "" || m_ackText == null)
                {
                    return "";
                }
                return m_ackText;
            }
            set
            {
                m_ackText = value;
            }
        }

        #region General Utility Functions

        /// <summary>
        /// Base64 of the UTF-8 bytes, e.g. "ab" becomes "YWI="; DecodePassword reverses it. A null
        /// value makes GetBytes throw, and the result is then an empty string.
        /// </summary>
        public static string EncodePassword(string value)
        {
            string encoded = "";
            try
            {
                encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
            }
            catch { }
            return encoded;
        }

        /// <summary>
        /// Returns an empty string for null or for text that is not valid Base64, since every
        /// exception is swallowed.
        /// </summary>
        public static string DecodePassword(string value)
        {
            string decoded = "";
            try
            {
                byte[] strBytes = Convert.FromBase64String(value);
                decoded = Encoding.UTF8.GetString(strBytes);
            }
            catch { }
            return decoded;
        }

        #endregion

        #region Page/Post Requests
        /// <summary>
        /// Plain GET with eight-second connect and read timeouts and the shared cookies. Any
        /// failure, including an HTTP error status, a timeout or a bad URL, yields an empty string.
        /// </summary>
        public static string GetPageSource(string url)
        {
            string sourceData = "";
            try
            {
                HttpWebRequest http = (HttpWebRequest)HttpWebRequest.Create(url);
                http.ReadWriteTimeout = 8000;
                http.Timeout = 8000;
                http.CookieContainer = cookieContainer;

                using (HttpWebResponse webResponse = (HttpWebResponse)http.GetResponse())
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    sourceData = reader.ReadToEnd();
                }
            }
            catch { }
            return sourceData;
        }

        /// <summary>
        /// Builds a form body from parallel lists, escaping only the values: fields msgId and
        /// noRichText with values 42 and true give "msgId=42&amp;noRichText=true". If fieldData is
        /// shorter than field, indexing throws. The catch turns that, like any failure inside
        /// PostDataRequest, into an empty result.
        /// </summary>
        public static string PostPageRequest(string url, List<string> field, List<string> fieldData)
        {
            string source = "";
            try
            {
                StringBuilder data = new StringBuilder();
                for (int i = 0; i <= field.Count - 1; i++)
                {
                    if (i > 0)
                        data.Append("&");
                    data.Append(field[i] + "=" + System.Uri.EscapeDataString(fieldData[i]));
                }

                source = PostDataRequest(url, data);
            }
            catch { }
            return source;
        }

        /// <summary>
        /// This overload joins pairs with no separator, so callers sending more than one field
        /// start each later name with "&amp;". LogErrorT's data, &amp;accountId and &amp;userId
        /// with values x, 1 and 2 give "data=x&amp;accountId=1&amp;userId=2".
        /// </summary>
        public static string PostPageRequest(string url, string[] field, string[] fieldData)
        {
            string source = "";
            try
            {
                StringBuilder data = new StringBuilder();
                for (int i = 0; i <= field.Length - 1; i++)
                {
                    data.Append(field[i] + "=" + System.Uri.EscapeDataString(fieldData[i]));
                }

                source = PostDataRequest(url, data);
            }
            catch { }
            return source;
        }

        /// <summary>
        /// Sends an empty form body, for endpoints called without parameters.
        /// </summary>
        public static string PostPageRequest(string url)
        {
            string source = "";
            try
            {
                StringBuilder data = new StringBuilder();
                source = PostDataRequest(url, data);
            }
            catch { }
            return source;
        }

        // The status a screen shows when the server gave no answer.
        public static BraleLio.JSON.Status NoResponseStatus()
        {
            return new BraleLio.JSON.Status { status = "ERR", message = "No response from the server." };
        }

        /// <summary>
        /// Posts the body as UTF-8 form data with the shared cookie container and reads the whole
        /// reply as text. ContentLength is set from the encoded byte array before the request
        /// stream is opened, which HttpWebRequest requires. No timeout is set here, so the library
        /// defaults apply. Any exception gives an empty string.
        /// </summary>
        private static string PostDataRequest(string url, StringBuilder data)
        {
            string source = "";
            try
            {
                HttpWebRequest http = (HttpWebRequest)HttpWebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/x-www-form-urlencoded";
                http.CookieContainer = cookieContainer;

                byte[] bytes = Encoding.UTF8.GetBytes(data.ToString());
                http.ContentLength = bytes.Length;

                using (System.IO.Stream newStream = http.GetRequestStream())
                {
                    newStream.Write(bytes, 0, bytes.Length);
                }

                using (HttpWebResponse httpResponse = http.GetResponse() as HttpWebResponse)
                {
                    source = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                }
            }
            catch { }

            return source;
        }
        #endregion

        #region Random String Utility functions
        /// <summary>
        /// Fills size slots with characters drawn uniformly from r_chars, so size 4 could give
        /// "K7Q2". Size 0 gives an empty string, and a negative size throws, since nothing here
        /// catches.
        /// </summary>
        public static string RandomString(int size)
        {
            char[] buffer = new char[size];
            for (int i = 0; i < size; i++)
            {
                buffer[i] = r_chars[r_rng.Next(r_chars.Length)];
            }
            return new string(buffer);
        }
        #endregion

        /// <summary>
        /// Clears session state and returns display, reply and sound-play settings to their
        /// defaults; username, password, the account and user ids, the GCM id and the sound paths
        /// keep their values.
        /// </summary>
        public static void ResetDefaults()
        {
            GlobalClass.m_sessionId = "";
            GlobalClass.m_admin = false;
            GlobalClass.m_name = "";
            GlobalClass.m_displayType = def_displayType;
            GlobalClass.m_enterKeyReplyAction = def_enterKeyReplyAction;
            GlobalClass.m_reverseThreadOrder = def_reverseThreadOrder;
            GlobalClass.m_defaultUserlistGroup = def_defaultUserlistGroup;
            GlobalClass.m_playSoundReg = false;
            GlobalClass.m_playSoundUrg = false;
            GlobalClass.m_playSoundRep = false;
        }

        /// <summary>
        /// Case-insensitive containment test with find trimmed first, so "  Urgent " matches "an
        /// URGENT note". An empty or all-space find matches any non-null source, because IndexOf of
        /// an empty string is 0; a null source or find throws inside the try and gives false.
        /// </summary>
        public static bool TextContains(string source, string find)
        {
            bool t = false;
            try
            {
                if (source.IndexOf(find.Trim(), StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    t = true;
                }
            }
            catch { }
            return t;
        }

        /// <summary>
        /// Shows a one-button alert built on the given context; the button only dismisses it, and
        /// the call returns right after Show without waiting for the user.
        /// </summary>
        public static void MsgBox(string msg, Context c)
        {
            Android.App.AlertDialog alert = new Android.App.AlertDialog.Builder(c).Create();
            alert.SetMessage(msg);
            alert.SetButton("OK", (sender, args) =>
            {
                alert.Dismiss();
            });
            alert.Show();
        }

        /// <summary>
        /// Returns at once; the deletion runs on a ThreadPool thread, so files may still exist when
        /// the caller continues.
        /// </summary>
        public static void ClearCache()
        {
            ThreadPool.QueueUserWorkItem((o) => ClearCacheT());
        }

        /// <summary>
        /// Deletes each entry directly inside cacheDir, including the prefixed data files and the
        /// cached photos and sounds. ListFiles gives null when cacheDir is not a readable
        /// directory, and the loop's exception is then swallowed. A non-empty subdirectory is left,
        /// since File.Delete removes only empty ones.
        /// </summary>
        private static void ClearCacheT()
        {
            try
            {
                Java.IO.File[] files = new Java.IO.File(cacheDir).ListFiles();

                foreach (Java.IO.File file in files)
                {
                    file.Delete();
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the system setting with 0 as the default, so a missing setting counts as off and
        /// any non-zero value counts as on.
        /// </summary>
        public static bool IsAirplaneModeOn(Context context)
        {
            return Android.Provider.Settings.System.GetInt(context.ContentResolver, 
                Android.Provider.Settings.System.AirplaneModeOn, 0) != 0;
        }

        /// <summary>
        /// Looks a folder up by name without regard to case and returns its id, or 0 when no folder
        /// matches or the list is missing. "send later" takes the id of the folder named "open" and
        /// negates it, so if open has id 5 the result is -5. "admin logs" returns -1 without a
        /// lookup.
        /// </summary>
        public static long GetFolderID(string name)
        {
            long t = 0;
            bool negativeNum = false;

            if (name.ToLower() == "send later")
            {
                negativeNum = true;
                name = "open"; //get Open folder record,otherwise when value is save in the listbox it will be considered to be a negative number
            }

            if (name.ToLower() == "admin logs")
            {
                t = -1;
                return t;
            }

            try
            {
                // A null getFolders throws here and is caught, leaving 0.
                if (GlobalClass.getFolders.folders != null)
                {
                    int count = GlobalClass.getFolders.folders.Count;

                    for (int i = 0; i < count; i++)
                    {
                        BraleLio.JSON.Folder folder = JsonConvert.DeserializeObject<BraleLio.JSON.Folder>(getFolders.folders[i].ToString());
                        if (folder.folderName.ToLower() == name.ToLower())
                        {
                            t = Convert.ToInt64(folder.folderId);
                            break;
                        }
                    }
                }
            }
            catch { }

            // Negating 0 keeps 0, so "send later" still reports not found when there is no open
            // folder.
            if (negativeNum)
            {
                t = t * -1;
            }

            return t;
        }

        /// <summary>
        /// Returns the unread count of the folder whose id equals folderId, or 0 when none matches,
        /// when the list is missing or when a value fails to convert.
        /// </summary>
        public static int GetFolderUnreadCount(long folderId)
        {
            int count = 0;
            try
            {
                if (GlobalClass.getFolders.folders != null)
                {
                    int folderCount = GlobalClass.getFolders.folders.Count;

                    for (int i = 0; i < folderCount; i++)
                    {
                        BraleLio.JSON.Folder folder = JsonConvert.DeserializeObject<BraleLio.JSON.Folder>(getFolders.folders[i].ToString());
                        if (Convert.ToInt64(folder.folderId) == folderId)
                        {
                            count = Convert.ToInt32(folder.unreadCount);
                            break;
                        }
                    }
                }
            }
            catch { }

            return count;
        }

        /// <summary>
        /// Entry point of the load chain. Cached captions go into messageField first. If the
        /// companion date file shows the cache is under ten days old, the chain moves straight to
        /// GetQuickReplies on the caller's thread. Otherwise a ThreadPool thread fetches fresh
        /// captions and continues from there. A stale cache still fills messageField until the
        /// fetch replaces it.
        /// </summary>
        public static void GetMessageFields()
        {
            bool getSource = true; ;
            string fData = GetPrireLixData("pn_messageField.dat");
            if (fData != "")
            {
                try
                {
                    GlobalClass.messageField = JArray.Parse(fData);
                    // Reads the _date file written alongside the data, parsed with the current
                    // culture just as DateTime.Now.ToString wrote it; a parse failure leaves
                    // getSource true, so the data is fetched again.
                    DateTime lastSave = Convert.ToDateTime(GetPrireLixData("pn_messageField.dat", true));
                    if ((DateTime.Now - lastSave).TotalDays < 10)
                    {
                        getSource = false;
                    }
                }
                catch { }
            }

            if (getSource)
            {
                ThreadPool.QueueUserWorkItem((o) => GetMessageFieldsT());
            }
            else
            {
                GetQuickReplies();
            }
        }

        /// <summary>
        /// Runs off the UI thread. On an empty or non-JSON reply, Parse throws: messageField keeps
        /// any cached value and nothing is stored, but the chain still continues to
        /// GetQuickReplies.
        /// </summary>
        private static void GetMessageFieldsT()
        {
            string source = GlobalClass.PostPageRequest(apiUrl + "getMessageFieldCaptions.php");

            try
            {
                GlobalClass.messageField = JArray.Parse(source);
                GlobalClass.StorePrireLixData("pn_messageField.dat", source, true);
            }
            catch { }

            GetQuickReplies();
        }

        /// <summary>
        /// Same cache-or-fetch step as GetMessageFields with a three-day limit, inclusive here, so
        /// a cache exactly 3.0 days old is still used. Both branches lead to GetUsers.
        /// </summary>
        private static void GetQuickReplies()
        {
            bool getSource = true; ;
            string fData = GetPrireLixData("pn_getQuickReplies.dat");
            if (fData != "")
            {
                try
                {
                    GlobalClass.getQuickReplies = JsonConvert.DeserializeObject<BraleLio.JSON.GetQuickItems>(fData);
                    DateTime lastSave = Convert.ToDateTime(GetPrireLixData("pn_getQuickReplies.dat", true));
                    if ((DateTime.Now - lastSave).TotalDays <= 3)
                    {
                        getSource = false;
                    }
                }
                catch { }
            }

            if (getSource)
            {
                ThreadPool.QueueUserWorkItem((o) => GetQuickRepliesT());
            }
            else
            {
                GetUsers();
            }
        }

        /// <summary>
        /// An empty reply skips parsing and storing, so any cached quick replies stay in place; the
        /// chain moves on to GetUsers either way.
        /// </summary>
        private static void GetQuickRepliesT()
        {
            string source = GlobalClass.PostPageRequest(apiUrl + "getQuickReplies.php");

            try
            {
                if (source != "")
                {
                    GlobalClass.getQuickReplies = JsonConvert.DeserializeObject<BraleLio.JSON.GetQuickItems>(source);
                    GlobalClass.StorePrireLixData("pn_getQuickReplies.dat", source, true);
                }
            }
            catch(Exception) { }

            GetUsers();
        }

        /// <summary>
        /// Same three-day cache rule for quick messages, but outside the load chain: nothing runs
        /// after it, and a fresh cache means no background work at all.
        /// </summary>
        public static void GetQuickMessages()
        {
            bool getSource = true; ;
            string fData = GetPrireLixData("pn_getQuickMessages.dat");
            if (fData != "")
            {
                try
                {
                    GlobalClass.getQuickMessages = JsonConvert.DeserializeObject<BraleLio.JSON.GetQuickItems>(fData);
                    DateTime lastSave = Convert.ToDateTime(GetPrireLixData("pn_getQuickMessages.dat", true));
                    if ((DateTime.Now - lastSave).TotalDays <= 3)
                    {
                        getSource = false;
                    }
                }
                catch { }
            }

            if (getSource)
            {
                ThreadPool.QueueUserWorkItem((o) => GetQuickMessagesT());
            }
        }

        /// <summary>
        /// The reply is stored only after it deserializes, so a malformed reply leaves the earlier
        /// cache file untouched.
        /// </summary>
        private static void GetQuickMessagesT()
        {
            string source = GlobalClass.PostPageRequest(apiUrl + "getQuickMessages.php");

            try
            {
                if (source != "")
                {
                    GlobalClass.getQuickMessages = JsonConvert.DeserializeObject<BraleLio.JSON.GetQuickItems>(source);
                    GlobalClass.StorePrireLixData("pn_getQuickMessages.dat", source, true);
                }
            }
            catch(Exception) { }
        }

        /// <summary>
        /// Loads the user list at most every ten minutes; within that window it goes straight to
        /// the photo step unless noPhotos is set. A load 9.5 minutes ago means no reload, while 10
        /// minutes or more queues a background load.
        /// </summary>
        public static void GetUsers()
        {
            bool goCheck = false;
            
            //limit how often this runs - once every 10 minutes
            if (GlobalClass.users == null)
            {
                goCheck = true;
            }
            else
            {
                if ((DateTime.Now - GlobalClass.usersLastLoaded).TotalMinutes >= 10)
                {
                    goCheck = true;
                }
            }

            if (goCheck)
            {
                ThreadPool.QueueUserWorkItem((o) => GetUsersT());
            }
            else
            {
                if (!GlobalClass.noPhotos)
                {
                    GetUserImages();
                }
            }
        }

        /// <summary>
        /// Requests the full user list, deleted users included, and deserializes each entry into a
        /// fresh array. A failed or malformed reply throws before usersLastLoaded is set, so the
        /// next GetUsers call tries again. users then holds either the previous array or a new one
        /// with only some entries filled, depending on where the failure came.
        /// </summary>
        private static void GetUsersT()
        {
            //load all users for this account
            string urlHost = GlobalClass.apiUrl + "getUsers2";
            string[] field = { "includeDeletedUsers" };
            string[] fieldData = { "true" };
            string response = GlobalClass.PostPageRequest(urlHost, field, fieldData);

            try
            {
                BraleLio.JSON.GetUsers getUsers = JsonConvert.DeserializeObject<BraleLio.JSON.GetUsers>(response);
                GlobalClass.users = new BraleLio.JSON.Users[getUsers.users.Count];
                int count = getUsers.users.Count;
                for (int x = 0; x < count; x++)
                {
                    GlobalClass.users[x] = JsonConvert.DeserializeObject<BraleLio.JSON.Users>(getUsers.users[x].ToString());
                }
                GlobalClass.usersLastLoaded = DateTime.Now;
            }
            catch(Exception) { }

            // The photo step runs even after a failed load, using whatever users holds; if that is
            // still null, GetUserImagesT's loop throws and its catch logs the message.
            if (!GlobalClass.noPhotos)
            {
                GetUserImages();
            }
        }

        private static void GetUserImages()
        {
            // All file and network work for photos happens on this ThreadPool thread, not the
            // caller's.
            ThreadPool.QueueUserWorkItem((o) => GetUserImagesT());
        }

        /// <summary>
        /// Keeps one round 64 by 64 photo per user in the cache, named by the user's imageHash.
        /// Users without a hash, or whose hash resolves outside cacheDir, are skipped. The first
        /// exception ends the whole loop, so later users are not processed in that pass.
        /// </summary>
        private static void GetUserImagesT()
        {
            CheckToClearOldUserImages();
            try
            {
                //loop through all users, storing their photo on the device if necessary
                bool redownload;
                DateTime lastImageUpload;
                DateTime lastUploadCheck;
                string savePath;
                string urlHost;

                for (int x = 0; x < GlobalClass.users.Length; x++)
                {
                    redownload = false;

                    //check user record to see if imageHash is not null. If Hash is null, ignore this user...
                    if (GlobalClass.users[x].imageHash != null)
                    {
                        savePath = CachePath(GlobalClass.users[x].imageHash);
                        if (savePath == null)
                        {
                            continue;
                        }
                        Java.IO.File userImgFile = new Java.IO.File(savePath);

                        //Check user record status. If null, the user has never uploaded a photo. Users record could still exist on the device, so try to remove it, if needed...
                        if (GlobalClass.users[x].status != null)
                        {
                            BraleLio.JSON.Status status = JsonConvert.DeserializeObject<BraleLio.JSON.Status>(GlobalClass.users[x].status.ToString());

                            // A status with no lastImageUpload leaves redownload false, and the
                            // else branch below deletes any local copy.
                            if (status.lastImageUpload != null)
                            {
                                lastImageUpload = Convert.ToDateTime(JsonConvert.DeserializeObject<BraleLio.JSON.GetDates>(status.lastImageUpload.ToString()).dateTime);

                                // In this branch lastImageUpload is not compared; the local copy
                                // is refreshed whenever it is missing or more than one day old.
                                if(GlobalClass.users[x].facebookId != null && GlobalClass.users[x].facebookShowPhoto)
                                {
                                    if (userImgFile.Exists())
                                    {
                                        long userModDateTimestamp = userImgFile.LastModified();
                                        // LastModified gives milliseconds since 1970 UTC; adding
                                        // them to unixStartDate and converting to local time
                                        // allows comparison with local DateTime values. A value of
                                        // 86,400,000 lands exactly one day after unixStartDate
                                        // before that conversion.
                                        lastUploadCheck = GlobalClass.unixStartDate.AddMilliseconds(userModDateTimestamp).ToLocalTime();

                                        if(DateTime.Now > lastUploadCheck.AddDays(1))
                                        {
                                            redownload = true;
                                        }
                                    }
                                    else
                                    {
                                        redownload = true;
                                    }
                                }
                                else
                                {
                                    if (userImgFile.Exists())
                                    {
                                        long userModDateTimestamp = userImgFile.LastModified();
                                        lastUploadCheck = GlobalClass.unixStartDate.AddMilliseconds(userModDateTimestamp).ToLocalTime();

                                        // A server upload time later than the file's modification
                                        // time means the photo changed after it was cached.
                                        if (lastImageUpload > lastUploadCheck)
                                        {
                                            redownload = true;
                                        }
                                    }
                                    else
                                    {
                                        redownload = true;
                                    }
                                }
                            }

                            if (redownload)
                            {
                                string imgSource;
                                if(GlobalClass.users[x].facebookId != null && GlobalClass.users[x].facebookShowPhoto)
                                {
                                    // Picture from Facebook's public graph endpoint at 64 by 64
                                    // pixels.
                                    imgSource = facebookImg + GlobalClass.users[x].facebookId + "/picture?width=64&height=64";
                                }
                                else
                                {
                                    // The hash is escaped because it goes into a query string; w,
                                    // h and square carry the same 64 pixel size.
                                    imgSource = GlobalClass.hostsite + "getUserImage.php?hash=" + System.Uri.EscapeDataString(GlobalClass.users[x].imageHash) + "&w=64&h=64&square=true";
                                }

                                // If the download then fails before the file is created, no file
                                // remains, so the next pass treats it as missing and tries again.
                                if (userImgFile.Exists())
                                {
                                    userImgFile.Delete();
                                }
                                DownloadFile(savePath, imgSource);
                            }
                            else //if check fails, check if exists. If so, delete it...
                            {
                                if (status.lastImageUpload == null)
                                {
                                    if (userImgFile.Exists())
                                    {
                                        userImgFile.Delete();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("GetUserImagesT Error - " + e.Message);
            }
        }

        /// <summary>
        /// Runs its deletion once while the preferences keep the flag: the first time
        /// imagesUpdated_circle is false, it sets it and removes every cached user photo.
        /// GetUserImagesT then finds the photos missing and downloads them again through
        /// RoundCorners. The flag is committed before the deletions begin, so a later call does not
        /// repeat them even if this one stops partway.
        /// </summary>
        private static void CheckToClearOldUserImages()
        {
            try
            {
                bool clearOldImages = true;
                // loginContext must be set, or this throws into the catch and nothing is cleared.
                Android.Content.ISharedPreferences prefs = GlobalClass.loginContext.GetSharedPreferences("PNPrefs", FileCreationMode.Private);
                if(prefs.GetBoolean("imagesUpdated_circle", false))
                {
                    clearOldImages = false;
                }

                if(clearOldImages)
                {
                    Android.Content.ISharedPreferencesEditor prefEdit = prefs.Edit();
                    prefEdit.PutBoolean("imagesUpdated_circle", true);
                    prefEdit.Commit();

                    //delete images in users list and reload them
                    for(int y = 0; y < GlobalClass.users.Length; y++)
                    {
                        if (GlobalClass.users[y].imageHash == null)
                        {
                            continue;
                        }
                        string savePath = CachePath(GlobalClass.users[y].imageHash);
                        if (savePath == null)
                        {
                            continue;
                        }
                        Java.IO.File userImgFile = new Java.IO.File(savePath);
                        if (userImgFile.Exists())
                        {
                            userImgFile.Delete();
                        }
                        userImgFile.Dispose();
                        System.Console.WriteLine("CheckToClearOldUserImages - " + savePath);
                    }
                }
            }
            catch(Exception e)
            {
                System.Console.WriteLine("CheckToClearOldUserImages Error - " + e.Message);
            }
        }

        public static void GetUserSounds(string packageName)
        {
            // The three ...SoundUri properties stay null until this thread reaches them, and each
            // is set as soon as its own sound is resolved, downloads included.
            ThreadPool.QueueUserWorkItem((o) => GetUserSoundsT(packageName));
        }

        private static void GetUserSoundsT(string packageName)
        {
            regSoundUri = CheckForSound(GlobalClass.m_regSound, packageName);
            urgSoundUri = CheckForSound(GlobalClass.m_urgSound, packageName);
            repSoundUri = CheckForSound(GlobalClass.m_repSound, packageName);
        }

        /// <summary>
        /// Turns a server sound path into a playable URI. A leading "/", then "accountFiles/", then
        /// "userSounds/" are stripped from the file name. "/accountFiles/userSounds/bell.mp3" thus
        /// gives the file name bell.mp3, while the download still appends
        /// "accountFiles/userSounds/bell.mp3" to cdnsite. The three default names map to raw
        /// resources in the given package; anything else is cached in cacheDir and returned as a
        /// file URI.
        /// </summary>
        private static Android.Net.Uri CheckForSound(string soundLocation, string packageName)
        {
            // This empty URI is what comes back when the name leaves cacheDir or any step throws.
            Android.Net.Uri uri = Android.Net.Uri.Parse("");

            try
            {
                // Substring throws on an empty or null string, and the catch leaves the value
                // unchanged. The same holds for strings shorter than the prefixes tested below:
                // "a.mp3" is too short for the 13-character test.
                if (soundLocation.Substring(0, 1) == "/")
                {
                    soundLocation = soundLocation.Substring(1);
                }
            }
            catch { }

            string soundFilename = soundLocation;
            try
            {
                if (soundFilename.Substring(0, 13) == "accountFiles/")
                {
                    soundFilename = soundFilename.Substring(13);
                }
            }
            catch { }
            try
            {
                if (soundFilename.Substring(0, 11) == "userSounds/")
                {
                    soundFilename = soundFilename.Substring(11);
                }
            }
            catch { }


            try
            {
                //check for default sound
                if (soundFilename == "default_reg.mp3" || soundFilename == "default_rep.mp3" || soundFilename == "default_urg.mp3")
                {
                    string newUri = "android.resource://" + packageName + "/";
                    if (soundFilename == "default_rep.mp3")
                    {
                        newUri += Resource.Raw.default_rep;
                    }
                    else if (soundFilename == "default_urg.mp3")
                    {
                        newUri += Resource.Raw.default_urg;
                    }
                    else
                    {
                        newUri += Resource.Raw.default_reg;
                    }
                    uri = Android.Net.Uri.Parse(newUri);
                }
                else
                {
                    //Build cache file name and location
                    string fileLocation = CachePath(soundFilename);
                    if (fileLocation == null)
                    {
                        return uri;
                    }
                    Java.IO.File f = new Java.IO.File(fileLocation);

                    //Check if sound exists... if not, download it...
                    if (!f.Exists())
                    {
                        DownloadFile(fileLocation, cdnsite + soundLocation);
                    }

                    //Return URI
                    uri = Android.Net.Uri.Parse("file://" + fileLocation);
                }
            }
            catch { }
            return uri;
        }

        /// <summary>
        /// Returns cacheDir joined with fileName, or null when the name would resolve outside
        /// cacheDir. Both paths are made absolute, and the base gets a trailing separator so a
        /// sibling such as cache2 is not taken as inside cache. With cacheDir /data/cache, "a.png"
        /// passes and "../x.png" resolves to /data/x.png and is refused. An empty cacheDir uses the
        /// working directory as the base.
        /// </summary>
        private static string CachePath(string fileName)
        {
            string cachePath = System.IO.Path.Combine(GlobalClass.cacheDir ?? "", fileName);
            string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(GlobalClass.cacheDir) ? "." : GlobalClass.cacheDir);
            string prefix = basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, fileName));
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
            {
                return null;
            }
            return cachePath;
        }

        /// <summary>
        /// Streams the URL's content into fullPath in 1 KB chunks, replacing any existing file,
        /// then passes the file to RoundCorners. Sounds go through RoundCorners too; a file that
        /// does not decode as an image makes it log an error and leaves the bytes as downloaded.
        /// Returns true once both steps have run, or false on a logged download or write error,
        /// after which a partly written file may remain.
        /// </summary>
        private static bool DownloadFile(string fullPath, string url)
        {
            bool t = false;
            try
            {
                using (System.IO.Stream instream = new Java.Net.URL(url).OpenStream())
                {
                    using (var outstream = System.IO.File.Open(fullPath, System.IO.FileMode.Create))
                    {
                        byte[] buffer = new byte[1024];
                        int count;
                        while ((count = instream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            outstream.Write(buffer, 0, count);
                        }

                    }
                    instream.Flush();
                    instream.Close();
                }

                RoundCorners(fullPath);
                t = true;
            }
            catch (Exception e)
            {
                System.Console.WriteLine("DownloadFile Error - " + e.Message);
            }
            return t;
        }

        /// <summary>
        /// Rewrites the image at fullPath as a PNG at quality 100, clipped to a rounded rectangle
        /// whose corner radius is half the width, so a square 64 by 64 photo with radius 32 becomes
        /// a circle. Failures before the file is reopened for writing leave it unchanged; every
        /// failure is logged.
        /// </summary>
        private static void RoundCorners(string fullPath)
        {
            try
            {
                Android.Graphics.Bitmap imagebm = Android.Graphics.BitmapFactory.DecodeFile(fullPath);
                // Integer halving: a 65-pixel width also gives radius 32.
                Android.Graphics.Bitmap roundedBitmap = GetRoundedCornerBitmap(imagebm, imagebm.Width / 2);
                imagebm.Dispose();

                //Set compress format ,qulaity and stream
                using (System.IO.Stream fileStream = new System.IO.FileStream(fullPath, System.IO.FileMode.Create))
                {
                    roundedBitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, fileStream);
                    fileStream.Flush();
                    fileStream.Close();
                }
                roundedBitmap.Dispose();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("RoundCorners Error - " + e.Message);
            }
        }

        /// <summary>
        /// Paints an opaque rounded rectangle the size of the source on a new ARGB canvas. It then
        /// draws the source with SrcIn, which keeps source pixels only where the rectangle was
        /// painted, so the grey colour acts only as a mask and never shows. Returns null if any
        /// step throws.
        /// </summary>
        private static Android.Graphics.Bitmap GetRoundedCornerBitmap(Android.Graphics.Bitmap bitmap, int pixels)
        {
            Android.Graphics.Bitmap output = null;
            try
            {
                output = Android.Graphics.Bitmap.CreateBitmap(bitmap.Width, bitmap.Height, Android.Graphics.Bitmap.Config.Argb8888);
                Android.Graphics.Canvas canvas = new Android.Graphics.Canvas(output);
                Android.Graphics.Color color = new Android.Graphics.Color(66, 66, 66);
                Android.Graphics.Paint paint = new Android.Graphics.Paint();
                Android.Graphics.Rect rect = new Android.Graphics.Rect(0, 0, bitmap.Width, bitmap.Height);
                Android.Graphics.RectF rectF = new Android.Graphics.RectF(rect);
                float roundPx = pixels;

                paint.AntiAlias = true;
                // Clears the new bitmap to fully transparent so everything outside the rounded
                // rectangle stays see-through in the PNG.
                canvas.DrawARGB(0, 0, 0, 0);
                paint.Color = color;
                canvas.DrawRoundRect(rectF, roundPx, roundPx, paint);

                paint.SetXfermode(new Android.Graphics.PorterDuffXfermode(Android.Graphics.PorterDuff.Mode.SrcIn));
                canvas.DrawBitmap(bitmap, rect, rect, paint);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("GetRoundedCornerBitmap Error - " + e.Message);
            }
            return output;
        }

        public static void StorePrireLixData(string fileName, string data)
        {
            GlobalClass.StorePrireLixData(fileName, data, false);
        }

        /// <summary>
        /// Writes data to cacheDir under acctId_userId_fileName: account 12, user 34 and
        /// pn_messageField.dat give 12_34_pn_messageField.dat. With storeDate, the current local
        /// time goes into a companion file with _date appended, which the cache-or-fetch steps read
        /// for freshness. Existing files are overwritten, and every error is swallowed, so a failed
        /// write is silent.
        /// </summary>
        public static void StorePrireLixData(string fileName, string data, bool storeDate)
        {
            try
            {
                string fPath = System.IO.Path.Combine(GlobalClass.cacheDir, GlobalClass.m_acctId.ToString() + "_" + GlobalClass.m_userId.ToString() + "_" + fileName);
                System.IO.File.WriteAllText(fPath, data);

                if (storeDate)
                {
                    fPath += "_date";
                    System.IO.File.WriteAllText(fPath, DateTime.Now.ToString());
                }
            }
            catch { }
        }

        public static string GetPrireLixData(string fileName)
        {
            return GetPrireLixData(fileName, false);
        }

        /// <summary>
        /// Reads back what StorePrireLixData wrote under the same account and user prefix, or its
        /// _date companion when storeDate is true. A missing file or any other error returns an
        /// empty string, which callers treat as no cache.
        /// </summary>
        public static string GetPrireLixData(string fileName, bool storeDate)
        {
            string data = "";
            try
            {
                string fPath = System.IO.Path.Combine(GlobalClass.cacheDir, GlobalClass.m_acctId.ToString() + "_" + GlobalClass.m_userId.ToString() + "_" + fileName);

                if (storeDate)
                {
                    fPath += "_date";
                }

                data = System.IO.File.ReadAllText(fPath);
            }
            catch { }

            return data;
        }

        public static void GetPrireLix(long msgId, bool skipSessionUpdate)
        {
            ThreadPool.QueueUserWorkItem((o) => GetPrireLixT(msgId, skipSessionUpdate));
        }

        /// <summary>
        /// Fetches one message as plain text and caches it under its id, so msgId 987 lands in
        /// acctId_userId_987. Nothing is written when the reply is empty, and the caller is not
        /// told when this finishes.
        /// </summary>
        private static void GetPrireLixT(long msgId, bool skipSessionUpdate)
        {
            try
            {
                List<string> field = new List<string>();
                List<string> fieldData = new List<string>();

                string loc = GlobalClass.apiUrl + "getBraleLio3.php";
                field.Add("msgId");
                fieldData.Add(msgId.ToString());

                //GET NO RICH TEXT
                field.Add("noRichText");
                fieldData.Add("true");

                if (skipSessionUpdate)
                {
                    field.Add("skipSessionUpdate");
                    fieldData.Add("true");
                }

                string response = GlobalClass.PostPageRequest(loc, field, fieldData);

                //Store into cache
                if (response != "")
                {
                    GlobalClass.StorePrireLixData(msgId.ToString(), response);
                }
            }
            catch { }
        }

        public static void GetBraleLio(bool skipSessionUpdate)
        {
            ThreadPool.QueueUserWorkItem((o) => GetBraleLioT(skipSessionUpdate));
        }

        /// <summary>
        /// Asks for just the first record of the Open folder and caches the reply under the name
        /// Open; the skipSessionUpdate field is added only when the flag is true.
        /// </summary>
        private static void GetBraleLioT(bool skipSessionUpdate)
        {
            try
            {
                string folderName = "Open";
                List<string> field = new List<string>();
                List<string> fieldData = new List<string>();

                string loc = GlobalClass.apiUrl + "getBraleLio3.php";
                field.Add("folderName");
                fieldData.Add(folderName);

                //GET NO RICH TEXT
                field.Add("noRichText");
                fieldData.Add("true");
                field.Add("onlyFirstRecord");
                fieldData.Add("true");
                if (skipSessionUpdate)
                {
                    field.Add("skipSessionUpdate");
                    fieldData.Add("true");
                }

                string response = GlobalClass.PostPageRequest(loc, field, fieldData);

                //Store into cache
                if (response != "")
                {
                    GlobalClass.StorePrireLixData(folderName, response);
                }
            }
            catch { }
        }

        /// <summary>
        /// Current local UTC offset in hours: -300 minutes gives -5 and 330 minutes gives 5.5. It
        /// reflects daylight saving at the moment of the call, and is 0 if the lookup throws.
        /// </summary>
        public static double GetTimeZoneOffset()
        {
            double t = 0;
            try
            {
                t = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes / 60;
            }
            catch { }

            return t;
        }

        /// <summary>
        /// Opens the page at url in the installed Facebook app when possible: builds with version
        /// code 3002850 or later get a facewebmodal link wrapping the web address, and older builds
        /// a page link. If the app is missing, GetPackageInfo throws, and the catch opens the web
        /// address instead; the same happens when starting the app link fails.
        /// </summary>
        public static void LaunchFacebook()
        {
            string url = "https://www.facebook.com/example.notes.page";
            try
            {
                var fbPackageInfo = loginContext.PackageManager.GetPackageInfo("com.facebook.katana", 0);

                if (fbPackageInfo.VersionCode >= 3002850)
                {

                    string newUrl = "fb://facewebmodal/f?href=" + url;
                    Intent facebookIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(newUrl));
                    loginContext.StartActivity(facebookIntent);

                }
                else
                {

                    string newUrl = "fb://page/YOUR_FACEBOOK_PAGE_ID";
                    Intent facebookIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(newUrl));
                    loginContext.StartActivity(facebookIntent);

                }
            }
            catch
            {
                Intent facebookIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
                loginContext.StartActivity(facebookIntent);
            }
        }

        /// <summary>
        /// Deletes the file at fullPath if present; a missing file or any error is ignored, and a
        /// non-empty directory stays, since File.Delete removes only empty ones.
        /// </summary>
        public static void KillFile(string fullPath)
        {
            try
            {
                Java.IO.File f = new Java.IO.File(fullPath);
                if (f.Exists())
                {
                    f.Delete();
                }
            }
            catch { }
        }

        public static void SendAndroidGcmId(string gcmId)
        {
            ThreadPool.QueueUserWorkItem((o) => SendAndroidGcmIdT(gcmId));
        }

        /// <summary>
        /// The id is kept in m_gcmId only after the server answers with status OK, so gcmId still
        /// holds the earlier id while registration is pending or after it fails. An empty or
        /// unreadable reply throws into the catch and changes nothing.
        /// </summary>
        private static void SendAndroidGcmIdT(string gcmId)
        {
            try
            {
                string urlHost = GlobalClass.apiUrl + "setAndroidRegId.php";
                String[] field = { "gcmId" };
                String[] fieldData = { gcmId };
                string response = GlobalClass.PostPageRequest(urlHost, field, fieldData);

                BraleLio.JSON.Status s = JsonConvert.DeserializeObject<BraleLio.JSON.Status>(response);
                if (s.status == "OK")
                {
                    GlobalClass.m_gcmId = gcmId;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reports the text on a ThreadPool thread; the reply is not read, and PostPageRequest
        /// swallows any failure.
        /// </summary>
        public static void LogError(string data)
        {
            ThreadPool.QueueUserWorkItem((o) => LogErrorT(data));
        }

        private static void LogErrorT(string data)
        {
            string urlHost = GlobalClass.apiUrl + "logError";
            // Before login completes, the account and user ids are sent along with the text. Each
            // name after the first carries its own "&" because the array overload of
            // PostPageRequest adds no separator.
            if (GlobalClass.loginComplete == true)
            {
                String[] field = { "data" };
                String[] fieldData = { data };
                string response = GlobalClass.PostPageRequest(urlHost, field, fieldData);
            }
            else
            {
                String[] field = { "data", "&accountId", "&userId" };
                String[] fieldData = { data, GlobalClass.acctId.ToString(), GlobalClass.userId.ToString() };
                string response = GlobalClass.PostPageRequest(urlHost, field, fieldData);
            }
        }
    }

}
