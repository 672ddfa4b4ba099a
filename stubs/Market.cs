// Stand-in for a marketplace's seller service, which can't be reached from here. Orders come
// from <src>-orders.txt in the working directory, a line an order: id, subject, quantity, buyer
// e-mail, tab-separated; each delivered note is appended to <src>-delivered.txt.
using System.Collections;
using System.IO;

namespace Api
{
	public class Market : IApi
	{
		private string src;

		public Market( string src )
		{
			this.src = src;
		}

		public string getSrcString()
		{
			return this.src;
		}

		private string[] find( string id )
		{
			foreach( string[] order in this.read() )
			{
				if( order[ 0 ] == id )
				{
					return order;
				}
			}
			return null;
		}

		private ArrayList read()
		{
			ArrayList orders = new ArrayList();
			if( File.Exists( this.src + "-orders.txt" ) )
			{
				foreach( string line in File.ReadAllLines( this.src + "-orders.txt" ) )
				{
					if( line.Trim() != "" )
					{
						orders.Add( line.Split( '\t' ) );
					}
				}
			}
			return orders;
		}

		public ArrayList getOrderList()
		{
			ArrayList list = new ArrayList();
			foreach( string[] order in this.read() )
			{
				structOrderInfo info = new structOrderInfo();
				info.id = order[ 0 ];
				info.subject = order[ 1 ];
				list.Add( info );
			}
			return list;
		}

		public orderInfo getOrderInfo( string id )
		{
			string[] order = this.find( id );
			orderInfo info = new orderInfo();
			if( order != null )
			{
				info.num = int.Parse( order[ 2 ] );
				info.email = order[ 3 ];
			}
			return info;
		}

		public int delivery( string id , string msg )
		{
			if( this.find( id ) == null )
			{
				return 0;
			}
			if( msg.Length > 125 )
			{
				return 3;
			}
			File.AppendAllText( this.src + "-delivered.txt" , id + "\t" + msg + "\n" );
			return 2;
		}
	}
}
