using System.Collections.Specialized;

namespace JoyLib
{
	/// <summary>
	/// The form fields that Util.getContent posts.
	/// </summary>
	public class HashMap : NameValueCollection
	{
		public void add( string key , string value )
		{
			this.Add( key , value );
		}
	}
}
