/*
 * Polls one marketplace through an IApi instance and moves each paid order through a local SQLite
 * workflow. start first records any order not yet in the orders table with status 0. It then works
 * through every row for this source with status below 98: getStoreInfoBySubject picks a store by
 * keyword, card stores reserve unused items rows, and the composed text goes to IApi.delivery. The
 * result code sets status 99 (delivered), 98 (ignored) or 1 (failed, retried on the next run).
 * Email and SMS notices are not sent here; they are inserted into queue tables.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data.SQLite;
using Api;
using JoyLib;
using System.Text.RegularExpressions;

namespace JoyHelper
{
	/// <summary>
	/// Settings of one store row as read by getStoreInfoBySubject; success is false and the other
	/// fields keep their defaults when no store keyword matched the subject.
	/// </summary>
	internal struct structStoreInfo
	{
		public bool success;
		public string id;
		public string name;
		public string api;
		public string keywords;
		public bool isAutoPutOn ;
		public bool isSendEmail ;
		public string headerTpl;
		public string goodsTpl;
	};

	class API
	{
		/// <summary>
		/// Numeric source code from srcMap, written into the src column so several marketplaces
		/// share the orders table.
		/// </summary>
		private int src;
		private Dictionary<string, int> srcMap;
		private Dictionary<string, string> srcNameMap;
		private IApi apiInstence;
		private string srcName = "";
		private Conf conf;
		private SqliteDb db ;

		/// <summary>
		/// The instance's source string must be one of the four keys below; any other value makes
		/// the dictionary lookup throw KeyNotFoundException.
		/// </summary>
		public API( IApi instence )
		{
			this.srcMap = new Dictionary<string, int>();
			this.srcMap[ "taobao" ] = 1;
			this.srcMap[ "paipai" ] = 2;
			this.srcMap[ "youa" ] = 3;
			this.srcMap[ "eachnet" ] = 4;
			this.srcNameMap = new Dictionary<string, string>();
			this.srcNameMap ["taobao"] = "淘宝" ;
			this.srcNameMap ["paipai"] = "拍拍" ;
			this.srcNameMap ["youa"] = "有啊" ;
			this.srcNameMap["eachnet"] = "易趣";
			this.src = srcMap[ instence.getSrcString() ];
			this.srcName = this.srcNameMap [ instence.getSrcString() ] ;
			this.apiInstence = instence;
			this.conf = Conf.getInstence();
			this.db = SqliteDb.getInstence();
		}

		public void start()
		{
			ArrayList orderList;
			Api.structOrderInfo orderInfo ;
			Api.orderInfo tradeInfo ;
			structStoreInfo storeInfo ;
			bool virtualCardType;
			try{
				MainWin.setStatus( "正在获取订单..." );
				orderList = apiInstence.getOrderList ();
				MainWin.setStatus( "获取订单完成，对订单进行处理..." );
				string sql = "";
				string cardIdList = "";
				string content;
				string number;
				string pwd;
				string cardId ;
				string message = "";
				string msgtxt = "";
				int resultId;
				// This first pass only registers new orders; the lookup on order_id and src keeps
				// a later poll from inserting the same order twice, so the new-order SMS is queued
				// once.
				for( int i = 0 ; i < orderList.Count ; i ++ )
				{
					orderInfo = ( Api.structOrderInfo ) orderList[ i ] ;
					MainWin.setStatus( "对订单进行处理，正在处理处单：" + orderInfo.id );
					sql = "select * from orders where order_id='" + sqlText( orderInfo.id ) + "' and src='" + this.src + "'";
					SQLiteDataReader rs = db.query( sql );
					if( rs.Read() == false )
					{
						sql = "insert into orders ( order_id , src , subject , status ) values ( '" + sqlText( orderInfo.id ) + "' ,'" + this.src + "' ,'" + sqlText( orderInfo.subject ) + "' , 0 )";
						if( conf.get( "smsOrderList" ) == "1" )
						{
							sendSMS( this.srcName + "订单：" + orderInfo.id + "【" + orderInfo.subject + "】买家已付款，等待处理" );
						}
						db.exec( sql );
					}
					rs.Close();
				}

				// Rows with status 0 (new) and 1 (earlier failure or short stock) are picked up
				// again on every call; 98 and 99 are final.
				sql = "select * from orders where src='" + this.src + "' and status < 98 order by id asc ";

				SQLiteDataReader rsWait = db.query( sql );
				while ( rsWait.Read() )
				{
					content = "";
					cardIdList = "";
					message = "";
					orderInfo = new Api.structOrderInfo();
					orderInfo.id = rsWait[ "order_id" ].ToString();
					orderInfo.subject = rsWait[ "subject" ].ToString() ;
					MainWin.setStatus( "对订单进行处理，正在处理处单：" + orderInfo.id + "，正在对其进行关键字匹配..." );
					storeInfo = getStoreInfoBySubject( orderInfo.subject );

					// With no keyword match the order is marked ignored, so it drops out of the
					// status < 98 set and is never retried.
					if( ! storeInfo.success )
					{
						sql = "update orders set status=98 where order_id='" + sqlText( orderInfo.id ) + "' ";
						db.exec( sql );
						MainWin.setStatus( "对订单进行处理，正在处理处单：" + orderInfo.id + "，状态设置为“忽略”" );
						continue;
					}
					else
					{
						sql = "update orders set status=0 where order_id='" + sqlText( orderInfo.id ) + "' ";
						MainWin.setStatus( "对订单进行处理，正在处理处单：" + orderInfo.id + "，状态设置为“待发货”" );
						db.exec( sql );

						tradeInfo = apiInstence.getOrderInfo( orderInfo.id );

						if( storeInfo.api == "在线卡密" )
						{
							virtualCardType = true ;
							// Takes the oldest unassigned items of this store (empty order_id), up
							// to the ordered quantity; they are tagged as used only after a
							// successful delivery.
							sql = "select * from items where store_id = '" + storeInfo.id + "' and order_id='' order by [id] asc limit " + tradeInfo.num.ToString() ;
							SQLiteDataReader itemsRs = db.query( sql );

							int num = 0 ;
							while( itemsRs.Read() )
							{
								cardId = itemsRs[ "id" ].ToString();
								number = itemsRs[ "number" ].ToString();
								pwd = itemsRs[ "pwd" ].ToString();
								content += storeInfo.goodsTpl.Replace( "{数据1}" , number ).Replace( "{数据2}" , pwd ) + "\r\n";
								cardIdList += ",'"+ cardId + "'";
								num ++;
							}
							itemsRs.Close();
							// Example: ids 5 and 7 build ",'5','7'", which trims to "'5','7'" for
							// the later in ( ... ) clause.
							cardIdList = cardIdList.Trim(',');
							// Example: 3 ordered but only 2 free rows gives num 2, so the order
							// gets status 1 with a stock message, and nothing is delivered or
							// reserved.
							if( num < tradeInfo.num )
							{
								MainWin.setStatus( "对订单进行处理，正在处理处单：" + orderInfo.id + "，发货失败，仓库不足！" );
								if( conf.get( "smsStore" ) == "1" )
								{
									sendSMS( "库存不足以完成发货！" + this.srcName + "订单：" + orderInfo.id  + "【" + orderInfo.subject + "】，种类【" + storeInfo.name + "】，本次订单数量：" + tradeInfo.num.ToString() );
								}
								sql = "update orders set status=1, message='库存不足！本次订单数量：" + tradeInfo.num.ToString() + "' where order_id='" + sqlText( orderInfo.id ) + "'";
								db.exec( sql );
								continue;
							}
						}
						else{
							virtualCardType = false ;
							content = "" ;
						}
						content = storeInfo.headerTpl + "\r\n" + content;
						MainWin.setStatus( "对订单进行处理，正在处理处单：" + orderInfo.id + "，正在进行发货处理..." );
						// Collapses each run of CR/LF into one space, so "header\r\n\r\ncard"
						// becomes "header card"; this flattened text is what gets delivered,
						// stored and emailed.
						content = Regex.Replace( content , @"[\r\n]+" , " " ) ;
						// Unless the setting is "0", the content is posted to a remote service and
						// its reply becomes the delivery text; an empty reply falls back to the
						// local content.
						if( this.conf.get( "enableCardUrl" ) != "0" )
						{
							HashMap data = new HashMap();
							data.add( "msg" , content ) ;
							msgtxt = Util.getContent( "https://api.cardshop.example/freeCardStore.php" , data ) ;
							if( string.IsNullOrEmpty( msgtxt ) )
							{
								msgtxt = content ;
							}
						}
						else
						{
							msgtxt = content ;
						}

						if( ! string.IsNullOrEmpty( msgtxt ) )
						{
							resultId = apiInstence.delivery( orderInfo.id , msgtxt );
						}else{
							// -1 matches no listed case, so it takes the default failure branch.
							resultId = -1 ;
						}

						switch( resultId )
						{
							case 2://发货成功
								if( virtualCardType )
								{
									// Tagging the reserved cards with the source name and order id
									// removes them from the free pool that the queries here
									// select.
									sql = "update items set order_id='" + sqlText( this.srcName + ":" + orderInfo.id ) + "' where id in ( " + cardIdList + " ) ";
									db.exec( sql );
									DateTime now = DateTime.Now;
									sql = "update orders set status=99 , message='" + content.Replace( "'" , "''" ) + "' , finish_time='" + now.ToLongDateString() + " " + now.ToLongTimeString() + "' where order_id='" + sqlText( orderInfo.id ) + "' ";
								}else{
									sql = "update orders set status=99 where order_id='" + sqlText( orderInfo.id ) + "' ";
								}

								db.exec( sql );
								if( storeInfo.isSendEmail )
								{
									sendEmail( tradeInfo.email , orderInfo.subject + "(" + this.srcName + "订单号：" + orderInfo.id + ")" , content );
								}
								if( conf.get( "smsSuccessSend" ) == "1" )
								{
									sendSMS( this.srcName + "订单：" + orderInfo.id + "【" + orderInfo.subject + "】订单发货成功！" );
								}
								if( conf.get( "smsStore" ) == "1" && virtualCardType )
								{
									// For a card store, the alert fires when free cards are at or below
									// smsStoreNumLimit; with a limit of 5 and 5 left, it is sent.
									sql = "select count(*) as num from items where store_id = '" + storeInfo.id + "' and order_id = '' ";
									SQLiteDataReader count = db.query( sql ) ;
									count.Read();
									int num = Convert.ToInt32( count["num"].ToString() );
									count.Close();
									if( num <= Convert.ToInt32( conf.get( "smsStoreNumLimit" ) ) )
									{
										sendSMS( "【" + storeInfo.name + "】库存已经不足" + conf.get( "smsStoreNumLimit" ) + "，请尽快补货，当前数量为：" + num );
									}
								}
								break;

							case 1://对方帐号不是淘宝会员
								sql = "update orders set status=98 where order_id='" + sqlText( orderInfo.id ) + "' ";
								db.exec( sql );
								break;
							// The fallthrough message explains the failure in the SMS; it is
							// cleared for each order, so other results send none.
							case 3:
								message = "备注最多不能超过125个字";
								goto default;
							case 0:
								message = "" ;
								goto default;

							default://发送失败				
								if( conf.get( "smsFailedSend" ) == "1" )
								{
									sendSMS( this.srcName + "订单：" + orderInfo.id + "【" + orderInfo.subject + "】发货失败！" + message );
								}
								// Status 1 keeps the order in the retry set, so delivery is
								// attempted again on the next call to start.
								sql = "update orders set status=1 where order_id='" + sqlText( orderInfo.id ) + "' ";
								db.exec( sql );
								break;

						}
					}
				}
				rsWait.Close();
			}
			catch( Exception ex )
			{
				throw ex;
			}
			// Runs only when no exception escaped; a failure above skips the status text and the
			// list refresh.
			MainWin.setStatus( "等待下一次检查请求..." );
			MainWin.getInstence().freshOrderList();
		}




		/// <summary>
		/// Scans the store table in reader order and returns the first store whose keyword list has
		/// an entry contained in the subject; keywords are one per CRLF-separated line, and blank
		/// lines are dropped. Example: keywords "QQ\r\nGame" match the subject "QQ card 10".
		/// </summary>
		private structStoreInfo getStoreInfoBySubject( string subject )
		{
			int i ;
			string sql;
			structStoreInfo storeInfo ;
			string[] array;

			storeInfo = new structStoreInfo();
			sql = "select * from store";
			SQLiteDataReader rs = db.query( sql );

			storeInfo.success = false;
			while( rs.Read() )
			{
				string keywords = rs[ "keywords" ].ToString();
				array = keywords.Split( new string[] { "\r\n" } , StringSplitOptions.RemoveEmptyEntries );
				for( i = 0 ; i < array.Length ; i ++ )
				{
					if( subject.IndexOf( array[ i ] ) != -1 )
					{
						storeInfo.success = true;
						storeInfo.api = rs[ "api" ].ToString();
						storeInfo.id = rs[ "id" ].ToString();
						storeInfo.keywords = rs[ "keywords" ].ToString();
						storeInfo.name = rs[ "name" ].ToString();
						storeInfo.isAutoPutOn = rs[ "autoPutOn" ].ToString() == "1" ;
						storeInfo.isSendEmail = rs[ "sendEmail" ].ToString() == "1" ;
						storeInfo.headerTpl = rs[ "headerTpl" ].ToString() ;
						storeInfo.goodsTpl = rs[ "goodsTpl" ].ToString();
						rs.Close();
						return storeInfo;
					}
				}
			}
			rs.Close();
			return storeInfo;
		}


		/// <summary>
		/// Builds an HTML body and queues it in send_email_order rather than sending it; single
		/// quotes are doubled just before the insert so each value stays inside its SQL literal.
		/// </summary>
		public void sendEmail( string mailTo , string subject , string htmlContent )
		{
			// Encoding comes before the <br /> replacement so the inserted tags are not escaped.
			htmlContent = Util.HtmlSpecialCharsEncode( htmlContent );
			htmlContent = Regex.Replace( htmlContent , @"[\r\n]+" , "<br />" );
			htmlContent = "<p>订单：【<b>" + this.srcName + ":" + subject + "</b>】 发货信息如下：</p><p>"+htmlContent+"</p><p align=\"right\">该信息由自动发货软件<a href=\"http://www.cardshop.example\" target=\"_blank\">醉梦助手(JoyHelper)</a>发送。</p><iframe src=\"Http://ad.cardshop.example/index.php?a=mail\" style=\"width:100%;height:100px;\" frameborder=\"0\"></iframe>" ;
			subject = "【自动发货】" + subject + " -- 本消息由“醉梦助手”自动发送";

			mailTo = mailTo.Replace( "'" , "''" );
			subject = subject.Replace( "'" , "''" );
			htmlContent = htmlContent.Replace( "'" , "''" );
			string sql = "insert into send_email_order ( subject , htmlContent , [to] ) values( '" + subject + "','" + htmlContent + "','" + mailTo + "')";
			db.exec( sql );
		}
		/// <summary>
		/// Maps null to an empty string and doubles single quotes, e.g. O'Neil becomes O''Neil, for
		/// the quoted literals built above.
		/// </summary>
		private static string sqlText( string value )
		{
			return ( value ?? "" ).Replace( "'" , "''" );
		}
		/// <summary>
		/// Queues the text only while smsEnable is "1"; otherwise the message is dropped, not
		/// deferred.
		/// </summary>
		public void sendSMS( string msg )
		{
			if( conf.get( "smsEnable" ) != "1" )
			{
				return ;
			}
			msg = msg.Replace( "'" , "''" );
			string sql = "insert into sms_queue ( msg ) values( '" + msg + "' )" ;
			db.exec( sql );
		}
	}
}
