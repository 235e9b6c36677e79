using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Exceptions;

namespace WaiterServer.Application.PreviewFeatures.V9PreviewActions
{
	public abstract partial class PreviewActions
	{
		/// <summary>
		/// Runs a payment or fiscal printing call of the front: a failure that is not the front's own
		/// exception comes back as a failed payment; a call the front lacks reaches TryExecutePreviewAction.
		/// </summary>
		protected static void WrapPaymentException(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex) when (!(ex is FrontApiException || ex is MissingMemberException || ex is FileNotFoundException))
			{
				_logger.LogError(ex, "Payment action failed");
				throw new PaymentActionFailedException(ex.Message, ex.GetType().Name, ex.Message);
			}
		}
	}
}
