/*
 * Holds ten boolean flags with no logic: five with the Reg prefix and five with the Urg prefix,
 * each covering Online, Offline, Idle, Dnd and Replies.
 */
namespace BraleLio
{
    class NotificationSettings
    {
        public bool notifyRegOnline { get; set; }
        public bool notifyRegOffline { get; set; }
        public bool notifyRegIdle { get; set; }
        public bool notifyRegDnd { get; set; }
        public bool notifyRegReplies { get; set; }

        /// <summary>
        /// Mirrors the five Reg flags one for one; every flag is false until it is set.
        /// </summary>
        public bool notifyUrgOnline { get; set; }
        public bool notifyUrgOffline { get; set; }
        public bool notifyUrgIdle { get; set; }
        public bool notifyUrgDnd { get; set; }
        public bool notifyUrgReplies { get; set; }
    }
}
