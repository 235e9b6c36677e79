/*
 * Base helpers that run a front call and log instead of failing when the running front lacks the
 * member or assembly.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.PreviewFeatures.V9PreviewActions
{
	public abstract partial class PreviewActions
	{
		protected static readonly ILogger<PreviewActions> _logger = LogHost.GetLogger<PreviewActions>();
		
		protected static T TryExecutePreviewAction<T>(Func<T> action, T defaultValue)
		{
			try
			{
				return action();
			}
			catch (Exception ex) when (ex is MissingMemberException || ex is FileNotFoundException)
			{
				_logger.LogInformation("Front is not supported this operations");
				return defaultValue;
			}
		}

		protected static void TryExecutePreviewAction(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex) when (ex is MissingMemberException || ex is FileNotFoundException)
			{
				_logger.LogInformation("Front is not supported this operations");
			}
		}
	}
}
