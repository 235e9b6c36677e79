/*
 * Wraps one Sentry transaction inside its own pushed scope, so work done between construction and
 * Dispose is reported under that transaction. Breadcrumbs, messages and exceptions are forwarded
 * to the given ISentryService, while child spans come straight from the transaction. Disposing
 * finishes the transaction and then pops the scope.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Sentry;
using Service.Sdk.Interface;

namespace Service.Sdk.Tools
{
    public class SentryTransactionTools : IDisposable
    {
        private readonly IDisposable _scope;
        private readonly ITransactionTracer _transaction;
        private readonly ISentryService _service;
        public string Name { get; }

        [PublicAPI]
        public SentryTransactionTools(ISentryService service, string name, string operation)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Name = name ?? throw new ArgumentNullException(nameof(name));

            // The scope is pushed before the transaction is bound to it, so the binding goes away
            // when the scope is disposed rather than staying on the outer scope.
            _scope = SentrySdk.PushScope();
            _transaction = SentrySdk.StartTransaction(name, operation);
            SentrySdk.ConfigureScope(scope =>
            {
                scope.Transaction = _transaction;
            });
        }

        [PublicAPI]
        public ISpan StartChild(string name, string operation)
        {
            return _transaction.StartChild(name, operation);
        }

        [PublicAPI]
        public void AddBreadcrumb(Dictionary<string, string> dict, string message, BreadcrumbType type, string category, BreadcrumbLevel level)
        {
            _service.AddBreadCrumbs(dict, message, type, category, level);
        }

        [PublicAPI]
        public void CaptureMessage(string message)
        {
            _service.CaptureMessage(message);
        }

        [PublicAPI]
        public void CaptureException(Exception ex)
        {
            _service.CaptureException(ex);
        }

        [PublicAPI]
        public void Finish()
        {
            _transaction.Finish();
        }

        [PublicAPI]
        public void Dispose()
        {
            // Finish runs before the scope is released, while the transaction is still the current
            // one.
            Finish();
            _scope.Dispose();
        }
    }
}
