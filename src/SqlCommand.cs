/*
 * Wraps a SQL Server client command, its parameters and one open data reader behind the abstract
 * Command operations. The native command is built by PrepareNew or Prepare on the connection
 * passed in. Parameters are added to it and it is run through an Execute method or through a data
 * adapter for DataSet work. ExecuteReader keeps its reader in a field that Read, getValue, IsNull,
 * the byte readers and the field-metadata methods then use. Release closes that reader and
 * disposes the command.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace JalmeLia
{
	/// <summary>
	/// Implements the Abstract Command Class for SQL Server DataSources 
	/// </summary>
	public class SqlCommand : Command
	{

		/// <summary>
		/// Connection given to every command that PrepareNew builds; this class only stores it and
		/// never opens or closes it.
		/// </summary>
		System.Data.SqlClient.SqlConnection	_connection	= null;
		/// <summary>
		/// Null until PrepareNew or Prepare runs; AddParameter, the Execute methods and the DataSet
		/// methods all throw NullReferenceException before that.
		/// </summary>
		System.Data.SqlClient.SqlCommand		_dsCommand	= null;
		/// <summary>
		/// The reader opened by ExecuteReader, which stays open across calls until ReleaseReader or
		/// Release closes it.
		/// </summary>
		SqlDataReader	_dataReader	= null;

		public SqlCommand(
			System.Data.SqlClient.SqlConnection connection) 
		{
			_connection	= connection; 
		}

		#region Abstract Methods
		public override void AddParameter(string name, EDataType eType, EParamDirection direction)
		{
			// The SQL type comes from getSqlDbType; only name, type and direction are set, so the
			// value stays unset.
			SqlParameter param	= new SqlParameter(name, getSqlDbType(eType));

			param.Direction	= getParamDirection(direction);
			_dsCommand.Parameters.Add(param);
		}


		public override void AddParameter(string name, EDataType eType, EParamDirection direction, int size)
		{
			SqlParameter param	= new SqlParameter(name, getSqlDbType(eType));

			param.Direction	= getParamDirection(direction);
			// Size is set as a property here, while the value-carrying size overloads pass it to
			// the SqlParameter constructor.
			param.Size		= size;
			_dsCommand.Parameters.Add(param);
		}


		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction, bool bNull)
		{
			SqlParameter param	= new SqlParameter(name, getSqlDbType(eType));

			param.Direction		= getParamDirection(direction);

			// A true bNull sends DBNull.Value and ignores paramValue.
			if(bNull) param.Value	= DBNull.Value;
			else param.Value		= paramValue;
			_dsCommand.Parameters.Add(param);
		}



		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction, int size, bool bNull)
		{
			// Identical to the bNull overload above except that size goes to the constructor.
			SqlParameter param	= new SqlParameter(name, getSqlDbType(eType), size);
			param.Direction		= getParamDirection(direction);

			if(bNull) param.Value	= DBNull.Value;
			else param.Value		= paramValue;
			_dsCommand.Parameters.Add(param);
		}



		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction)
		{
			SqlParameter param	= new SqlParameter(name, getSqlDbType(eType));
			param.Direction		= getParamDirection(direction);
			// paramValue is stored unchanged; a C# null is not converted to DBNull.Value, so a
			// database NULL needs a bNull overload.
			param.Value			= paramValue;
			_dsCommand.Parameters.Add(param);
		}



		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction, int size)
		{
			SqlParameter param	= new SqlParameter(name, getSqlDbType(eType), size);
			param.Direction		= getParamDirection(direction);
			param.Value			= paramValue;
			_dsCommand.Parameters.Add(param);
		}



		public override void PrepareNew(string commandString, bool isStoredProc)
		{
			// Creates a new command every time; CommandType changes only for stored procedures,
			// otherwise it stays at the default Text.
			_dsCommand	= new System.Data.SqlClient.SqlCommand(commandString, _connection);
			if(isStoredProc) _dsCommand.CommandType = CommandType.StoredProcedure;
		}


		public override void Prepare(string commandString, bool isStoredProc)
		{
			// When a command already exists it is reused: old parameters are cleared and
			// CommandType is written in both branches, since the previous setting would otherwise
			// remain.
			if(_dsCommand == null)
			{
				PrepareNew(commandString, isStoredProc);
			}
			else
			{
				_dsCommand.Parameters.Clear();
				_dsCommand.CommandText	= commandString;
				if(isStoredProc) _dsCommand.CommandType = CommandType.StoredProcedure;
				else _dsCommand.CommandType				= CommandType.Text;
			}
		}



		public override int ExecuteNonQuery()
		{
			return _dsCommand.ExecuteNonQuery();
		}



		public override void ExecuteReader()
		{
			// The reader is stored rather than returned, so only one reader per command object is
			// tracked at a time.
			_dataReader	= _dsCommand.ExecuteReader();
		}



		public override object ExecuteScalar()
		{
			return _dsCommand.ExecuteScalar();
		}



		public override void Release()
		{
			// Closes the reader first, then disposes the command; either step is skipped when its
			// object is null.
			this.ReleaseReader();
			if(_dsCommand != null)	_dsCommand.Dispose();
		}


		public override void ReleaseReader()
		{
			if(_dataReader != null)	_dataReader.Close();
		}



		public override DataSet GetDataSet(string tableName)
		{
			SqlDataAdapter sqlDA = new SqlDataAdapter(_dsCommand);
			// The adapter names the first result table "Table"; mapping it to tableName gives the
			// table the caller's name, and the DataSet is named the same.
			sqlDA.TableMappings.Add("Table", tableName);

			DataSet dataSet	= new DataSet(tableName);

			sqlDA.Fill(dataSet);
			return dataSet;
		}



		public override void PopulateDataSet(string dataTableName, ref DataSet dataSet)
		{
			SqlDataAdapter sqlDA = new SqlDataAdapter(_dsCommand);
			// Rows go into dataTableName of the caller's DataSet, creating that table if it is
			// missing.
			sqlDA.Fill(dataSet, dataTableName);
		}


		public override void ProcessDataSet(string dataTableName, DataSet dataSet)
		{
			SqlDataAdapter sqlDA	= new SqlDataAdapter(_dsCommand);
			// Creating the builder registers it with the adapter, so Update can generate insert,
			// update and delete commands from the command's select text.
			SqlCommandBuilder builder = new SqlCommandBuilder(sqlDA);
			sqlDA.Update(dataSet, dataTableName);
		}



		public override void ProcessDataSet(DataSet dataSet)
		{
			SqlDataAdapter sqlDA	= new SqlDataAdapter(_dsCommand);
			SqlCommandBuilder builder = new SqlCommandBuilder(sqlDA);
			// Without a table name, Update uses the DataSet table mapped from the default source
			// name "Table".
			sqlDA.Update(dataSet);
		}



		public override bool Read()
		{
			return _dataReader.Read();
		}



		public override bool IsNull(string columnName)
		{
			// A database NULL comes back as the single DBNull.Value instance, which a reference
			// comparison detects; the index overload below goes through getValue.
			return _dataReader[columnName] == DBNull.Value;
		}


		public override bool IsNull(int colIndex)
		{
			return getValue(colIndex) == DBNull.Value;
		}



		public override object getValue(string columnName)
		{
			return _dataReader[columnName];
		}



		public override object getValue(int colIndex)
		{
			return _dataReader.GetValue(colIndex);
		}



		public override object getParameterValue(string parameterName)
		{
			return _dsCommand.Parameters[parameterName].Value;
		}



		public override long getByteSize(string columnName)
		{
			int index	= _dataReader.GetOrdinal(columnName);
			// GetBytes with a null buffer returns the total length of the field instead of
			// copying.
			return _dataReader.GetBytes(index, 0, null, 0, 0);
		}



		public override byte[] getBytes(string columnName)
		{
			// Get the index of the parm
			int index			= _dataReader.GetOrdinal(columnName);
			long size			= this.getByteSize(columnName);
			byte[] buffer		= new byte[size];
			// A zero-length field yields an empty array without a copy.
			if(size > 0) 
				_dataReader.GetBytes(index, 0, buffer, 0, buffer.GetLength(0));
			return buffer;
		}


		public override void ReadBytes(string columnName, long dataIndex, byte[] buffer, int buffIndex, int length)
		{
			// Get the index of the parm
			int index			= _dataReader.GetOrdinal(columnName);
			// Reads length bytes from offset dataIndex of the field into buffer at buffIndex,
			// allowing chunked reads of large values.
			_dataReader.GetBytes(index, dataIndex, buffer, buffIndex, length);
		}


		public override int getFieldCount()
		{
			return _dataReader.FieldCount;
		}



		public override string getFieldName(int index)
		{
			return _dataReader.GetName(index);
		}
		#endregion


		private SqlDbType getSqlDbType(EDataType eType)
		{
			// VarChar is both the starting value and the default case, so unlisted kinds such as
			// eCursor become VarChar.
			SqlDbType dataType	= SqlDbType.VarChar;

			switch (eType)
			{
				// Signed and unsigned kinds share one SQL type here, so eUnsignedBigInt is sent as
				// BigInt.
				case EDataType.eBigInt : 
				case EDataType.eUnsignedBigInt :
					dataType	= SqlDbType.BigInt;
					break;

				case EDataType.eBinary :
					dataType	= SqlDbType.Binary;
					break;

				case EDataType.eBoolean :
					dataType	= SqlDbType.Bit;
					break;

				case EDataType.eBSTR : 
				case EDataType.eVarChar : 
					dataType	= SqlDbType.VarChar;
					break;

				case EDataType.eChar :
					dataType	= SqlDbType.Char;
					break;
				
				case EDataType.eCurrency :
					dataType	= SqlDbType.Money;
					break;

				// Every date and time kind, eDBTimeStamp included, maps to DateTime.
				case EDataType.eDate :
				case EDataType.eDBDate : 
				case EDataType.eDBTime :
				case EDataType.eDBTimeStamp :
					dataType	= SqlDbType.DateTime;
					break;

				case EDataType.eDecimal :
					dataType	= SqlDbType.Decimal;
					break;

				case EDataType.eDouble :
					dataType	= SqlDbType.Float;
					break;

				case EDataType.eGuid :
					dataType	= SqlDbType.UniqueIdentifier;
					break;

				case EDataType.eInteger :
				case EDataType.eUnsignedInt :
					dataType	= SqlDbType.Int;
					break;

				case EDataType.eLongVarBinary :
					dataType	= SqlDbType.VarBinary;
					break;

				// Long character kinds map to Text and NText, while the plain and variable kinds
				// use VarChar and NVarChar.
				case EDataType.eLongVarChar : 
					dataType	= SqlDbType.Text;
					break;

				case EDataType.eLongVarWChar : 
					dataType	= SqlDbType.NText;
					break;

				case EDataType.eNumeric :
					dataType	= SqlDbType.Decimal;
					break;

				case EDataType.eSingle :
					dataType	= SqlDbType.Real;
					break;

				case EDataType.eSmallInt :
				case EDataType.eUnsignedSmallInt :
					dataType	= SqlDbType.SmallInt;
					break;

				case EDataType.eTinyInt : 
				case EDataType.eUnsignedTinyInt :
					dataType	= SqlDbType.TinyInt;
					break;

				case EDataType.eVarBinary :
					dataType	= SqlDbType.VarBinary;
					break;

				case EDataType.eVariant :
					dataType	= SqlDbType.Variant;
					break;

				case EDataType.eVarNumeric :
					dataType	= SqlDbType.Decimal;
					break;

				case EDataType.eVarWChar :
					dataType	= SqlDbType.NVarChar;
					break;

				case EDataType.eWChar :
					dataType	= SqlDbType.NChar;
					break;

				default : 
					dataType	= SqlDbType.VarChar;
					break;
			
			}
			return dataType;
		}


	}
}
