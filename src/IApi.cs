using System.Collections;

namespace Api
{
	public struct structOrderInfo
	{
		public string id;
		public string subject;
	}

	public struct orderInfo
	{
		public int num;
		public string email;
	}

	/// <summary>
	/// A marketplace's seller service: its paid orders, an order's quantity and buyer, and the
	/// delivery of a note (2 delivered, 1 buyer can't receive, 3 note too long, 0 failed).
	/// </summary>
	public interface IApi
	{
		string getSrcString();
		ArrayList getOrderList();
		orderInfo getOrderInfo( string id );
		int delivery( string id , string msg );
	}
}
