/*
 * Runs the back end against a real data.db. Each test resets the working folder and the tables,
 * writes Market's order file, runs one or more delivery passes of API, and then checks the orders,
 * items, sms_queue and send_email_order tables and the text files the passes write. All tests
 * share the SqliteDb singleton, the process's working directory and those files, so parallel test
 * runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Api;
using JoyHelper;
using JoyLib;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Tests
{
	/// <summary>
	/// The back end as 开始 runs it: delivery passes of API over the Market stand-in, on a real data.db in a
	/// folder of the tests' own, with SMS on, the card URL off, a card store (点卡 or 充值卡,
	/// cards A1 to A3) and a store without cards (代练).
	/// </summary>
	public class BackEndTests
	{
		/// <summary>
		/// Static, so the folder is created once. Every test then runs in it.
		/// </summary>
		private static string folder = Directory.CreateDirectory( Path.Combine( Path.GetTempPath() , "joyhelper-tests" ) ).FullName;
		private SqliteDb db;

		public BackEndTests()
		{
			// This must come before the first SqliteDb.getInstence. The singleton opens "data.db"
			// relative to the working directory, and it does so only on that first call.
			Directory.SetCurrentDirectory( folder );
			// Clears the order, delivered, fetion-sms and debug files, so nothing an earlier test
			// wrote reaches the next one.
			foreach( string file in Directory.GetFiles( folder , "*.txt" ) )
			{
				File.Delete( file );
			}
			this.db = SqliteDb.getInstence();
			this.db.exec( "delete from orders; delete from store; delete from items; delete from sms_queue; delete from send_email_order; delete from config;" );
			// The config rows were just deleted, so schema.sql is run again to put its default
			// settings back before the updates below change some of them.
			this.db.exec( File.ReadAllText( Path.Combine( AppDomain.CurrentDomain.BaseDirectory , "schema.sql" ) ) );
			// Store 1's keywords are joined with CR LF (char 13, 10), which gives the two keywords
			// 点卡 and 充值卡. Store 2 has an empty goodsTpl and sendEmail '0'.
			this.db.exec( "update config set value='1' where name='smsEnable'; update config set value='0' where name='enableCardUrl';" +
				"insert into store ( id , name , keywords , api , sendEmail , headerTpl , goodsTpl ) values ( 1 , '游戏点卡' , '点卡' || char( 13 , 10 ) || '充值卡' , '在线卡密' , '1' , '感谢购买' , '卡号：{数据1} 密码：{数据2}' ) , ( 2 , '代练' , '代练' , '人工' , '0' , '请加QQ联系' , '' );" +
				"insert into items ( store_id , number , pwd ) values ( 1 , 'A1' , 'p1' ) , ( 1 , 'A2' , 'p2' ) , ( 1 , 'A3' , 'p3' );" );
		}

		/// <summary>
		/// Market reads the file anew on each call, so the whole file is rewritten before each
		/// pass.
		/// </summary>
		private void pass( string orders )
		{
			File.WriteAllText( "taobao-orders.txt" , orders );
			new API( new Market( "taobao" ) ).start();
		}

		/// <summary>
		/// Returns only the first column of each row, as text. The reader is disposed so the shared
		/// connection is free for the next command.
		/// </summary>
		private List<string> rows( string sql )
		{
			List<string> list = new List<string>();
			using( SQLiteDataReader rs = this.db.query( sql ) )
			{
				while( rs.Read() )
				{
					list.Add( rs[ 0 ].ToString() );
				}
			}
			return list;
		}

		[Fact]
		public void newOrderIsRecordedAndAnnouncedOnce()
		{
			this.pass( "T1\t手机壳\t1\tb1@example.com\n" );
			// The second pass sees the same order again. The asserts show it adds no second row
			// and no second SMS.
			this.pass( "T1\t手机壳\t1\tb1@example.com\n" );
			Assert.Equal( new[] { "T1|1|手机壳" } , this.rows( "select order_id || '|' || src || '|' || subject from orders" ) );
			Assert.Equal( new[] { "淘宝订单：T1【手机壳】买家已付款，等待处理" } , this.rows( "select msg from sms_queue" ) );
		}

		[Fact]
		public void subjectIsMatchedByAnyKeywordElseIgnored()
		{
			this.pass( "T1\t充值卡50元\t1\tb1@example.com\nT2\t代练一级\t1\tb2@example.com\nT3\t手机壳\t1\tb3@example.com\n" );
			// T3 matches no keyword, so it gets no delivery line. T2 comes from store 2, whose
			// empty goodsTpl leaves only the header and a trailing space.
			Assert.Equal( new[] { "T1 99" , "T2 99" , "T3 98" } , this.rows( "select order_id || ' ' || status from orders order by id" ) );
			Assert.Equal( new[] { "T1\t感谢购买 卡号：A1 密码：p1 " , "T2\t请加QQ联系 " } , File.ReadAllLines( "taobao-delivered.txt" ) );
		}

		[Fact]
		public void orderedCardsAreDeliveredOldestFirstAndMarkedUsed()
		{
			// A quantity of 2 takes A1 and A2, the lowest ids, and leaves A3 unused with an empty
			// order_id.
			this.pass( "T1\t游戏点卡\t2\tb1@example.com\n" );
			Assert.Equal( new[] { "T1\t感谢购买 卡号：A1 密码：p1 卡号：A2 密码：p2 " } , File.ReadAllLines( "taobao-delivered.txt" ) );
			Assert.Equal( new[] { "淘宝:T1" , "淘宝:T1" , "" } , this.rows( "select order_id from items order by id" ) );
			Assert.Equal( new[] { "99|感谢购买 卡号：A1 密码：p1 卡号：A2 密码：p2 |1" } , this.rows( "select status || '|' || message || '|' || ( finish_time <> '' ) from orders" ) );
		}

		[Fact]
		public void shortageHoldsTheOrderAndLeavesCardsFreeUntilRestocked()
		{
			// 4 are ordered but only 3 cards exist. None is claimed and nothing is delivered.
			this.pass( "T1\t游戏点卡\t4\tb1@example.com\n" );
			Assert.Equal( new[] { "1|库存不足！本次订单数量：4" } , this.rows( "select status || '|' || message from orders" ) );
			Assert.Equal( new[] { "" , "" , "" } , this.rows( "select order_id from items" ) );
			Assert.Contains( "库存不足以完成发货！淘宝订单：T1【游戏点卡】，种类【游戏点卡】，本次订单数量：4" , this.rows( "select msg from sms_queue" ) );
			Assert.False( File.Exists( "taobao-delivered.txt" ) );

			this.db.exec( "insert into items ( store_id , number , pwd ) values ( 1 , 'A4' , 'p4' )" );
			// After A4 is added there are 4 cards, so the same held order goes through on the next
			// pass.
			this.pass( "T1\t游戏点卡\t4\tb1@example.com\n" );
			Assert.Equal( new[] { "99" } , this.rows( "select status from orders" ) );
		}

		[Fact]
		public void refusedDeliveryKeepsTheOrderAndSaysWhy()
		{
			// hex of 70 zero bytes gives 140 characters. Keeping the first 130 makes a header
			// longer than the 125 that Market.delivery accepts, so it returns 3.
			this.db.exec( "update store set headerTpl = substr( hex( zeroblob( 70 ) ) , 1 , 130 ) where id = 2" );
			this.pass( "T1\t代练\t1\tb1@example.com\nT2\t代练\t1\tb2@example.com\n" );
			// T2 is gone from the order file, so Market.find fails for it and delivery returns 0.
			// That is why the fourth message is the plain 发货失败！ text.
			this.pass( "T1\t代练\t1\tb1@example.com\n" );
			Assert.Equal( new[] { "T1 1" , "T2 1" } , this.rows( "select order_id || ' ' || status from orders order by id" ) );
			string tooLong = "发货失败！备注最多不能超过125个字";
			// The query compares each message from its sixth character on, which drops the five
			// characters before the order id.
			Assert.Equal( new[] { "T1【代练】" + tooLong , "T2【代练】" + tooLong , "T1【代练】" + tooLong , "T2【代练】发货失败！" } ,
				this.rows( "select substr( msg , 6 ) from sms_queue where msg like '%发货失败%' order by id" ) );
		}

		[Fact]
		public void noteGoesToCardStoreOverTlsElseThePlainNoteIsDelivered()
		{
			this.db.exec( "update config set value='1' where name='enableCardUrl'" );
			TcpListener proxy = new TcpListener( IPAddress.Loopback , 0 );
			proxy.Start();
			// Every WebRequest now goes through this local listener. It reads just the first
			// request line and closes, so the HTTPS call cannot complete.
			WebRequest.DefaultWebProxy = new WebProxy( "http://127.0.0.1:" + ( ( IPEndPoint ) proxy.LocalEndpoint ).Port );
			string request = "";
			Thread listen = new Thread( () => { using( TcpClient client = proxy.AcceptTcpClient() ) { request = new StreamReader( client.GetStream() ).ReadLine(); } } );
			listen.Start();
			this.pass( "T1\t代练\t1\tb1@example.com\n" );
			listen.Join();
			proxy.Stop();
			// The first line shows that the call went out as a CONNECT to port 443.
			Assert.StartsWith( "CONNECT api.cardshop.example:443 " , request );
			Assert.Equal( new[] { "T1\t请加QQ联系 " } , File.ReadAllLines( "taobao-delivered.txt" ) );
		}

		[Fact]
		public void buyerCopyIsQueuedEscapedForStoresThatSendEmail()
		{
			// 'a<b&c' checks the HTML escaping: it must come out as a&lt;b&amp;c.
			this.db.exec( "update items set pwd = 'a<b&c' where id = 1" );
			this.pass( "T1\t游戏点卡\t1\tb1@example.com\nT2\t代练\t1\tb2@example.com\n" );
			// Store 2 has sendEmail '0', so only T1's buyer gets a row.
			Assert.Equal( new[] { "b1@example.com" } , this.rows( "select [to] from send_email_order" ) );
			Assert.Contains( "游戏点卡(淘宝订单号：T1)" , this.rows( "select subject from send_email_order" )[ 0 ] );
			Assert.Contains( "感谢购买 卡号：A1 密码：a&lt;b&amp;c" , this.rows( "select htmlContent from send_email_order" )[ 0 ] );
		}

		[Fact]
		public void lowStockAlertStartsAtTheLimit()
		{
			this.db.exec( "update config set value='1' where name='smsStoreNumLimit'" );
			// With a limit of 1, one sale leaves 2 cards, so no alert is sent.
			this.pass( "T1\t游戏点卡\t1\tb1@example.com\n" );
			Assert.Empty( this.rows( "select msg from sms_queue where msg like '%库存已经不足%'" ) );
			// T1 is already handled. T2 takes A2 and leaves 1 card, which equals the limit, so
			// exactly one alert is sent. Store 2 holds no cards and adds none.
			this.pass( "T1\t游戏点卡\t1\tb1@example.com\nT2\t游戏点卡\t1\tb2@example.com\nT3\t代练\t1\tb3@example.com\n" );
			Assert.Equal( new[] { "【游戏点卡】库存已经不足1，请尽快补货，当前数量为：1" } , this.rows( "select msg from sms_queue where msg like '%库存已经不足%'" ) );
		}

		[Fact]
		public void queuedSmsIsSentToTheAccountAndDeleted()
		{
			// Both values are non-empty, so Login in the FetionSDK class succeeds.
			this.db.exec( "update config set value='13800000000' where name='fetionAccount'; update config set value='secret' where name='fetionPwd'" );
			new API( new Market( "taobao" ) ).sendSMS( "测试短信" );
			Thread queue = new Thread( new SMSQueue().start );
			queue.Start();
			// Polls up to 100 times at 100 ms, about 10 seconds, until the queue is empty.
			for( int i = 0 ; i < 100 && this.rows( "select msg from sms_queue" ).Count > 0 ; i ++ )
			{
				Thread.Sleep( 100 );
			}
			// SMSQueue.start runs without end, so the thread is stopped here.
			queue.Abort();
			Assert.Empty( this.rows( "select msg from sms_queue" ) );
			Assert.Equal( new[] { "13800000000\t测试短信" } , File.ReadAllLines( "fetion-sms.txt" ) );
		}

		[Fact]
		public void nothingIsQueuedWhileSmsIsOff()
		{
			// Turning SMS off keeps even a new order's notice out of the queue.
			this.db.exec( "update config set value='0' where name='smsEnable'" );
			this.pass( "T1\t手机壳\t1\tb1@example.com\n" );
			Assert.Empty( this.rows( "select msg from sms_queue" ) );
		}

		[Fact]
		public void orderGridShowsTheOrdersTable()
		{
			this.db.exec( "insert into orders ( order_id , src , subject , status ) values ( 'T1' , 1 , '手机壳' , 98 ) , ( 'T2' , 1 , '代练' , 99 )" );
			MainWin.getInstence().freshOrderList();
			DataGridView grid = MainWin.getInstence().Controls.OfType<DataGridView>().Single();
			// freshOrderList sorts by id descending, so T2, inserted second, is listed first.
			Assert.Equal( new[] { "T2" , "T1" } , grid.Rows.Cast<DataGridViewRow>().Select( row => row.Cells[ "order_id" ].Value.ToString() ) );
		}
	}
}
