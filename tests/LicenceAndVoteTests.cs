/*
 * Checks two kinds of state shared beyond a single object: a machine-wide registry value under
 * which every DbObject constructor throws a licence error, and the static transaction vote that
 * each Connection and DbObject records in ContextUtil. Db only makes DbObject's constructors and
 * protected voting methods callable from the tests. The Licence collection turns off parallel
 * runs, because another test running at the same time would see the registry value or the vote
 * change underneath it.
 */
using System;
using System.EnterpriseServices;
using JalmeLia;
using Microsoft.Win32;
using Xunit;

namespace JalmeLia.Tests
{
	public class Db : DbObject
	{
		public Db() : base() { }
		public Db(string connectionString, EDBProvider provider) : base(connectionString, provider) { }
		public Db(Connection connection) : base(connection) { }

		public void Vote(EStatus status) { SetStatus(status); }
		public void Complete() { SetComplete(); }
		public void Abort() { SetAbort(); }
	}

	[CollectionDefinition("Licence", DisableParallelization = true)]
	public class LicenceCollection { }

	[Collection("Licence")]
	public class LicenceTests
	{
		[Fact]
		public void EveryConstructorRefusesWhenADevelopmentEnvironmentHasNoLicence()
		{
			// Built while no InstallDir value exists, this instance must construct without
			// throwing, which is the case the later constructors are set against.
			new Db("Server=unused", EDBProvider.OLEDB).Dispose();
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\7.1");
			try
			{
				key.SetValue("InstallDir", "/opt/devenv");
				foreach (Func<Db> make in new Func<Db>[] { () => new Db(), () => new Db("x", EDBProvider.SQLCLIENT), () => new Db(new SqlConnection("x")) })
				{
					// Assert.Throws matches the exact type, so an exception of a subclass of
					// Exception would fail the test.
					Exception e = Assert.Throws<Exception>(() => make());
					Assert.StartsWith("This machine does not have a TierDeveloper Developer-Licence.", e.Message);
				}
			}
			finally
			{
				// Only the value is removed and the key is left in place, so later tests again run
				// without a development environment.
				key.DeleteValue("InstallDir");
				key.Close();
			}
		}

		[Fact]
		public void SetStatusVotesForEachProvidersConnection()
		{
			foreach (Connection connection in new Connection[] { new OleDbConnection("x"), new SqlConnection("x"), new OracleConnection("x") })
			{
				connection.SetStatus(EStatus.eAbort);
				Assert.Equal(TransactionVote.Abort, ContextUtil.MyTransactionVote);
				connection.SetStatus(EStatus.eComplete);
				Assert.Equal(TransactionVote.Commit, ContextUtil.MyTransactionVote);
				connection.SetAbort();
				Assert.Equal(TransactionVote.Abort, ContextUtil.MyTransactionVote);
				connection.SetComplete();
				Assert.Equal(TransactionVote.Commit, ContextUtil.MyTransactionVote);
			}
			Db db = new Db("x", EDBProvider.SQLCLIENT);
			db.Vote(EStatus.eAbort);
			Assert.Equal(TransactionVote.Abort, ContextUtil.MyTransactionVote);
			db.Complete();
			Assert.Equal(TransactionVote.Commit, ContextUtil.MyTransactionVote);
		}
	}
}
