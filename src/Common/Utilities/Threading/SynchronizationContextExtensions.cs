using System;
using System.Threading;

namespace Quatezo.Common.Utilities.Threading
{
	public static class SynchronizationContextExtensions
	{
		/// <summary>
		/// Runs the action on the context without waiting for it.
		/// </summary>
		public static void Post(this SynchronizationContext context, Action action)
		{
			// The state argument is left null because the lambda captures the action instead.
			context.Post(state => action(), null);
		}

		/// <summary>
		/// Runs the action on the context and waits until it has run.
		/// </summary>
		public static void Send(this SynchronizationContext context, Action action)
		{
			context.Send(state => action(), null);
		}
	}
}
