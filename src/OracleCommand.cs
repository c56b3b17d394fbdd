/*
 * Wraps an Oracle client command, its parameters and one open data reader behind the abstract
 * Command operations. A caller first calls PrepareNew or Prepare to build the native command on
 * the connection given at construction, then adds parameters, then runs an Execute method or one
 * of the DataSet methods. After ExecuteReader, the Read, getValue, IsNull, byte and field-metadata
 * methods all work on the stored reader. They throw NullReferenceException if no reader has been
 * opened. Release closes that reader and disposes the command.
 */
using System;
using System.Data;
using System.Data.OracleClient;

namespace JalmeLia
{
	/// <summary>
	/// Implements the Abstract Command Class for Oracle DataSources 
	/// </summary>
	public class OracleCommand : Command
	{

		/// <summary>
		/// Native connection handed to every command built by PrepareNew; this class stores it as
		/// given and never opens or closes it.
		/// </summary>
		System.Data.OracleClient.OracleConnection	_connection	= null;
		/// <summary>
		/// The current native command, null until PrepareNew or Prepare runs, so any AddParameter,
		/// Execute or DataSet call made before then throws NullReferenceException.
		/// </summary>
		System.Data.OracleClient.OracleCommand		_dsCommand	= null;
		/// <summary>
		/// Reader left open by ExecuteReader and shared by Read, getValue, IsNull, the byte methods
		/// and the field-metadata methods.
		/// </summary>
		OracleDataReader	_dataReader	= null;

		public OracleCommand(
			System.Data.OracleClient.OracleConnection connection) 
		{
			_connection	= connection; 
		}

		#region Abstract Methods
		public override void AddParameter(string name, EDataType eType, EParamDirection direction)
		{
			// The Oracle type comes from getOracleDbType; this overload sets only name, type and
			// direction, leaving the value unset.
			OracleParameter param = new OracleParameter(name, getOracleDbType(eType));

			param.Direction	= getParamDirection(direction);
			_dsCommand.Parameters.Add(param);
		}


		public override void AddParameter(string name, EDataType eType, EParamDirection direction, int size)
		{
			OracleParameter param	= new OracleParameter(name, getOracleDbType(eType));

			param.Direction	= getParamDirection(direction);
			// Size is set after construction here, while the value-carrying size overloads pass it
			// to the OracleParameter constructor instead.
			param.Size		= size;
			_dsCommand.Parameters.Add(param);
		}


		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction, bool bNull)
		{
			OracleParameter param	= new OracleParameter(name, getOracleDbType(eType));

			param.Direction		= getParamDirection(direction);

			// When bNull is true the value sent is DBNull.Value, whatever paramValue holds.
			if(bNull) param.Value	= DBNull.Value;
			else param.Value		= paramValue;
			_dsCommand.Parameters.Add(param);
		}



		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction, int size, bool bNull)
		{
			// Same as the bNull overload above, but with the size passed to the constructor.
			OracleParameter param	= new OracleParameter(name, getOracleDbType(eType), size);
			param.Direction			= getParamDirection(direction);

			if(bNull) param.Value	= DBNull.Value;
			else param.Value		= paramValue;
			_dsCommand.Parameters.Add(param);
		}



		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction)
		{
			OracleParameter param	= new OracleParameter(name, getOracleDbType(eType));
			param.Direction			= getParamDirection(direction);
			// paramValue is assigned as given; a C# null is not turned into DBNull.Value here, so
			// a database NULL needs one of the bNull overloads.
			param.Value				= paramValue;
			_dsCommand.Parameters.Add(param);
		}



		public override void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction, int size)
		{
			OracleParameter param	= new OracleParameter(name, getOracleDbType(eType), size);
			param.Direction			= getParamDirection(direction);
			param.Value				= paramValue;
			_dsCommand.Parameters.Add(param);
		}



		public override void PrepareNew(string commandString, bool isStoredProc)
		{
			// Always builds a fresh command on _connection; CommandType is changed only for stored
			// procedures, otherwise it keeps the default Text.
			_dsCommand	= new System.Data.OracleClient.OracleCommand(commandString, _connection);
			if(isStoredProc) _dsCommand.CommandType = CommandType.StoredProcedure;
		}


		public override void Prepare(string commandString, bool isStoredProc)
		{
			// An existing command is reused: its parameters are cleared so none from the previous
			// statement carry over, and CommandType is set both ways because the old value would
			// otherwise persist.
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
			// The reader is kept in _dataReader rather than returned; callers step through it with
			// Read and close it with ReleaseReader or Release.
			_dataReader	= _dsCommand.ExecuteReader();
		}



		public override object ExecuteScalar()
		{
			return _dsCommand.ExecuteScalar();
		}



		public override void Release()
		{
			// The reader is closed before the command is disposed; either may be null if nothing
			// was prepared or executed.
			this.ReleaseReader();
			if(_dsCommand != null)	_dsCommand.Dispose();
		}


		public override void ReleaseReader()
		{
			if(_dataReader != null)	_dataReader.Close();
		}



		public override DataSet GetDataSet(string tableName)
		{
			OracleDataAdapter oracleDA = new OracleDataAdapter(_dsCommand);
			// Fill names the first result table "Table" by default; this mapping renames it to
			// tableName, which also names the returned DataSet.
			oracleDA.TableMappings.Add("Table", tableName);

			DataSet dataSet	= new DataSet(tableName);

			oracleDA.Fill(dataSet);
			return dataSet;
		}



		public override void PopulateDataSet(string dataTableName, ref DataSet dataSet)
		{
			OracleDataAdapter oracleDA = new OracleDataAdapter(_dsCommand);
			// Fills the caller's DataSet under dataTableName, adding rows to an existing table of
			// that name or creating it.
			oracleDA.Fill(dataSet, dataTableName);
		}


		public override void ProcessDataSet(string dataTableName, DataSet dataSet)
		{
			OracleDataAdapter oracleDA	= new OracleDataAdapter(_dsCommand);
			// Constructing the builder attaches it to the adapter, which lets Update derive
			// insert, update and delete commands from the current command text.
			OracleCommandBuilder builder = new OracleCommandBuilder(oracleDA);
			oracleDA.Update(dataSet, dataTableName);
		}



		public override void ProcessDataSet(DataSet dataSet)
		{
			OracleDataAdapter oracleDA	= new OracleDataAdapter(_dsCommand);
			OracleCommandBuilder builder = new OracleCommandBuilder(oracleDA);
			// With no table name given, Update works on the DataSet table mapped from the default
			// source name "Table".
			oracleDA.Update(dataSet);
		}



		public override bool Read()
		{
			return _dataReader.Read();
		}



		public override bool IsNull(string columnName)
		{
			// DBNull.Value is a single instance, so a reference comparison detects a database
			// NULL; this overload finds the column by name, the next by ordinal through getValue.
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
			// Passing a null buffer makes GetBytes return the field's full length in bytes instead
			// of copying data.
			return _dataReader.GetBytes(index, 0, null, 0, 0);
		}



		public override byte[] getBytes(string columnName)
		{
			// Get the index of the parm
			int index			= _dataReader.GetOrdinal(columnName);
			long size			= this.getByteSize(columnName);
			byte[] buffer		= new byte[size];
			// For an empty field the array has length zero and the copy is skipped, so an empty
			// array comes back.
			if(size > 0) 
				_dataReader.GetBytes(index, 0, buffer, 0, buffer.GetLength(0));
			return buffer;
		}


		public override void ReadBytes(string columnName, long dataIndex, byte[] buffer, int buffIndex, int length)
		{
			// Get the index of the parm
			int index			= _dataReader.GetOrdinal(columnName);
			// Copies length bytes from offset dataIndex of the field into buffer at buffIndex, so
			// large values can be read in chunks through repeated calls.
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


		private OracleType getOracleDbType(EDataType eType)
		{
			// Starts as VarChar, so any EDataType not listed below also maps to VarChar.
			OracleType dataType	= OracleType.VarChar;

			switch (eType)
			{
				// All integer, boolean and money-like kinds, including eUnsignedBigInt, map to
				// Oracle NUMBER.
				case EDataType.eBigInt : 
				case EDataType.eBoolean : 
				case EDataType.eCurrency : 
				case EDataType.eDecimal : 
				case EDataType.eNumeric :
				case EDataType.eUnsignedBigInt :
				case EDataType.eVarNumeric :
					dataType	= OracleType.Number;
					break;

				// Every binary kind becomes Blob, whatever its length.
				case EDataType.eBinary :
				case EDataType.eLongVarBinary :
				case EDataType.eVarBinary :
					dataType	= OracleType.Blob;
					break;

				// eGuid and eVariant have no Oracle type of their own here and travel as VarChar
				// text.
				case EDataType.eBSTR : 
				case EDataType.eGuid : 
				case EDataType.eLongVarChar : 
				case EDataType.eVarChar : 
				case EDataType.eVariant :
					dataType	= OracleType.VarChar;
					break;

				case EDataType.eChar :
					dataType	= OracleType.Char;
					break;
				
				// Date-only and time-only values both use DateTime; only eDBTimeStamp maps to
				// Timestamp.
				case EDataType.eDate :
				case EDataType.eDBDate : 
				case EDataType.eDBTime :
					dataType	= OracleType.DateTime;
					break;

				case EDataType.eDBTimeStamp :
				{
					dataType	= OracleType.Timestamp;
					break;
				}
				case EDataType.eDouble :
					dataType	= OracleType.Double;
					break;

				case EDataType.eInteger :
				{
					dataType	= OracleType.Int32;
					break;
				}

				case EDataType.eLongVarWChar : 
				case EDataType.eVarWChar :
					dataType	= OracleType.NVarChar;
					break;

				case EDataType.eSingle :
					dataType	= OracleType.Float;
					break;

				case EDataType.eSmallInt :
					dataType	= OracleType.Int16;
					break;

				case EDataType.eTinyInt : 
					dataType	= OracleType.SByte;
					break;

				case EDataType.eUnsignedSmallInt :
					dataType	= OracleType.UInt16;
					break;

				case EDataType.eUnsignedTinyInt :
					dataType	= OracleType.Byte;
					break;

				case EDataType.eUnsignedInt :
					dataType	= OracleType.UInt32;
					break;

				case EDataType.eWChar :
					dataType	= OracleType.NChar;
					break;

				// Cursor is the Oracle type for REF CURSOR parameters; the SQL Server mapping has
				// no case for eCursor.
				case EDataType.eCursor :
					dataType	= OracleType.Cursor;
					break;

				default : 
					dataType	= OracleType.VarChar;
					break;
			
			}
			return dataType;
		}


	}
}
