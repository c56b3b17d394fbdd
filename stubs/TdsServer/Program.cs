/*
 * Stand-in for SQL Server, which cannot be had here. A small TDS 7.4 listener on 127.0.0.1 that speaks just
 * what Mono's SqlClient sends for the library's calls (login, SQL batches, sp_executesql and stored procedure
 * RPCs, SqlCommandBuilder's schema request) and hands each request to PostgreSQL through Npgsql, one
 * PostgreSQL connection per client connection. The SQL goes through as it is, but [bracketed] names become
 * "quoted" ones and @@IDENTITY becomes lastval(); a stored procedure is the PostgreSQL function of that name.
 * Settings: JALMELIA_TDS_PORT (14339) and JALMELIA_PG, the PostgreSQL connection string whose user, password
 * and database the client's login replaces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace TdsServer
{
	public static class Program
	{
		public static void Main()
		{
			int port = int.Parse(Environment.GetEnvironmentVariable("JALMELIA_TDS_PORT") ?? "14339");
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("TDS stand-in listening on 127.0.0.1:" + port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
			}
		}
	}

	internal sealed class Session
	{
		private readonly TcpClient _client;
		private readonly Stream _stream;
		private NpgsqlConnection _pg;

		public Session(TcpClient client)
		{
			_client = client;
			_stream = client.GetStream();
		}

		public void Run()
		{
			try
			{
				byte type;
				byte[] payload;
				while (ReadMessage(out type, out payload))
				{
					Tokens reply = new Tokens();
					switch (type)
					{
						// The same fixed reply goes back whatever the client's request contains,
						// where SQL Server answers according to the options the client sends.
						case 0x12: reply.Bytes(0x00, 0x00, 0x0b, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xff, 0x0c, 0x00, 0x0f, 0xa0, 0x00, 0x00, 0x02); break;
						case 0x10: Login(payload, reply); break;
						case 0x01: Batch(payload, reply); break;
						case 0x03: Rpc(payload, reply); break;
						case 0x06: reply.Done(0xfd, 0x20, 0); break;
						default: reply.Error("Unsupported TDS message type " + type, 0xfd); break;
					}
					Send(reply.ToArray());
					if (type == 0x10 && _pg == null) break;
				}
			}
			catch (Exception e)
			{
				if (!(e is IOException)) Console.WriteLine(e);
			}
			finally
			{
				if (_pg != null) _pg.Dispose();
				_client.Close();
			}
		}

		private bool ReadMessage(out byte type, out byte[] payload)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			payload = null;
			do
			{
				if (!ReadExactly(header)) return false;
				type = header[0];
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadExactly(body)) return false;
				message.Write(body, 0, body.Length);
			} while ((header[1] & 0x01) == 0);
			payload = message.ToArray();
			return true;
		}

		private bool ReadExactly(byte[] buffer)
		{
			for (int read = 0, n; read < buffer.Length; read += n)
				if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
			return true;
		}

		private void Send(byte[] message)
		{
			const int chunk = 4088;
			byte packet = 1;
			for (int at = 0; at < message.Length || at == 0; at += chunk)
			{
				int length = Math.Min(chunk, message.Length - at);
				bool last = at + length >= message.Length;
				byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 };
				_stream.Write(header, 0, 8);
				_stream.Write(message, at, length);
				if (last) break;
			}
		}

		private static string LoginString(byte[] p, int offsetAt)
		{
			int offset = BitConverter.ToUInt16(p, offsetAt), chars = BitConverter.ToUInt16(p, offsetAt + 2);
			return Encoding.Unicode.GetString(p, offset, chars * 2);
		}

		private void Login(byte[] p, Tokens reply)
		{
			int offset = BitConverter.ToUInt16(p, 44), length = BitConverter.ToUInt16(p, 46) * 2;
			byte[] password = new byte[length];
			for (int i = 0; i < length; i++)
			{
				byte b = (byte)(p[offset + i] ^ 0xa5);
				password[i] = (byte)((b << 4) | (b >> 4));
			}
			NpgsqlConnectionStringBuilder settings = new NpgsqlConnectionStringBuilder(
				Environment.GetEnvironmentVariable("JALMELIA_PG") ?? "Host=127.0.0.1;Port=54329");
			settings.Username = LoginString(p, 40);
			settings.Password = Encoding.Unicode.GetString(password);
			string database = LoginString(p, 68);
			if (database.Length > 0) settings.Database = database;
			NpgsqlConnection pg = new NpgsqlConnection(settings.ConnectionString);
			try
			{
				pg.Open();
			}
			catch (Exception e)
			{
				pg.Dispose();
				reply.Error(e.Message, 0xfd, 18456, 14);
				return;
			}
			_pg = pg;
			reply.Byte(0xad);
			// The server name and version sent back are fixed, whatever PostgreSQL is behind them.
			byte[] server = Encoding.Unicode.GetBytes("Microsoft SQL Server");
			reply.UShort(10 + server.Length);
			reply.Bytes(0x01, 0x74, 0x00, 0x00, 0x04, (byte)(server.Length / 2));
			reply.Raw(server);
			reply.Bytes(0x0c, 0x00, 0x0f, 0xa0);
			reply.Bytes(0xe3, 0x08, 0x00, 0x07, 0x05);
			reply.Raw(Tokens.Collation);
			reply.Byte(0x00);
			reply.Done(0xfd, 0, 0);
		}

		private static string Translate(string sql)
		{
			sql = Regex.Replace(sql, @"\[([^\]]*)\]", "\"$1\"");
			return Regex.Replace(sql, "@@IDENTITY", "lastval()", RegexOptions.IgnoreCase);
		}

		private void Batch(byte[] p, Tokens reply)
		{
			int headers = BitConverter.ToInt32(p, 0);
			Execute(Encoding.Unicode.GetString(p, headers, p.Length - headers), new List<NpgsqlParameter>(), reply, 0xfd);
		}

		/// <summary>Runs a batch (done token DONE) or the statement of sp_executesql (DONEINPROC).</summary>
		private void Execute(string sql, List<NpgsqlParameter> parameters, Tokens reply, byte done)
		{
			// Only the text between the first SET FMTONLY ON; and the last SET FMTONLY OFF; is
			// run, for its schema only, and statements before or after that span are not run at
			// all, whereas SQL Server runs them normally.
			Match schema = Regex.Match(sql, "SET FMTONLY ON;(.*)SET FMTONLY OFF;", RegexOptions.Singleline);
			using (NpgsqlCommand command = new NpgsqlCommand(Translate(schema.Success ? schema.Groups[1].Value : sql), _pg))
			{
				command.Parameters.AddRange(parameters.ToArray());
				try
				{
					if (schema.Success)
						Schema(command, reply, done);
					else
						Results(command, reply, done);
					Finish(reply, done);
				}
				catch (Exception e)
				{
					reply.Error(e.Message, done == 0xfd ? (byte)0xfd : (byte)0xfe);
				}
			}
		}

		/// <summary>The last DONE must not have the MORE bit; a procedure's reply ends in its status and DONEPROC.</summary>
		private static void Finish(Tokens reply, byte done)
		{
			if (done == 0xfd)
				reply.ClearMore();
			else
			{
				reply.Bytes(0x79, 0, 0, 0, 0);
				reply.Done(0xfe, 0, 0);
			}
		}

		private static void Results(NpgsqlCommand command, Tokens reply, byte done)
		{
			using (NpgsqlDataReader reader = command.ExecuteReader())
			{
				bool any = false;
				do
				{
					if (reader.FieldCount == 0) continue;
					any = true;
					reply.Rows(reader);
					reply.Done(done, 0x11, reply.LastRowCount);
				} while (reader.NextResult());
				if (!any) reply.Done(done, reader.RecordsAffected >= 0 ? 0x11 : 0x01, Math.Max(0, reader.RecordsAffected));
			}
		}

		private static void Schema(NpgsqlCommand command, Tokens reply, byte done)
		{
			DataTable schema;
			using (NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
				schema = reader.GetSchemaTable();
			List<Column> columns = new List<Column>();
			List<string> tables = new List<string>();
			foreach (DataRow row in schema.Rows)
			{
				string table = row["BaseTableName"] as string;
				if (!string.IsNullOrEmpty(table) && !tables.Contains(table)) tables.Add(table);
				columns.Add(new Column((string)row["ColumnName"], (Type)row["DataType"], 0));
			}
			reply.Metadata(columns);
			reply.Byte(0xa4);
			Tokens names = new Tokens();
			foreach (string table in tables)
			{
				names.Byte(1);
				names.UShort(table.Length);
				names.Raw(Encoding.Unicode.GetBytes(table));
			}
			reply.Sized(names);
			reply.Byte(0xa5);
			Tokens info = new Tokens();
			for (int i = 0; i < schema.Rows.Count; i++)
			{
				DataRow row = schema.Rows[i];
				string baseName = row["BaseColumnName"] as string;
				bool renamed = !string.IsNullOrEmpty(baseName) && baseName != (string)row["ColumnName"];
				bool key = row["IsKey"] is bool && (bool)row["IsKey"];
				info.Bytes((byte)(i + 1), (byte)(tables.IndexOf(row["BaseTableName"] as string) + 1), (byte)((key ? 0x08 : 0) | (renamed ? 0x20 : 0)));
				if (renamed) info.BVarChar(baseName);
			}
			reply.Sized(info);
			reply.Done(done, 0x01, 0);
		}

		private void Rpc(byte[] p, Tokens reply)
		{
			Reader r = new Reader(p, BitConverter.ToInt32(p, 0));
			int nameLength = r.UShort();
			string procedure = nameLength == 0xffff ? null : r.Unicode(nameLength);
			// The procedure id is read and ignored, so every RPC sent by id rather than by name is
			// run as if it were sp_executesql.
			if (procedure == null) r.UShort();
			r.UShort();
			List<NpgsqlParameter> inputs = new List<NpgsqlParameter>();
			List<string> outputs = new List<string>();
			while (r.More)
			{
				string name = r.Unicode(r.Byte());
				byte status = r.Byte();
				object value = r.TypedValue();
				// Output flags only count for a named procedure; in sp_executesql an output
				// parameter is bound as an input and its value never comes back.
				if ((status & 0x01) != 0 && procedure != null)
					outputs.Add(name);
				else
					inputs.Add(new NpgsqlParameter(name, value));
			}
			if (procedure == null)
			{
				string sql = (string)inputs[0].Value;
				inputs.RemoveRange(0, Math.Min(2, inputs.Count));
				Execute(sql, inputs, reply, 0xff);
				return;
			}
			using (NpgsqlCommand command = new NpgsqlCommand(Translate(procedure), _pg) { CommandType = CommandType.StoredProcedure })
			{
				command.Parameters.AddRange(inputs.ToArray());
				try
				{
					using (NpgsqlDataReader reader = command.ExecuteReader())
					{
						// A procedure with output parameters sends no result set; the output
						// values are taken from the first row of the function's result, by column
						// name without the @, and are null when there is no row.
						if (outputs.Count == 0 && reader.FieldCount > 0)
						{
							reply.Rows(reader);
							reply.Done(0xff, 0x11, reply.LastRowCount);
						}
						bool read = outputs.Count > 0 && reader.Read();
						// The return status is always zero, where SQL Server sends the procedure's
						// own return value.
						reply.Bytes(0x79, 0, 0, 0, 0);
						for (int i = 0; i < outputs.Count; i++)
						{
							int ordinal = reader.GetOrdinal(outputs[i].TrimStart('@'));
							object value = read ? reader.GetValue(ordinal) : DBNull.Value;
							reply.Byte(0xac);
							reply.UShort(i);
							reply.BVarChar(outputs[i]);
							reply.Bytes(0x01, 0, 0, 0, 0);
							reply.UShort(0x0009);
							Column column = new Column(outputs[i], reader.GetFieldType(ordinal), Tokens.Scale(value));
							reply.Column(column);
							reply.Value(column, value);
						}
					}
					reply.Done(0xfe, 0, 0);
				}
				catch (Exception e)
				{
					reply.Error(e.Message, 0xfe);
				}
			}
		}
	}

	internal sealed class Column
	{
		public readonly string Name;
		public readonly Type Type;
		public readonly int Scale;

		public Column(string name, Type type, int scale)
		{
			Name = name;
			Type = type;
			Scale = scale;
		}
	}

	/// <summary>Reads the parameters of an RPC request.</summary>
	internal sealed class Reader
	{
		private readonly byte[] _p;
		private int _at;

		public Reader(byte[] p, int at)
		{
			_p = p;
			_at = at;
		}

		public bool More { get { return _at < _p.Length; } }
		public byte Byte() { return _p[_at++]; }
		public int UShort() { _at += 2; return BitConverter.ToUInt16(_p, _at - 2); }
		public int Int() { _at += 4; return BitConverter.ToInt32(_p, _at - 4); }

		public byte[] Take(int n)
		{
			byte[] bytes = new byte[n];
			Array.Copy(_p, _at, bytes, 0, n);
			_at += n;
			return bytes;
		}

		public string Unicode(int chars) { return Encoding.Unicode.GetString(Take(chars * 2)); }

		public object TypedValue()
		{
			byte type = Byte();
			switch (type)
			{
				case 0x26: case 0x68: case 0x6d: case 0x6e: case 0x6f: case 0x24:
				{
					Byte();
					int n = Byte();
					if (n == 0) return DBNull.Value;
					byte[] v = Take(n);
					switch (type)
					{
						case 0x26: return n == 8 ? BitConverter.ToInt64(v, 0) : n == 4 ? BitConverter.ToInt32(v, 0) : n == 2 ? BitConverter.ToInt16(v, 0) : (object)(short)v[0];
						case 0x68: return v[0] != 0;
						case 0x6d: return n == 8 ? BitConverter.ToDouble(v, 0) : (object)BitConverter.ToSingle(v, 0);
						case 0x6e: return (n == 8 ? ((long)BitConverter.ToInt32(v, 0) << 32) | BitConverter.ToUInt32(v, 4) : BitConverter.ToInt32(v, 0)) / 10000m;
						case 0x6f: return n == 8
							? new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0))
							: new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2));
						default: return new Guid(v);
					}
				}
				case 0x6a: case 0x6c:
				{
					Byte();
					Byte();
					int scale = Byte();
					int n = Byte();
					if (n == 0) return DBNull.Value;
					bool positive = Byte() == 1;
					BigInteger integer = new BigInteger(Take(n - 1).Concat(new byte[] { 0 }).ToArray());
					decimal value = (decimal)integer / (decimal)BigInteger.Pow(10, scale);
					return positive ? value : -value;
				}
				case 0xe7: case 0xef: case 0xa7: case 0xaf: case 0xa5: case 0xad:
				{
					int max = UShort();
					bool text = type != 0xa5 && type != 0xad;
					if (text) Take(5);
					byte[] v;
					if (max == 0xffff)
					{
						if (BitConverter.ToInt64(Take(8), 0) == -1) return DBNull.Value;
						MemoryStream plp = new MemoryStream();
						for (int n; (n = Int()) != 0;) plp.Write(Take(n), 0, n);
						v = plp.ToArray();
					}
					else
					{
						int n = UShort();
						if (n == 0xffff) return DBNull.Value;
						v = Take(n);
					}
					if (!text) return v;
					return type == 0xe7 || type == 0xef ? Encoding.Unicode.GetString(v) : Encoding.GetEncoding(1252).GetString(v);
				}
				case 0x23: case 0x63:
				{
					Int();
					Take(5);
					int n = Int();
					if (n == -1) return DBNull.Value;
					byte[] v = Take(n);
					return type == 0x63 ? Encoding.Unicode.GetString(v) : Encoding.GetEncoding(1252).GetString(v);
				}
				// Any parameter type not listed above is refused, so the request fails with this
				// exception's message.
				default: throw new NotSupportedException("TDS parameter type 0x" + type.ToString("x2"));
			}
		}
	}

	/// <summary>Builds a reply's token stream.</summary>
	internal sealed class Tokens
	{
		public static readonly byte[] Collation = { 0x09, 0x04, 0xd0, 0x00, 0x34 };
		/// <summary>Types sent with a 1-byte length, whose NULL is 00; the rest have a 2-byte length and NULL ffff.</summary>
		private static readonly Type[] FixedLength = { typeof(short), typeof(int), typeof(long), typeof(bool), typeof(float), typeof(double), typeof(DateTime), typeof(decimal) };
		private readonly MemoryStream _s = new MemoryStream();
		private long _moreAt = -1;
		public long LastRowCount;

		public byte[] ToArray() { return _s.ToArray(); }
		public void Byte(byte b) { _s.WriteByte(b); }
		public void Bytes(params byte[] b) { Raw(b); }
		public void Raw(byte[] b) { _s.Write(b, 0, b.Length); }
		public void UShort(int v) { Raw(BitConverter.GetBytes((ushort)v)); }
		public void Int(int v) { Raw(BitConverter.GetBytes(v)); }

		public void BVarChar(string s)
		{
			Byte((byte)s.Length);
			Raw(Encoding.Unicode.GetBytes(s));
		}

		public void Sized(Tokens body)
		{
			UShort((int)body._s.Length);
			Raw(body.ToArray());
		}

		public void Done(byte token, int status, long rows)
		{
			Byte(token);
			if ((status & 0x01) != 0) _moreAt = _s.Position;
			UShort(status);
			UShort(token == 0xfd ? 0xc1 : 0xe0);
			Raw(BitConverter.GetBytes(rows));
		}

		/// <summary>Clears the MORE bit of the last DONE, without which the client would wait for more.</summary>
		public void ClearMore()
		{
			_s.Position = _moreAt;
			int status = _s.ReadByte();
			_s.Position = _moreAt;
			_s.WriteByte((byte)(status & 0xfe));
			_s.Position = _s.Length;
		}

		public void Error(string message, byte done, int number = 50000, byte severity = 16)
		{
			Tokens body = new Tokens();
			body.Int(number);
			body.Bytes(1, severity);
			body.UShort(message.Length);
			body.Raw(Encoding.Unicode.GetBytes(message));
			body.BVarChar("localhost");
			body.BVarChar("");
			body.Int(1);
			Byte(0xaa);
			Sized(body);
			Done(done, 0x02, 0);
		}

		public static int Scale(object value)
		{
			return value is decimal ? (decimal.GetBits((decimal)value)[3] >> 16) & 0xff : 0;
		}

		public void Rows(NpgsqlDataReader reader)
		{
			List<object[]> rows = new List<object[]>();
			// Every row is read into memory before any metadata is written, because a decimal
			// column's scale is the largest scale among its values rather than the declared scale
			// SQL Server reports: values 1.5 and 2.25 give scale 2 and are sent as 150 and 225.
			int[] scales = new int[reader.FieldCount];
			while (reader.Read())
			{
				object[] values = new object[reader.FieldCount];
				reader.GetValues(values);
				for (int i = 0; i < values.Length; i++) scales[i] = Math.Max(scales[i], Scale(values[i]));
				rows.Add(values);
			}
			List<Column> columns = new List<Column>();
			for (int i = 0; i < reader.FieldCount; i++)
				columns.Add(new Column(reader.GetName(i), reader.GetFieldType(i), scales[i]));
			Metadata(columns);
			foreach (object[] values in rows)
			{
				Byte(0xd1);
				for (int i = 0; i < values.Length; i++) Value(columns[i], values[i]);
			}
			LastRowCount = rows.Count;
		}

		public void Metadata(List<Column> columns)
		{
			Byte(0x81);
			UShort(columns.Count);
			foreach (Column column in columns)
			{
				Int(0);
				UShort(0x0009);
				this.Column(column);
				BVarChar(column.Name);
			}
		}

		public void Column(Column column)
		{
			Type t = column.Type;
			if (t == typeof(short) || t == typeof(int)) Bytes(0x26, 0x04);
			else if (t == typeof(long)) Bytes(0x26, 0x08);
			else if (t == typeof(bool)) Bytes(0x68, 0x01);
			else if (t == typeof(float) || t == typeof(double)) Bytes(0x6d, 0x08);
			else if (t == typeof(DateTime)) Bytes(0x6f, 0x08);
			else if (t == typeof(decimal)) Bytes(0x6a, 0x11, 38, (byte)column.Scale);
			else if (t == typeof(byte[])) Bytes(0xa5, 0x40, 0x1f);
			else
			{
				// Any type not matched above, a Guid included, goes out as nvarchar holding its
				// invariant-culture text, where SQL Server would send the column's own type.
				Bytes(0xe7, 0x40, 0x1f);
				Raw(Collation);
			}
		}

		public void Value(Column column, object value)
		{
			Type t = column.Type;
			if (value == null || value is DBNull)
			{
				if (Array.IndexOf(FixedLength, t) < 0) UShort(0xffff); else Byte(0);
			}
			else if (t == typeof(short) || t == typeof(int)) { Byte(4); Int(Convert.ToInt32(value)); }
			else if (t == typeof(long)) { Byte(8); Raw(BitConverter.GetBytes((long)value)); }
			else if (t == typeof(bool)) Bytes(1, (byte)((bool)value ? 1 : 0));
			else if (t == typeof(float) || t == typeof(double)) { Byte(8); Raw(BitConverter.GetBytes(Convert.ToDouble(value))); }
			else if (t == typeof(DateTime))
			{
				TimeSpan since = (DateTime)value - new DateTime(1900, 1, 1);
				Byte(8);
				Int((int)Math.Floor(since.TotalDays));
				Int((int)Math.Round((since.TotalMilliseconds - Math.Floor(since.TotalDays) * 86400000) * 0.3));
			}
			else if (t == typeof(decimal))
			{
				decimal d = (decimal)value;
				BigInteger integer = BigInteger.Abs(new BigInteger(d * Pow10(column.Scale)));
				byte[] bytes = integer.ToByteArray();
				Bytes(0x11, (byte)(d < 0 ? 0 : 1));
				byte[] sixteen = new byte[16];
				Array.Copy(bytes, sixteen, Math.Min(16, bytes.Length));
				Raw(sixteen);
			}
			else
			{
				byte[] bytes = t == typeof(byte[]) ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
				UShort(bytes.Length);
				Raw(bytes);
			}
		}

		private static decimal Pow10(int n)
		{
			decimal p = 1;
			for (int i = 0; i < n; i++) p *= 10;
			return p;
		}
	}
}
