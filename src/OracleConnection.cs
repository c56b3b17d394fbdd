/*
 * Manages one native Oracle connection for the abstract Connection layer: it opens the connection
 * on demand, closes it, and creates OracleCommand objects bound to it. It also forwards
 * transaction outcome votes to the COM+ context through ContextUtil.
 */
using System.Data.OracleClient;
using System.EnterpriseServices;

namespace JalmeLia
{
	/// <summary>
	/// Implements the Abstract Connection class for Oracle Data Sources
	/// </summary>
	public class OracleConnection : Connection
	{
		private System.Data.OracleClient.OracleConnection _connection	= null;

		private OracleConnection()
			: base()
		{
			// No Use
		}

		public OracleConnection(string connectionString)
			: base(connectionString)
		{
			// No Use
		}


		#region Abstract Classes

		public override object getConnection()
		{
			return this._connection;
		}


		public override object OpenConnection( string connectionString)
		{
			// An open connection is reused only when the base class's open flag is set and a
			// native connection exists; otherwise a new one is created from the given string and
			// opened.
			if(this.IsOpen() && this._connection != null)
			{
				return this._connection;
			}
			else
			{
				this._connection	= new System.Data.OracleClient.OracleConnection(connectionString);
				this._connection.Open();
				this.setOpen(true);
				return this._connection;
			}
		}


		public override void CloseConnection()
		{
			// Requires a prior OpenConnection; with no native connection this call throws
			// NullReferenceException.
			this._connection.Close();
			this._connection	= null;
			this.setOpen(false);
		}


		public override void SetAbort()
		{
			ContextUtil.SetAbort();
		}


		public override void SetComplete()
		{
			ContextUtil.SetComplete();
		}


		public override Command	CreateCommand(string commandString, bool isStoredProc)
		{
			// The command receives whatever getConnection holds now, which is null until
			// OpenConnection has run.
			Command command	= new JalmeLia.OracleCommand((System.Data.OracleClient.OracleConnection)this.getConnection());
			command.PrepareNew(commandString, isStoredProc);
			return command;
		}



		public override void SetStatus(EStatus eStatus)
		{
			// Every status other than eAbort votes complete.
			if( eStatus == EStatus.eAbort)
			{
				SetAbort();
			}
			else
			{
				SetComplete();
			}
		}
		#endregion
	}
}
