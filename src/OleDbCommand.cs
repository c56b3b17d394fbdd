/*
 * OLE DB implementation of Command, built on one open ADO.NET connection that the library's
 * OleDbConnection hands in. PrepareNew or Prepare must run before any AddParameter or Execute
 * call, since they create or reset the inner command that every other method uses. ExecuteReader
 * stores the reader that Read and the column getters work on. The data set methods wrap the same
 * inner command in an OleDbDataAdapter, and ProcessDataSet adds an OleDbCommandBuilder so inserts,
 * updates and deletes are generated from it. Release closes the reader and disposes the inner
 * command but leaves the connection open.
 */
#region Using directives

using System;
using System.Data;
using System.Data.OleDb;

#endregion

namespace JalmeLia
{
    /// <summary>
    /// Summary description for OleDbCommand.
    /// </summary>
    /// 

 	public class OleDbCommand : Command 
    {
        /// <summary>
        /// Owned by the caller; this class never opens or closes it.
        /// </summary>
        System.Data.OleDb.OleDbConnection _connection = null;
        System.Data.OleDb.OleDbCommand _dsCommand = null;
        /// <summary>
        /// Set only by ExecuteReader and null until then.
        /// </summary>
        System.Data.OleDb.OleDbDataReader _dataReader = null;
	
        public OleDbCommand(System.Data.OleDb.OleDbConnection connection)
        {
            _connection = connection;
        }

		/// <summary>
		/// OLE DB binds text command parameters by position, so parameters must be added in the
		/// order their placeholders appear.
		/// </summary>
		public override void AddParameter(string name, EDataType eType, EParamDirection direction)
        {
			OleDbParameter param = new OleDbParameter(name, getOleDbType(eType));
			param.Direction = getParamDirection(direction);
			this._dsCommand.Parameters.Add(param);
        }

		public override void AddParameter(string name, EDataType eType, EParamDirection direction, int size)
        {
			OleDbParameter param = new OleDbParameter(name, getOleDbType(eType));
			param.Direction = getParamDirection(direction);
            param.Size = size;
			this._dsCommand.Parameters.Add(param);
        }

		/// <summary>
		/// When bNull is true, DBNull.Value is sent and paramValue is ignored.
		/// </summary>
		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction, bool bNull)
        {
			OleDbParameter param = new OleDbParameter(name, getOleDbType(eType));
			param.Direction = getParamDirection(direction);
            if(bNull)
            {
                param.Value = System.DBNull.Value;
            }
            else
            {
                param.Value = paramValue;
            }
			this._dsCommand.Parameters.Add(param);
        }

		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction, int size, bool bNull)
        {
			OleDbParameter param = new OleDbParameter(name, getOleDbType(eType), size);
			param.Direction = getParamDirection(direction);
            if(bNull)
            {
                param.Value = System.DBNull.Value;
            }
            else
            {
                param.Value = paramValue;
            }
			this._dsCommand.Parameters.Add(param);
        }

		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction)
        {
			OleDbParameter param = new OleDbParameter(name, getOleDbType(eType));
			param.Direction = getParamDirection(direction);
            param.Value = paramValue;
			this._dsCommand.Parameters.Add(param);
        }

		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction, int size)
        {
			OleDbParameter param = new OleDbParameter(name, getOleDbType(eType), size);
			param.Direction = getParamDirection(direction);
            param.Value = paramValue;
			this._dsCommand.Parameters.Add(param);
        }

		public override void PrepareNew(string commandString, bool isStoredProc)
		{
			// A new command already has CommandType Text, so only the stored-procedure case needs
			// setting.
			this._dsCommand = new System.Data.OleDb.OleDbCommand(commandString, _connection);
			if(isStoredProc)
			{
				this._dsCommand.CommandType = CommandType.StoredProcedure;
			}		    
		}
		
		public override void Prepare(string commandString, bool isStoredProc)
		{
			if(this._dsCommand == null)			
				PrepareNew(commandString, isStoredProc);
			else
			{
				// Parameters from the previous run are dropped so the next AddParameter calls
				// start from an empty list; CommandType is set in both branches because the old
				// value would otherwise carry over.
				this._dsCommand.Parameters.Clear();
				this._dsCommand.CommandText = commandString;
				if(isStoredProc)
				{
					this._dsCommand.CommandType = CommandType.StoredProcedure;
				}		    
				else
					this._dsCommand.CommandType = CommandType.Text;
			}
		}

		public override int ExecuteNonQuery()
		{
			return _dsCommand.ExecuteNonQuery();
		}

		public override void ExecuteReader()
		{
			this._dataReader = this._dsCommand.ExecuteReader();
		}

		public override object ExecuteScalar()
		{
			return this._dsCommand.ExecuteScalar();
		}

		public override void Release()
		{
			this.ReleaseReader();
			if(this._dsCommand != null)
				this._dsCommand.Dispose();
		}

		public override void ReleaseReader()
		{
			if(this._dataReader != null)
				this._dataReader.Close();
		}

		public override System.Data.DataSet GetDataSet(string tableName)
		{
			OleDbDataAdapter da = new OleDbDataAdapter(this._dsCommand);
			// The adapter names the first result table "Table", and this mapping renames it, so
			// ds.Tables[tableName] holds the rows; any further result sets keep names such as
			// "Table1".
			da.TableMappings.Add("Table", tableName);
			DataSet ds = new DataSet(tableName);
			da.Fill(ds);
			return ds;
		}

		public override void PopulateDataSet(string dataTableName, ref System.Data.DataSet dataSet)
		{
			System.Data.OleDb.OleDbDataAdapter da = new OleDbDataAdapter(this._dsCommand);
			// Fills the caller's data set under dataTableName, adding rows to an existing table of
			// that name or creating the table.
			da.Fill(dataSet, dataTableName);
		}

		public override void ProcessDataSet(string dataTableName, System.Data.DataSet dataSet)
        {				
			System.Data.OleDb.OleDbDataAdapter adapter = new OleDbDataAdapter(this._dsCommand);
		    
			// Never used by name, but creating it registers it with the adapter, which then builds
			// insert, update and delete commands from the select text; the select must return a
			// primary or unique key column for that to work.
			System.Data.OleDb.OleDbCommandBuilder commandBuilder = new OleDbCommandBuilder(adapter);
			adapter.Update(dataSet, dataTableName);			
        }

		public override void ProcessDataSet(DataSet dataSet)
        {				
			System.Data.OleDb.OleDbDataAdapter adapter = new OleDbDataAdapter(this._dsCommand);
		    
			System.Data.OleDb.OleDbCommandBuilder commandBuilder = new OleDbCommandBuilder(adapter);
			// Without a table name the adapter updates the table named "Table".
			adapter.Update(dataSet);			
        }

		public override bool Read()
		{
			return this._dataReader.Read();
		}

		public override bool IsNull(string columnName)
		{
			// DBNull.Value is a single shared instance, so reference equality detects null
			// columns.
			return this._dataReader[columnName] == System.DBNull.Value;
		}

		public override bool IsNull(int colIndex)
		{
			return getValue(colIndex) == System.DBNull.Value;
		}

		public override object getValue(string columnName)
		{
			return this._dataReader[columnName];
		}

		public override object getValue(int colIndex)
		{
            return this._dataReader.GetValue(colIndex);
		}

		public override object getParameterValue(string parameterName)
		{
			return this._dsCommand.Parameters[parameterName].Value;
		}

        public override long getByteSize(string columnName)
		{
			int iOrdinal = this._dataReader.GetOrdinal(columnName);
			// A null buffer makes GetBytes return the field's total length in bytes instead of
			// copying anything.
			return this._dataReader.GetBytes(iOrdinal, 0, null, 0, 0);
		}

		public override byte[] getBytes(string columnName)
		{
			int iOrdinal = this._dataReader.GetOrdinal(columnName);
			long fieldSize = getByteSize(columnName);
			// For example, a 5-byte column gives a 5-element array filled in one call, and an
			// empty column gives an empty array with no read.
			byte[] buffer = new byte[fieldSize];
			if(fieldSize > 0)
				this._dataReader.GetBytes(iOrdinal, 0, buffer, 0, buffer.GetLength(0));
			return buffer;
		}

		/// <summary>
		/// Copies length bytes, starting at byte dataIndex of the column, into buffer at buffIndex,
		/// so large values can be read in chunks.
		/// </summary>
		public override void ReadBytes(string columnName, long dataIndex, byte[] buffer, int buffIndex, int length)
		{
			int iOrdinal = this._dataReader.GetOrdinal(columnName);
			this._dataReader.GetBytes(iOrdinal, dataIndex, buffer, buffIndex, length);
		}

		public override int getFieldCount()
		{
			return this._dataReader.FieldCount;
		}

		public override string getFieldName(int index)
		{
			return this._dataReader.GetName(index);
		}
        
        private System.Data.OleDb.OleDbType getOleDbType(EDataType eType)
		{			
			switch(eType)
			{
				case EDataType.eBigInt : return OleDbType.BigInt;
				case EDataType.eBinary : return OleDbType.Binary;
				case EDataType.eBoolean : return OleDbType.Boolean;
				case EDataType.eBSTR : return OleDbType.BSTR;
				case EDataType.eVarChar : return OleDbType.VarChar;
				case EDataType.eChar : return OleDbType.Char;
				case EDataType.eCurrency : return OleDbType.Currency;
				case EDataType.eDate : return OleDbType.Date;
				case EDataType.eDBDate : return OleDbType.DBDate;
				case EDataType.eDBTime : return OleDbType.DBTime;
				case EDataType.eDBTimeStamp : return OleDbType.DBTimeStamp;
				case EDataType.eDecimal : return OleDbType.Decimal;
				case EDataType.eDouble : return OleDbType.Double;
				case EDataType.eGuid : return OleDbType.Guid;
				case EDataType.eInteger : return OleDbType.Integer;
				case EDataType.eLongVarBinary : return OleDbType.LongVarBinary;
				case EDataType.eLongVarChar : return OleDbType.LongVarChar;
				case EDataType.eLongVarWChar : return OleDbType.LongVarWChar;
				case EDataType.eNumeric : return OleDbType.Numeric;
				case EDataType.eSingle : return OleDbType.Single;
				case EDataType.eSmallInt : return OleDbType.SmallInt;
				case EDataType.eTinyInt : return OleDbType.TinyInt;
				case EDataType.eUnsignedBigInt : return OleDbType.UnsignedBigInt;
				case EDataType.eUnsignedInt : return OleDbType.UnsignedInt;
				case EDataType.eUnsignedSmallInt : return OleDbType.UnsignedSmallInt;
				case EDataType.eUnsignedTinyInt : return OleDbType.UnsignedTinyInt;
				case EDataType.eVarBinary : return OleDbType.VarBinary;
				case EDataType.eVariant : return OleDbType.Variant;
				case EDataType.eVarNumeric : return OleDbType.VarNumeric;
				case EDataType.eVarWChar : return OleDbType.VarWChar;
				case EDataType.eWChar : return OleDbType.WChar;
				// Any type without a case here is sent as VarChar.
				default : return OleDbType.VarChar;	                    
			}			
		}	
	}
}
