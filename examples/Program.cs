// A caller of the library: stores products given on the command line, reads them back, loads them into
// validated objects and sorts them. Usage: Example.exe [SQLCLIENT|ORACLECLIENT] name:quantity:category ...
using System;
using System.Collections;
using System.Data;
using JalmeLia;

namespace Example
{
	public class Inventory : DbObject
	{
		public Inventory(string connectionString, EDBProvider provider) : base(connectionString, provider) { }

		public void CreateTable()
		{
			// Dropping first lets each run start from an empty table, so the primary key on name
			// can only clash between two products given in the same run.
			PrepareCommand("DROP TABLE IF EXISTS example_products", false);
			ExecuteNonQuery();
			PrepareCommand("CREATE TABLE example_products (name varchar(20) PRIMARY KEY, quantity integer, category varchar(20))", false);
			ExecuteNonQuery();
		}

		public void Insert(string name, int quantity, string category)
		{
			PrepareCommand("INSERT INTO example_products (name, quantity, category) VALUES (@name, @quantity, @category)", false);
			// The size 20 matches the varchar(20) columns; the integer parameter is given no size.
			AddCmdParameter("@name", EDataType.eVarWChar, name, EParamDirection.eInput, 20);
			AddCmdParameter("@quantity", EDataType.eInteger, quantity, EParamDirection.eInput);
			AddCmdParameter("@category", EDataType.eVarWChar, category, EParamDirection.eInput, 20);
			ExecuteNonQuery();
		}

		public DataSet ReadAll()
		{
			// The quoted aliases keep the mixed-case names that getValue("Name"), the Product
			// fields and Fill's row["Quantity"] look up; unquoted aliases would take whatever case
			// the database gives them.
			PrepareCommand("SELECT name AS \"Name\", quantity AS \"Quantity\", category AS \"Category\" FROM example_products ORDER BY name", false);
			ExecuteReader();
			while (Read())
				Console.WriteLine("  read: {0} {1} {2}", getValue("Name"), getValue(1), getValue("Category"));
			ReleaseReader();
			// The rows are fetched again, this time into a DataSet whose table is named products,
			// the name Main looks the table up by.
			return GetDataSet("products");
		}

		public void Commit() { SetComplete(); }
	}

	public class Product : PersistentObject
	{
		public Product()
		{
			AddField(new PersistentField("Name", true, false, EDataType.eVarWChar));
			AddField(new PersistentRangeField("Quantity", false, false, EDataType.eInteger, 0, 100));
			// The three fields are looked up by these names through this[...], in the properties
			// below and in Products.Fill.
			AddField(new PersistentMembershipField("Category", false, false, null, EDataType.eVarWChar, new ArrayList { "office", "art" }));
		}

		public string Name { get { return (string)this["Name"].Value; } set { this["Name"].Value = value; } }
		/// <summary>
		/// A null Quantity reads as 0, so code that must tell a missing quantity from zero checks
		/// this["Quantity"].Null, as Main does.
		/// </summary>
		public int Quantity { get { return this["Quantity"].Null ? 0 : (int)this["Quantity"].Value; } set { this["Quantity"].Value = value; } }
		public string Category { get { return (string)this["Category"].Value; } set { this["Category"].Value = value; } }
	}

	public class Products : Collection
	{
		public void Fill(DataTable table)
		{
			foreach (DataRow row in table.Rows)
			{
				Product product = new Product();
				Load(table.Columns, row, product);
				// When Load leaves Quantity null, assigning the row's value again prints why: a
				// DBNull cell fails the int cast, and any exception from the setter is caught too;
				// either way the product is still added with Quantity null.
				if (product["Quantity"].Null)
				{
					try { product.Quantity = (int)row["Quantity"]; }
					catch (Exception e) { Console.WriteLine("  refused {0} = {1}: {2}", row["Name"], row["Quantity"], e.Message); }
				}
				Add(product);
			}
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			// first is 1 only when args[0] names an EDBProvider exactly, case included, so
			// "sqlclient" is taken as a product and fails when split.
			int first = args.Length > 0 && Enum.IsDefined(typeof(EDBProvider), args[0]) ? 1 : 0;
			EDBProvider provider = first == 1 ? (EDBProvider)Enum.Parse(typeof(EDBProvider), args[0]) : EDBProvider.SQLCLIENT;
			// ORACLECLIENT gets a PostgreSQL-style connection string; every other provider gets
			// the SQL Server-style one.
			string connectionString = provider == EDBProvider.ORACLECLIENT
				? Environment.GetEnvironmentVariable("JALMELIA_PG") ?? "Host=127.0.0.1;Port=54329;Username=jalmelia;Password=jalmelia;Database=jalmelia"
				: Environment.GetEnvironmentVariable("JALMELIA_SQL") ?? "Server=127.0.0.1," + (Environment.GetEnvironmentVariable("JALMELIA_TDS_PORT") ?? "14339") + ";Database=jalmelia;User ID=jalmelia;Password=jalmelia";

			Inventory inventory = new Inventory(connectionString, provider);
			Console.WriteLine("{0}: storing {1} products", provider, args.Length - first);
			inventory.CreateTable();
			for (int i = first; i < args.Length; i++)
			{
				// Each argument is name:quantity:category; a non-numeric quantity makes int.Parse
				// throw, a missing part throws on indexing, and parts after the third are ignored.
				string[] parts = args[i].Split(':');
				inventory.Insert(parts[0], int.Parse(parts[1]), parts[2]);
			}
			DataSet ds = inventory.ReadAll();
			// The DataSet was filled before the command is released and the object disposed, and a
			// DataSet keeps its rows after that, so ds stays usable.
			inventory.Commit();
			inventory.ReleaseCommand();
			inventory.Dispose();

			Products products = new Products();
			products.Fill(ds.Tables["products"]);
			AttributeComparer comparer = new AttributeComparer();
			comparer.AddAttribute("Category");
			// Quantity only orders products of the same category, highest first: office pen 5 and
			// office clip 9 come out as clip, then pen.
			comparer.AddAttribute("Quantity", CompareOrder.Descending);
			products.Sort(comparer);
			Console.WriteLine("sorted by category, then quantity descending:");
			foreach (Product product in products)
				Console.WriteLine("  {0,-8} {1,-8} {2}", product.Category, product.Name, product["Quantity"].Null ? "-" : product.Quantity.ToString());
			return 0;
		}
	}
}
