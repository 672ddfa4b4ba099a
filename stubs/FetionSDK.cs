// Stand-in for the Fetion SDK, whose server is gone: only the members that SMSQueue.cs calls.
// Login refuses an empty account or password, else reports Online; SendSMS appends
// "to<TAB>msg" to fetion-sms.txt in the working directory, its outbox.
using System;
using System.IO;

namespace Imps.Client
{
	public enum UserAccountStatus { Offline , Online }
}

namespace Imps.Client.Core
{
	public class UserSatusChangedEventArgs : EventArgs
	{
		public UserAccountStatus NewStatus;
	}
}

namespace NullStudio.Fetion_SDK.Event
{
	public class SDK_ErrorEventArgs : EventArgs { }
	public class SDK_ReceiveMessageEventArgs : EventArgs { }
}

namespace NullStudio.Fetion_SDK
{
	public class FetionSDK
	{
		public delegate void SDK_ReceiveMessageEventHandler( object sender , Event.SDK_ReceiveMessageEventArgs fe );
		public delegate void SDK_UserSatusChangedEventHandler( object sender , Imps.Client.Core.UserSatusChangedEventArgs e );
		public delegate void SDK_ErrorEventHandler( object sender , Event.SDK_ErrorEventArgs fe );
		public event SDK_ReceiveMessageEventHandler SDK_ReceiveMessage;
		public event SDK_UserSatusChangedEventHandler SDK_UserSatusChange;
		public event SDK_ErrorEventHandler SDK_Error;
		public AccountManager AccountManager;
		public ContactControl ContactControl = new ContactControl();

		public FetionSDK()
		{
			this.AccountManager = new AccountManager( this );
		}

		internal void loggedIn( string account )
		{
			this.ContactControl.getMyself().Uri.Id = account;
			Imps.Client.Core.UserSatusChangedEventArgs e = new Imps.Client.Core.UserSatusChangedEventArgs();
			e.NewStatus = Imps.Client.UserAccountStatus.Online;
			this.SDK_UserSatusChange( this , e );
		}
	}

	public class AccountManager
	{
		private FetionSDK sdk;
		private string account;
		private string pwd;

		public AccountManager( FetionSDK sdk )
		{
			this.sdk = sdk;
		}

		public void FillUserIdAndPassword( string account , string pwd , bool autoLogin )
		{
			this.account = account;
			this.pwd = pwd;
		}

		public bool Login()
		{
			if( string.IsNullOrEmpty( this.account ) || string.IsNullOrEmpty( this.pwd ) )
			{
				return false;
			}
			this.sdk.loggedIn( this.account );
			return true;
		}
	}

	public class ContactControl
	{
		public SMSSender SendSMS = new SMSSender();
		private Contact myself = new Contact();

		public Contact getMyself()
		{
			return this.myself;
		}
	}

	public class Contact
	{
		public ContactUri Uri = new ContactUri();
	}

	public class ContactUri
	{
		public string Id;
	}

	public class SMSSender
	{
		public int SendSMS( string to , string msg )
		{
			File.AppendAllText( "fetion-sms.txt" , to + "\t" + msg + "\n" );
			return 1;
		}
	}
}
