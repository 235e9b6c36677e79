/*
 * Contract for reporting to Sentry: adding breadcrumbs with key-value data, starting a transaction
 * wrapper, and capturing exceptions, messages and whole events. CaptureException returns the id of
 * the captured event so callers can refer to it later.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Sentry;
using Service.Sdk.Tools;

namespace Service.Sdk.Interface
{
    [PublicAPI]
    public interface ISentryService
    {
        [PublicAPI]
        void AddBreadCrumbs(Dictionary<string, string> dict, string message, BreadcrumbType type, string category, BreadcrumbLevel level);
        
        [PublicAPI]
        SentryTransactionTools BeginTransaction(string name, string operation);

        [PublicAPI]
        SentryId CaptureException(Exception ex);

        [PublicAPI]
        void CaptureMessage(string message);

        [PublicAPI]
        void CaptureEvent(SentryEvent sentryEvent);
    }
}
