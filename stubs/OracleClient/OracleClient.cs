/*
 * Stand-in for Oracle's client (System.Data.OracleClient), which needs Oracle's native library and an
 * Oracle server that cannot be had here. Only the members the library calls are present, and each hands
 * the real work to PostgreSQL through Npgsql: the connection string is a PostgreSQL one, OracleType maps
 * to the nearest PostgreSQL type, a stored procedure call runs the PostgreSQL function of that name, and
 * an output parameter of type Cursor is not sent (the function's rows are what the reader reads).
 */
using System.Collections.Generic;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.OracleClient
{
	public enum OracleType
	{
		Blob, Byte, Char, Cursor, DateTime, Double, Float, Int16, Int32, NChar, Number, NVarChar, SByte, Timestamp, UInt16, UInt32, VarChar
	}

	public sealed class OracleConnection
	{
		internal readonly NpgsqlConnection Inner;

		public OracleConnection(string connectionString)
		{
			Inner = new NpgsqlConnection(connectionString);
		}

		public void Open() { Inner.Open(); }
		public void Close() { Inner.Close(); }
	}

	public sealed class OracleParameter
	{
		internal readonly NpgsqlParameter Inner;
		internal readonly OracleType Type;

		public OracleParameter(string name, OracleType oracleType)
		{
			Type = oracleType;
			Inner = new NpgsqlParameter(name, ToNpgsql(oracleType));
		}

		public OracleParameter(string name, OracleType oracleType, int size) : this(name, oracleType)
		{
			Size = size;
		}

		public string ParameterName { get { return Inner.ParameterName; } }
		public ParameterDirection Direction { get { return Inner.Direction; } set { Inner.Direction = value; } }
		public int Size { get { return Inner.Size; } set { Inner.Size = value; } }
		public object Value { get { return Inner.Value; } set { Inner.Value = value; } }

		private static NpgsqlDbType ToNpgsql(OracleType type)
		{
			switch (type)
			{
				case OracleType.Blob: return NpgsqlDbType.Bytea;
				case OracleType.Char:
				case OracleType.NChar: return NpgsqlDbType.Char;
				case OracleType.Cursor: return NpgsqlDbType.Refcursor;
				case OracleType.DateTime:
				case OracleType.Timestamp: return NpgsqlDbType.Timestamp;
				case OracleType.Double: return NpgsqlDbType.Double;
				case OracleType.Float: return NpgsqlDbType.Real;
				case OracleType.Byte:
				case OracleType.Int16:
				case OracleType.SByte: return NpgsqlDbType.Smallint;
				case OracleType.UInt16:
				case OracleType.Int32: return NpgsqlDbType.Integer;
				case OracleType.UInt32: return NpgsqlDbType.Bigint;
				case OracleType.Number: return NpgsqlDbType.Numeric;
				default: return NpgsqlDbType.Varchar;
			}
		}
	}

	public sealed class OracleParameterCollection
	{
		private readonly List<OracleParameter> _parameters = new List<OracleParameter>();
		private readonly NpgsqlParameterCollection _inner;

		internal OracleParameterCollection(NpgsqlParameterCollection inner)
		{
			_inner = inner;
		}

		public OracleParameter Add(OracleParameter parameter)
		{
			_parameters.Add(parameter);
			if (parameter.Type != OracleType.Cursor)
				_inner.Add(parameter.Inner);
			return parameter;
		}

		public void Clear()
		{
			_parameters.Clear();
			_inner.Clear();
		}

		public OracleParameter this[string name]
		{
			// A name that matches no parameter gives null here, where the real collection throws
			// IndexOutOfRangeException; a Cursor parameter is still found by name although it was
			// never sent.
			get { return _parameters.Find(p => p.ParameterName == name); }
		}
	}

	public sealed class OracleCommand : IDisposable
	{
		internal readonly NpgsqlCommand Inner;

		public OracleCommand(string commandText, OracleConnection connection)
		{
			Inner = new NpgsqlCommand(commandText, connection.Inner);
			Parameters = new OracleParameterCollection(Inner.Parameters);
		}

		public OracleParameterCollection Parameters { get; private set; }
		public string CommandText { get { return Inner.CommandText; } set { Inner.CommandText = value; } }
		public CommandType CommandType { get { return Inner.CommandType; } set { Inner.CommandType = value; } }

		public int ExecuteNonQuery() { return Inner.ExecuteNonQuery(); }
		public object ExecuteScalar() { return Inner.ExecuteScalar(); }
		public OracleDataReader ExecuteReader() { return new OracleDataReader(Inner.ExecuteReader()); }
		public void Dispose() { Inner.Dispose(); }
	}

	public sealed class OracleDataReader
	{
		private readonly NpgsqlDataReader _inner;

		internal OracleDataReader(NpgsqlDataReader inner)
		{
			_inner = inner;
		}

		public object this[string name] { get { return _inner[name]; } }
		public int FieldCount { get { return _inner.FieldCount; } }

		public bool Read() { return _inner.Read(); }
		public void Close() { _inner.Close(); }
		public object GetValue(int i) { return _inner.GetValue(i); }
		public int GetOrdinal(string name) { return _inner.GetOrdinal(name); }
		public string GetName(int i) { return _inner.GetName(i); }

		public long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length)
		{
			return _inner.GetBytes(i, dataIndex, buffer, bufferIndex, length);
		}
	}

	public sealed class OracleDataAdapter
	{
		internal readonly NpgsqlDataAdapter Inner;

		public OracleDataAdapter(OracleCommand selectCommand)
		{
			Inner = new NpgsqlDataAdapter(selectCommand.Inner);
		}

		public DataTableMappingCollection TableMappings { get { return Inner.TableMappings; } }

		public int Fill(DataSet dataSet) { return Inner.Fill(dataSet); }
		public int Fill(DataSet dataSet, string srcTable) { return Inner.Fill(dataSet, srcTable); }
		public int Update(DataSet dataSet) { return Inner.Update(dataSet); }
		public int Update(DataSet dataSet, string srcTable) { return Inner.Update(dataSet, srcTable); }
	}

	public sealed class OracleCommandBuilder
	{
		private readonly NpgsqlCommandBuilder _inner;

		public OracleCommandBuilder(OracleDataAdapter adapter)
		{
			_inner = new NpgsqlCommandBuilder(adapter.Inner);
		}
	}
}
