/*
 * A WebClient that carries one Attachment, which can be read or replaced through the attachment
 * property.
 */
using System.Net;

namespace BraleLio
{
	internal class FileDownload : WebClient
	{
		private Attachment m_attachment;

		public FileDownload (Attachment attachment)
		{
			m_attachment = attachment;
		}

		public Attachment attachment
		{
			get { return m_attachment; }
			set { m_attachment = value; }
		}
	}
}
