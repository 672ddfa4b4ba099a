using System.Data.SQLite;

namespace JoyLib
{
	/// <summary>
	/// The settings of the config table, read anew on each call; "" for a name it lacks.
	/// </summary>
	public class Conf
	{
		private static Conf instence = new Conf();

		public static Conf getInstence()
		{
			return instence;
		}

		public string get( string name )
		{
			using( SQLiteDataReader rs = SqliteDb.getInstence().query( "select * from config" ) )
			{
				while( rs.Read() )
				{
					if( rs[ "name" ].ToString() == name )
					{
						return rs[ "value" ].ToString();
					}
				}
			}
			return "";
		}
	}
}
