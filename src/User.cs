/*
 * Holds one user's id, display name, status character, login type, list membership, image hash and
 * deleted flag.
 */
using System;

namespace BraleLio
{
	public class User
	{
		Int64 m_id;
		string m_displayName;
		char m_status;
		string m_loginType;
		bool m_onMyUserList;
		string m_imageHash;
		bool m_deleted;

		/// <summary>
		/// Each constructor sets only its own fields. The rest keep their defaults until assigned:
		/// null strings, a '\0' status and false flags.
		/// </summary>
		public User(Int64 id, string displayName)
		{
			m_id = id;
			m_displayName = displayName;
		}

		public User(Int64 id, char status, string loginType)
		{
			m_id = id;
			m_status = status;
			m_loginType = loginType;
		}

		public Int64 id 
		{
			get { return this.m_id; }
			set { m_id = value; }
		}

		public string displayName
		{
			get { return this.m_displayName; }
			set { m_displayName = value; }
		}

		public char status
		{
			get { return this.m_status; }
			set { m_status = value; }
		}

		public string loginType
		{
			get { return this.m_loginType; }
			set { m_loginType = value; }
		}

		public bool onMyUserList
		{
			get { return this.m_onMyUserList; }
			set { m_onMyUserList = value; }
		}

		public bool deleted 
		{
			get { return this.m_deleted; }
			set { m_deleted = value; }
		}

		public string imageHash
		{
			get { return this.m_imageHash; }
			set { m_imageHash = value; }
		}

	}
}
