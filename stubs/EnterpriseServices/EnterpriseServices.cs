/*
 * Stand-in for COM+ (System.EnterpriseServices), which Mono does not implement: there is no
 * transaction context here. ServicedComponent is a plain disposable base class, and ContextUtil
 * records the last transaction vote in MyTransactionVote so a caller can read it back.
 */
using System;

namespace System.EnterpriseServices
{
	public enum TransactionVote
	{
		Commit = 0,
		Abort = 1
	}

	public class ServicedComponent : IDisposable
	{
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}

	public sealed class ContextUtil
	{
		private ContextUtil()
		{
		}

		public static TransactionVote MyTransactionVote { get; private set; }

		public static void SetAbort()
		{
			MyTransactionVote = TransactionVote.Abort;
		}

		public static void SetComplete()
		{
			MyTransactionVote = TransactionVote.Commit;
		}
	}
}
