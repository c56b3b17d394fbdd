/*
 * Base class for serviced components that do database work. Each instance holds one provider
 * Connection and at most one current Command, and its methods forward to them. A typical sequence
 * is Prepare or PrepareCommand, then AddCmdParameter calls, one Execute method, reading with Read
 * and getValue, then SetComplete or SetAbort and finally ReleaseCommand. Every constructor runs
 * the licence check first, so construction throws when that check fails.
 */
#region Using directives

using System.Data;
using System.Resources;
using System.Reflection;
using System.ComponentModel;
using System.EnterpriseServices;

#endregion

namespace JalmeLia
{
    /// <summary>
    /// Summary description for DbObject.
    /// </summary>
	public abstract class DbObject : System.EnterpriseServices.ServicedComponent
	{
		private string _connectionString = "";
		private Connection _connection = null;
		private Command _command = null;
		/// <summary>
		/// OLEDB is used unless a constructor or DBProvider sets something else.
		/// </summary>
		private EDBProvider _eDbProvider = EDBProvider.OLEDB;

		protected DbObject()
		{
			License.Verify();
		}

		protected DbObject(string connectionString, EDBProvider eDbProvider)
		{
			License.Verify();
			this._connectionString = connectionString;
			_eDbProvider = eDbProvider;
			// A provider value outside these three leaves _connection null.
			if(_eDbProvider == EDBProvider.OLEDB)
			{
				_connection = new OleDbConnection(connectionString); 
			}
			else if(_eDbProvider == EDBProvider.ORACLECLIENT)
			{
				_connection = new OracleConnection(connectionString); 
			}
			else if(_eDbProvider == EDBProvider.SQLCLIENT)
			{
				_connection = new SqlConnection(connectionString); 
			}

		}

		/// <summary>
		/// Shares the given connection object, so opening or closing it here affects every other
		/// holder of it.
		/// </summary>
		protected DbObject(Connection connection)
		{
			License.Verify();
			this._connection = connection;
			this._connectionString = this._connection.getConnectionString();
		}

		/// <summary>
		/// Changing this after construction does not replace the connection already built.
		/// </summary>
		public EDBProvider DBProvider
		{
			get {return this._eDbProvider;}
			set {_eDbProvider = value;}
		}

		protected string getConnectionString()
		{
			return _connectionString;
		}

		protected void setConnectionString(string connectionString)
		{
			_connectionString = connectionString;
		}

		protected object getConnection()
		{
			return this._connection;
		}

		protected virtual object OpenConnection(string connectionString)
		{
			return this._connection.OpenConnection(connectionString);
		}

		/// <summary>
		/// Releases the command first, which closes its reader, then closes the connection; does
		/// nothing when the connection is not open.
		/// </summary>
		protected virtual void CloseConnection()
		{
			if(this._connection.IsOpen())
			{
				if(_command != null)
				{
					_command.Release();
					_command = null;
				}
				this._connection.CloseConnection();
			}
		}

		protected Command CreateCommand(string commandString, bool isStoredProc)
		{
			// Opens lazily, so callers need not open the connection before preparing a command.
			if(!_connection.IsOpen())
			{
				OpenConnection(_connectionString);
			}
			if(_command != null) _command.Release();
			_command = _connection.CreateCommand(commandString, isStoredProc);
			return _command;
		}

		protected void SetAbort()
		{
			this._connection.SetAbort();
		}

		protected void SetComplete()
		{
			this._connection.SetComplete();
		}

		/// <summary>
		/// Always replaces the current command with a new one bound to the open connection.
		/// </summary>
		protected void PrepareCommand(string sqlCmd, bool isStoredProc)
		{
			_command = CreateCommand(sqlCmd, isStoredProc);
		}

		/// <summary>
		/// When a command already exists, Prepare on it resets its text, type and parameters
		/// instead of building a new one.
		/// </summary>
		protected void Prepare(string sqlCmd, bool isStoredProc)
		{         
			if(_command == null)
				PrepareCommand(sqlCmd, isStoredProc);
			else
				this._command.Prepare(sqlCmd, isStoredProc);
		}

		protected void AddCmdParameter(string name, EDataType eType, EParamDirection direction)
		{
			this._command.AddParameter(name, eType, direction);
		}

		protected void AddCmdParameter(string name, EDataType eType, EParamDirection direction, int size)
		{
			this._command.AddParameter(name, eType, direction, size);
		}

		protected void AddCmdParameter(string name, EDataType eType, object paramValue, EParamDirection direction, bool bNull)
		{
			this._command.AddParameter(name, eType, paramValue, direction, bNull);
		}

		protected void AddCmdParameter(string name, EDataType eType, object paramValue, EParamDirection direction, int size, bool bNull)
		{
			this._command.AddParameter(name, eType, paramValue, direction, size, bNull);
		}

		protected void AddCmdParameter(string name, EDataType eType, object paramValue, EParamDirection direction)
		{
			_command.AddParameter(name, eType, paramValue, direction);
		}

		protected void AddCmdParameter(string name, EDataType eType, object paramValue, EParamDirection direction, int size)
		{
			this._command.AddParameter(name, eType, paramValue, direction, size);
		}

		public int ExecuteNonQuery()
		{
			return this._command.ExecuteNonQuery();
		}

		public void ExecuteReader()
		{
			this._command.ExecuteReader();
		}

		public object ExecuteScalar()
		{
			return this._command.ExecuteScalar();
		}

		/// <summary>
		/// Same as CloseConnection: releases the command, then closes the connection.
		/// </summary>
		public void ReleaseCommand()
		{            
			CloseConnection();
		}

		public void ReleaseReader()
		{
			this._command.ReleaseReader();
		}

		public System.Data.DataSet GetDataSet(string tableName)
		{
			return this._command.GetDataSet(tableName);
		}

		public void PopulateDataSet(string dataTableName, ref System.Data.DataSet dataSet)
		{
			this._command.PopulateDataSet(dataTableName, ref dataSet);
		}

		public void ProcessDataSet(string dataTableName, System.Data.DataSet dataSet)
		{
			_command.ProcessDataSet(dataTableName, dataSet);
		}

		public void ProcessDataSet(System.Data.DataSet dataSet)
		{
			_command.ProcessDataSet(dataSet);
		}

		public bool Read()
		{
			return this._command.Read();
		}

		public int getFieldCount()
		{
			return this._command.getFieldCount();
		}

		public string getFieldName(int index)
		{
			return this._command.getFieldName(index);
		}

		protected bool IsNull(string columnName)
		{
			return this._command.IsNull(columnName);
		}

		public object getValue(string columnName)
		{		    
			return this._command.getValue(columnName);
		}

		public object getValue(int colIndex)
		{
			return this._command.getValue(colIndex);
		}

		public object getIDNTValue(string columnName)
		{
			// @@IDENTITY returns the last identity value created in this connection's session, so
			// this must run on the same open connection as the insert, before ReleaseCommand
			// closes it. The alias lets getValue read the result by the caller's column name.
			string sIdntCmd = "SELECT @@IDENTITY AS " + columnName;
			// Closes the current reader and frees the current command so a fresh one can be built
			// for the identity query.
			this._command.Release();
			this.PrepareCommand(sIdntCmd, false);
			this.ExecuteReader();
			// Returns null when the query yields no row.
			if( Read() )
				return this.getValue(columnName);
			else
				return null;


		}

		public object getByteSize(string columnName)
		{
			return this._command.getByteSize(columnName);
		}

		public byte[] getBytes(string columnName)
		{
			return this._command.getBytes(columnName);
		}

		/// <summary>
		/// Looks up the key in the resources whose base name is the executing assembly's simple name.
		/// </summary>
		protected string GetResString(string resKey) 
		{  
			System.Resources.ResourceManager rs =  new ResourceManager(
				Assembly.GetExecutingAssembly().GetName().Name, 
                Assembly.GetExecutingAssembly());
			return rs.GetString(resKey);
		}

		protected void SetStatus(EStatus eStatus)
		{
			this._connection.SetStatus(eStatus);
		}

		public object getParameterValue(string parameterName)
		{
			return _command.getParameterValue(parameterName);
		}

		/// <summary>
		/// These hide the base Dispose methods instead of overriding them, so a call through a
		/// ServicedComponent or IDisposable reference reaches the base directly; both paths end in
		/// the same base code.
		/// </summary>
		public new void Dispose()
		{
            base.Dispose();
		}

		public new void Dispose(bool bReleaseManaged)
		{
            base.Dispose(bReleaseManaged);
		}
	}
}
