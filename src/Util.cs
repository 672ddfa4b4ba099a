using System;
using System.IO;
using System.Net;
using System.Text;

namespace JoyLib
{
	public class Util
	{
		/// <summary>
		/// Posts the fields form-encoded in UTF-8 and returns the reply's body, or "" when the
		/// request fails.
		/// </summary>
		public static string getContent( string url , HashMap data )
		{
			try
			{
				using( WebClient client = new WebClient() )
				{
					return Encoding.UTF8.GetString( client.UploadValues( url , data ) );
				}
			}
			catch( WebException )
			{
				return "";
			}
		}

		/// <summary>
		/// Encodes &amp; &lt; &gt; and " as PHP's htmlspecialchars does.
		/// </summary>
		public static string HtmlSpecialCharsEncode( string s )
		{
			return s.Replace( "&" , "&amp;" ).Replace( "<" , "&lt;" ).Replace( ">" , "&gt;" ).Replace( "\"" , "&quot;" );
		}

		public static void sendDebugMsg( string msg )
		{
			File.AppendAllText( "debug.log" , DateTime.Now.ToString() + " " + msg + "\r\n" );
		}
	}
}
