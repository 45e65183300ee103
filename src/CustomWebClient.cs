/*
 * A WebClient that attaches the given CookieContainer to every request, so cookies persist across
 * its calls.
 */
using System;
using System.Net;

namespace BraleLio
{
	public class CustomWebClient : WebClient
	{
		private CookieContainer _cookies;
		public CustomWebClient (CookieContainer cookies)
		{
			_cookies = cookies;
		}

		protected override WebRequest GetWebRequest (Uri address)
		{
			HttpWebRequest request = (HttpWebRequest)base.GetWebRequest (address);
			request.CookieContainer = _cookies;
			return request;
		}
	}
}
