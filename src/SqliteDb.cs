using System;
using System.Data.SQLite;
using System.IO;

namespace JoyLib
{
	/// <summary>
	/// One connection to data.db in the working directory, shared by every thread; the tables
	/// and default settings of schema.sql are created when missing.
	/// </summary>
	public class SqliteDb
	{
		private static SqliteDb instence;
		private SQLiteConnection conn;

		private SqliteDb()
		{
			this.conn = new SQLiteConnection( "Data Source=data.db" );
			this.conn.Open();
			this.exec( File.ReadAllText( Path.Combine( AppDomain.CurrentDomain.BaseDirectory , "schema.sql" ) ) );
		}

		public static SqliteDb getInstence()
		{
			lock( typeof( SqliteDb ) )
			{
				if( instence == null )
				{
					instence = new SqliteDb();
				}
				return instence;
			}
		}

		public SQLiteDataReader query( string sql )
		{
			return new SQLiteCommand( sql , this.conn ).ExecuteReader();
		}

		public int exec( string sql )
		{
			using( SQLiteCommand cmd = new SQLiteCommand( sql , this.conn ) )
			{
				return cmd.ExecuteNonQuery();
			}
		}
	}
}
