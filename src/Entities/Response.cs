/*
 * Read-only pairing of a decoded reply body with the cookies the server returned, as built by
 * Requester.GetResult.
 */
using System.Net;

namespace drarinex.shared.Entities
{
	public class Response
	{
		private string result;
		private CookieCollection cookies;
		public Response (string result, CookieCollection cookies)
		{
			this.result = result;
			this.cookies = cookies;
		}
		public string Result 
		{
			get {return result;}
		}
		public CookieCollection Cookies
		{
			get {return cookies;}
		}
	}
}
