/*
 * Runs an endless background loop that sends the rows API.sendSMS queued in sms_queue. While
 * smsEnable is "1", start reads the table every 30 seconds, passes each message to send and
 * deletes the row only on success, so failed messages stay for the next pass. send logs on lazily
 * and then waits until the status-change handler sets the shared isLogon flag.
 */
using System;
using JoyLib;
using System.Data.SQLite;
using System.Threading;
using System.Windows.Forms;


namespace JoyHelper
{
	class SMSQueue
	{
		/// <summary>
		/// Shared by all instances; only the first constructor creates it and binds the handlers.
		/// </summary>
		static NullStudio.Fetion_SDK.FetionSDK sdk = null;
		private Conf conf;
		private static bool isLogon;

		public SMSQueue()
		{
			this.conf = Conf.getInstence();

			if( sdk == null )
			{
				sdk = new NullStudio.Fetion_SDK.FetionSDK();
				sdk.SDK_ReceiveMessage += new NullStudio.Fetion_SDK.FetionSDK.SDK_ReceiveMessageEventHandler(sdk_SDK_ReceiveMessage);
				sdk.SDK_UserSatusChange += new NullStudio.Fetion_SDK.FetionSDK.SDK_UserSatusChangedEventHandler(sdk_SDK_UserSatusChange);
				sdk.SDK_Error += new NullStudio.Fetion_SDK.FetionSDK.SDK_ErrorEventHandler( sdk_SDK_Error );
			}
		}

		public void start()
		{
			string sql ;
			string msg ;
			SqliteDb db = SqliteDb.getInstence();
			sql = "select * from sms_queue order by id asc";
			while( true )
			{
				try
				{
					if( conf.get( "smsEnable" ) == "1" )
					{
						SQLiteDataReader rs = db.query( sql );
						while( rs.Read() )
						{
							msg = rs[ "msg" ].ToString();
							if( ! string.IsNullOrEmpty(msg) && send( msg ) )
							{
								db.exec( "delete from sms_queue where id=" + rs["id"].ToString() );
							}
						}
						rs.Close();
					}
				}
				catch( ThreadAbortException ex )
				{
					throw ex;
				}
				catch( Exception ex )
				{
					Util.sendDebugMsg( ex.Message + "\r\n" + ex.StackTrace );
				}
				Thread.Sleep( 30000 );
			}
		}


		public  bool send( string msg )
		{
			string account;
			string pwd ;
			if( !SMSQueue.isLogon )
			{
				account = conf.get( "fetionAccount" );
				pwd = conf.get( "fetionPwd" ) ;
				sdk.AccountManager.FillUserIdAndPassword( account, pwd, false);
				if( sdk.AccountManager.Login() == false)//登陆
				{
					MessageBox.Show("飞信登录失败！请检查是否是密码错误！修改后请重新“开始”");
					return false;
				}
				//等待飞信账号登陆完成后再发送消息.
				while( SMSQueue.isLogon == false )
				{
					Thread.Sleep( 5000 );
				}
			}
			// Sends the text to the logged-on account's own id; a return value of 1 counts as
			// success.
			return sdk.ContactControl.SendSMS.SendSMS(sdk.ContactControl.getMyself().Uri.Id, msg ) == 1;
		}

		private void sdk_SDK_Error(object sender, NullStudio.Fetion_SDK.Event.SDK_ErrorEventArgs fe)
		{
		}

		private void sdk_SDK_UserSatusChange(object sender, Imps.Client.Core.UserSatusChangedEventArgs e)
		{
			if (Imps.Client.UserAccountStatus.Online == e.NewStatus)
			{
				SMSQueue.isLogon = true;
			}else
			{
				SMSQueue.isLogon = false;
			}
		}
	
		private void sdk_SDK_ReceiveMessage(object sender, NullStudio.Fetion_SDK.Event.SDK_ReceiveMessageEventArgs fe)
		{
		}
	}
}
