/*
 * Library connection for OLE DB that owns one ADO.NET OleDbConnection, opened on demand and
 * dropped on close, and that votes on the surrounding COM+ transaction through ContextUtil.
 * Commands it creates are bound to whatever ADO.NET connection is current, so it must be opened
 * first.
 */
#region Using directives

using System.Data.Odbc;
using System.Data.OleDb;
using System.EnterpriseServices;

#endregion

namespace JalmeLia
{
    /// <summary>
    /// Summary description for OleDbConnection.
    /// </summary>
    /// 
	public class OleDbConnection : Connection
    {
		private System.Data.OleDb.OleDbConnection _connection= null;
        private OleDbConnection()
        {}
        public OleDbConnection(string connectionString):base(connectionString)
        {}

		public override object getConnection()
		{
			return this._connection;
		}

		public override object OpenConnection(string connectionString)
		{
			// A second open returns the existing connection and ignores the string passed in.
			if(this.IsOpen() && (this._connection != null))
			{
				return _connection;
			}
			
			this._connection = new System.Data.OleDb.OleDbConnection(connectionString);
            this._connection.Open();
			this.setOpen(true);
		
            return _connection;
		}

		public override void CloseConnection()
		{
			_connection.Close();
			_connection = null;
			this.setOpen(false);
		}

		/// <summary>
		/// Both votes need the component to run in a COM+ context; besides voting, they mark the
		/// object done, so it is deactivated when the method returns.
		/// </summary>
		public override void SetAbort()
		{
			ContextUtil.SetAbort();
		}

		public override void SetComplete()
		{
            ContextUtil.SetComplete();
		}

		public override Command CreateCommand(string commandString, bool isStoredProc)
		{
			Command cmd = new OleDbCommand((System.Data.OleDb.OleDbConnection) getConnection());
			cmd.PrepareNew(commandString, isStoredProc);
            return cmd;
		}

		public override void SetStatus(EStatus eStatus)
		{
			// Any value other than eAbort counts as complete.
			if(eStatus == EStatus.eAbort)
				this.SetAbort();
			else
				this.SetComplete();
		}
	}
}
