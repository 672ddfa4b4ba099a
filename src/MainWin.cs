using System;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using Api;
using JoyLib;

namespace JoyHelper
{
	/// <summary>
	/// The main window: 开始, the orders grid and the status line. setStatus and freshOrderList
	/// are called from the pass's thread, so they go through Invoke when needed.
	/// </summary>
	class MainWin : Form
	{
		private static MainWin instence;
		private Button btnStart = new Button();
		private DataGridView orderList = new DataGridView();
		private Label status = new Label();

		[STAThread]
		static void Main()
		{
			Application.Run( getInstence() );
		}

		public MainWin()
		{
			this.Text = "自动发货";
			this.Width = 800;
			this.Height = 500;
			this.btnStart.Text = "开始";
			this.btnStart.Dock = DockStyle.Top;
			this.btnStart.Click += new EventHandler( this.btnStart_Click );
			this.orderList.Dock = DockStyle.Fill;
			this.orderList.ReadOnly = true;
			this.orderList.AllowUserToAddRows = false;
			this.status.Dock = DockStyle.Bottom;
			this.Controls.Add( this.orderList );
			this.Controls.Add( this.btnStart );
			this.Controls.Add( this.status );
			this.freshOrderList();
		}

		public static MainWin getInstence()
		{
			if( instence == null )
			{
				instence = new MainWin();
			}
			return instence;
		}

		public static void setStatus( string text )
		{
			MainWin win = getInstence();
			if( win.InvokeRequired )
			{
				win.Invoke( new Action<string>( setStatus ) , text );
				return;
			}
			win.status.Text = text;
		}

		public void freshOrderList()
		{
			if( this.InvokeRequired )
			{
				this.Invoke( new Action( this.freshOrderList ) );
				return;
			}
			DataTable table = new DataTable();
			table.Load( SqliteDb.getInstence().query( "select * from orders order by id desc" ) );
			this.orderList.DataSource = table;
		}

		private void btnStart_Click( object sender , EventArgs e )
		{
			this.btnStart.Enabled = false;
			new Thread( new SMSQueue().start ) { IsBackground = true }.Start();
			new Thread( this.checkOrders ) { IsBackground = true }.Start();
		}

		/// <summary>
		/// A delivery pass at once, then one every 60 seconds; a failed pass doesn't stop the next.
		/// </summary>
		private void checkOrders()
		{
			while( true )
			{
				try
				{
					new API( new Market( Conf.getInstence().get( "src" ) ) ).start();
				}
				catch( Exception ex )
				{
					setStatus( ex.Message );
					Util.sendDebugMsg( ex.Message + "\r\n" + ex.StackTrace );
				}
				Thread.Sleep( 60000 );
			}
		}
	}
}
