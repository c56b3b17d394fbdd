/*
 * Defines the transaction outcome values and the abstract provider connection that DbObject uses
 * to open and close a database, vote on the COM+ transaction and create commands. The open flag
 * lives here, and subclasses keep it current through setOpen.
 */
#region Using directives

using System.Resources;

#endregion

namespace JalmeLia
{
	public enum EStatus
	{
		eAbort = 0,
		eComplete = 1
	}

    /// <summary>
    /// Summary description for Connection.
    /// </summary>
	public abstract class Connection
	{
		protected bool _isOpen = false;
		protected string _connectionString = "";
		protected Connection(){}

		public Connection(string connectionString)
		{
			_connectionString = connectionString;
		}

		public bool IsOpen()
		{
			return _isOpen;
		}

		public string getConnectionString()
		{
			return _connectionString;
		}
		
		protected void setOpen(bool isOpen)
		{
			_isOpen = isOpen;
		}

		/// <summary>
		/// Opens with the string given at construction; each subclass decides whether a second call
		/// reuses an open connection.
		/// </summary>
		public object OpenConnection()
		{
			return OpenConnection(this._connectionString);
		}

		public abstract object getConnection();
		public abstract object OpenConnection(string connectionString);
		public abstract void CloseConnection();
		public abstract void SetStatus(EStatus eStatus);
		public abstract void SetAbort();
		public abstract void SetComplete();
		public abstract Command CreateCommand(string commandString, bool isStoredProc);
	}
}
