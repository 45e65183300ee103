/*
 * Holds one file attachment: its id, name, hash, stored file name and cdn flag. The image bitmap
 * and extension are not set by the constructor and stay unset until assigned.
 */
using System;
using Android.Graphics;

namespace BraleLio
{
	public class Attachment
	{
		Int64 m_id;
		public Bitmap image { get; set; }
		string m_name;
		public string extension { get; set; }
		string m_hash;
		string m_savedAs;
		bool m_cdn;

		public Attachment(Int64 id, string name, string hash, string savedAs, bool cdn)
		{
			m_id = id;
			m_name = name;
			m_hash = hash;
			m_savedAs = savedAs;
			m_cdn = cdn;
			// An empty savedAs falls back to the name, so savedAs is empty only when the name is
			// also empty. A null savedAs is kept as given.
			if (m_savedAs == "")
				m_savedAs = m_name;
		}

		public Int64 id 
		{
			get { return this.m_id; }
			set { m_id = value; }
		}

		public string name
		{
			get { return this.m_name; }
			set { m_name = value; }
		}

		public string hash
		{
			get { return this.m_hash; }
			set { m_hash = value; }
		}

		public string savedAs
		{
			get { return this.m_savedAs; }
			set { m_savedAs = value; }
		}

		public bool cdn
		{
			get { return this.m_cdn; }
			set { m_cdn = value; }
		}
	}
}
