/*
 * Runs one shared set of database tests against each provider. ItemStore wraps DbObject with
 * insert, count, select, stored-procedure and binary-read helpers over a single table.
 * ProviderTests builds a fresh table through Store for each test and drives the command, reader,
 * DataSet and connection life cycle, and each subclass supplies the provider, connection string,
 * expected exception type and connection class. Every test ends with ReleaseCommand, and the
 * shared-connection test shows that releasing closes the connection and that the next command
 * opens it again.
 */
using System;
using System.Data;
using JalmeLia;
using Xunit;

namespace JalmeLia.Tests
{
	/// <summary>A caller's DbObject over one items table of its own.</summary>
	public class ItemStore : DbObject
	{
		/// <summary>
		/// The table name is joined straight into each SQL string and into the stored-procedure
		/// name.
		/// </summary>
		public readonly string Table;

		public ItemStore(string connectionString, EDBProvider provider, string table) : base(connectionString, provider) { Table = table; }
		public ItemStore(Connection connection, string table) : base(connection) { Table = table; }

		public void Run(string sql)
		{
			PrepareCommand(sql, false);
			ExecuteNonQuery();
		}

		public int Insert(string name, decimal price, byte[] data)
		{
			PrepareCommand("INSERT INTO " + Table + " (name, price, data) VALUES (@name, @price, @data)", false);
			// The size 20 matches the varchar(20) column, and the final flag sends a null name as
			// a database null.
			AddCmdParameter("@name", EDataType.eVarWChar, name, EParamDirection.eInput, 20, name == null);
			AddCmdParameter("@price", EDataType.eDecimal, price, EParamDirection.eInput);
			AddCmdParameter("@data", EDataType.eVarBinary, data, EParamDirection.eInput, data == null);
			return ExecuteNonQuery();
		}

		public object CountAbove(decimal price)
		{
			// Uses Prepare, while Run and Insert use PrepareCommand; the tests call both styles.
			Prepare("SELECT COUNT(*) FROM " + Table + " WHERE price > @price", false);
			AddCmdParameter("@price", EDataType.eDecimal, price, EParamDirection.eInput, 10);
			return ExecuteScalar();
		}

		public void SelectAll()
		{
			Prepare("SELECT id, name, price, data FROM " + Table + " ORDER BY id", false);
		}

		public bool NameIsNull() { return IsNull("name"); }

		public object AddTax(decimal price)
		{
			// The true argument selects a stored-procedure call named after the table. The output
			// parameter is read only after ExecuteNonQuery has run.
			Prepare("tax_" + Table, true);
			AddCmdParameter("@price", EDataType.eDecimal, price, EParamDirection.eInput);
			AddCmdParameter("@total", EDataType.eDecimal, EParamDirection.eOutput);
			ExecuteNonQuery();
			return getParameterValue("@total");
		}

		/// <summary>
		/// Uses its own Command, separate from the store's current command. getByteSize sizes the
		/// buffer, and each ReadBytes copies one slice into it. With 7 bytes and a chunk of 3, the
		/// reads cover offsets 0, 3 and 6, and the last one copies min(3, 1) = 1 byte.
		/// </summary>
		public byte[] ReadDataInChunks(int id, int chunk)
		{
			Command command = CreateCommand("SELECT data FROM " + Table + " WHERE id = @id", false);
			command.AddParameter("@id", EDataType.eInteger, id, EParamDirection.eInput);
			command.ExecuteReader();
			command.Read();
			byte[] data = new byte[command.getByteSize("data")];
			for (int at = 0; at < data.Length; at += chunk)
				command.ReadBytes("data", at, data, at, Math.Min(chunk, data.Length - at));
			return data;
		}
	}

	public abstract class ProviderTests
	{
		protected abstract EDBProvider Provider { get; }
		protected abstract string ConnectionString { get; }
		protected abstract Type ErrorType { get; }
		protected abstract Connection NewConnection();

		protected ItemStore Store(string table)
		{
			// The lowercase provider suffix gives each provider its own table, for example
			// "insert_sqlclient", and the table is dropped and recreated so every test starts
			// empty.
			ItemStore store = new ItemStore(ConnectionString, Provider, table + "_" + Provider.ToString().ToLower());
			store.Run("DROP TABLE IF EXISTS " + store.Table);
			store.Run("CREATE TABLE " + store.Table + " (id serial PRIMARY KEY, name varchar(20), price numeric(10,2), data bytea)");
			return store;
		}

		[Fact]
		public void InsertsWithParametersAndCounts()
		{
			ItemStore store = Store("insert");
			Assert.Equal(1, store.Insert("pen", 1.50m, new byte[] { 1 }));
			store.Insert(null, 9.99m, null);
			// Only the 9.99 row exceeds 2. Convert.ToInt64 absorbs the different integer types
			// that providers return for COUNT.
			Assert.Equal(1L, Convert.ToInt64(store.CountAbove(2m)));
			store.ReleaseCommand();
			store.Dispose();
		}

		[Fact]
		public void ReadsRowsByNameAndIndex()
		{
			ItemStore store = Store("read");
			store.Insert("pen", 1.50m, null);
			store.Insert(null, 2.25m, null);
			store.SelectAll();
			store.ExecuteReader();
			Assert.Equal(4, store.getFieldCount());
			Assert.Equal("price", store.getFieldName(2));
			Assert.True(store.Read());
			Assert.Equal("pen", store.getValue("name"));
			Assert.Equal(1.50m, store.getValue(2));
			Assert.False(store.NameIsNull());
			Assert.True(store.Read());
			Assert.True(store.NameIsNull());
			Assert.False(store.Read());
			store.ReleaseReader();
			store.SelectAll();
			store.ExecuteReader();
			Assert.True(store.Read());
			// The test expects an insert to succeed while the store's reader is still open on a
			// row.
			Assert.Equal(1, store.Insert("ink", 3m, null));
			store.ReleaseCommand();
		}

		[Fact]
		public void StoredProcedureFillsOutputParameter()
		{
			ItemStore store = Store("proc");
			store.Run("CREATE OR REPLACE FUNCTION tax_" + store.Table + "(price numeric, OUT total numeric) AS 'SELECT price * 1.2' LANGUAGE sql");
			// The function returns price * 1.2, so an input of 10 gives 12.
			Assert.Equal(12m, Convert.ToDecimal(store.AddTax(10m)));
			store.ReleaseCommand();
		}

		[Fact]
		public void FillsAndWritesBackDataSets()
		{
			ItemStore store = Store("dataset");
			store.Insert("pen", 1m, null);
			store.Insert("ink", 2m, null);
			store.SelectAll();
			DataSet ds = store.GetDataSet("items");
			Assert.Equal(2, ds.Tables["items"].Rows.Count);

			DataTable items = ds.Tables["items"];
			items.Rows[0]["price"] = 5m;
			items.Rows[1].Delete();
			DataRow added = items.NewRow();
			added["id"] = 100;
			added["name"] = "pad";
			items.Rows.Add(added);
			// Writes back one price update, one deletion (ink) and one insert (id 100, "pad").
			store.ProcessDataSet("items", ds);

			DataSet again = new DataSet();
			store.SelectAll();
			store.PopulateDataSet("again", ref again);
			DataTable rows = again.Tables["again"];
			Assert.Equal(2, rows.Rows.Count);
			Assert.Equal(5m, rows.Rows[0]["price"]);
			Assert.Equal("pad", rows.Rows[1]["name"]);

			DataSet plain = new DataSet();
			store.SelectAll();
			// Uses the default table name "Table" so that the ProcessDataSet overload without a
			// name finds it.
			store.PopulateDataSet("Table", ref plain);
			plain.Tables["Table"].Rows[1].Delete();
			store.ProcessDataSet(plain);
			Assert.Equal(1L, Convert.ToInt64(store.CountAbove(0m)));
			store.ReleaseCommand();
		}

		[Fact]
		public void ReadsBinaryColumns()
		{
			ItemStore store = Store("binary");
			byte[] data = new byte[] { 0, 1, 2, 250, 251, 252, 7 };
			store.Insert("blob", 1m, data);
			// An empty array reads back as empty, not null.
			store.Insert("empty", 1m, new byte[0]);
			store.SelectAll();
			store.ExecuteReader();
			store.Read();
			Assert.Equal(7L, store.getByteSize("data"));
			Assert.Equal(data, store.getBytes("data"));
			store.Read();
			Assert.Empty(store.getBytes("data"));
			store.ReleaseReader();
			Assert.Equal(data, store.ReadDataInChunks(1, 3));
			store.ReleaseCommand();
		}

		[Fact]
		public void SharesOneConnectionAndReopensAfterRelease()
		{
			string table = Store("shared").Table;
			Connection connection = NewConnection();
			ItemStore first = new ItemStore(connection, table);
			ItemStore second = new ItemStore(connection, table);
			first.Insert("pen", 1m, null);
			Assert.True(connection.IsOpen());
			Assert.Equal(1L, Convert.ToInt64(second.CountAbove(0m)));
			second.ReleaseCommand();
			// Releasing either store's command closes the shared connection, even though the other
			// store still uses it.
			Assert.False(connection.IsOpen());
			first.Insert("ink", 2m, null);
			Assert.Equal(2L, Convert.ToInt64(first.CountAbove(0m)));
			Assert.True(connection.IsOpen());
			first.ReleaseCommand();
			first.Dispose();
		}

		[Fact]
		public void SqlErrorsSurface()
		{
			ItemStore store = Store("error");
			Exception e = Assert.Throws(ErrorType, () => store.Run("SELECT * FROM no_such_table"));
			Assert.Contains("no_such_table", e.Message);
			// After a failing statement, the same store can still run a new query.
			Assert.Equal(0L, Convert.ToInt64(store.CountAbove(0m)));
			store.ReleaseCommand();
		}
	}

	public class OracleProviderTests : ProviderTests
	{
		protected override EDBProvider Provider { get { return EDBProvider.ORACLECLIENT; } }
		protected override string ConnectionString
		{
			get { return Environment.GetEnvironmentVariable("JALMELIA_PG") ?? "Host=127.0.0.1;Port=54329;Username=jalmelia;Password=jalmelia;Database=jalmelia"; }
		}
		/// <summary>
		/// The exception type the base SqlErrorsSurface test expects this provider to throw.
		/// </summary>
		protected override Type ErrorType { get { return typeof(Npgsql.PostgresException); } }
		protected override Connection NewConnection() { return new OracleConnection(ConnectionString); }
	}

	public class SqlProviderTests : ProviderTests
	{
		protected override EDBProvider Provider { get { return EDBProvider.SQLCLIENT; } }
		protected override string ConnectionString
		{
			// An environment variable can override the whole connection string, or just the port
			// in the built-in default.
			get { return Environment.GetEnvironmentVariable("JALMELIA_SQL") ?? "Server=127.0.0.1," + (Environment.GetEnvironmentVariable("JALMELIA_TDS_PORT") ?? "14339") + ";Database=jalmelia;User ID=jalmelia;Password=jalmelia"; }
		}
		protected override Type ErrorType { get { return typeof(System.Data.SqlClient.SqlException); } }
		protected override Connection NewConnection() { return new SqlConnection(ConnectionString); }

		[Fact]
		public void GivesTheIdentityOfTheRowJustInserted()
		{
			ItemStore store = Store("identity");
			store.Insert("pen", 1m, null);
			store.Insert("ink", 1m, null);
			// After two inserts, the identity reported for the last row is 2.
			Assert.Equal(2L, Convert.ToInt64(store.getIDNTValue("id")));
			store.ReleaseCommand();
		}
	}
}
