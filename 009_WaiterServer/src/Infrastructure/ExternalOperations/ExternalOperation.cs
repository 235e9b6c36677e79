/*
 * Base for calls to operations that other plugins publish through IOperationService, each
 * identified by the ServiceName and OperationName pair that subclasses supply.
 * GetExternalOperations filters the host's list by that pair. Exist and Execute both treat the
 * operation as available only when exactly one plugin offers it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Exceptions;

namespace WaiterServer.Infrastructure.ExternalOperations {
    public abstract class ExternalOperation<TRequest, TResponse> {
        protected abstract ILogger Logger { get; }
        public abstract string ServiceName { get; }

        public abstract string OperationName { get; }

        public virtual bool Exist(IOperationService operationService) => GetExternalOperations(operationService).Count == 1;

        public TResponse Execute(TRequest request, IOperationService operationService) {
            var operations = GetExternalOperations(operationService);
            // With none or several matches the call is skipped and default(TResponse) is returned,
            // for example false for bool and null for string.
            switch (operations.Count) {
                case 0:
                    return default;
                case 1:
                    return operationService.CallExternalOperation<TRequest, TResponse>(operations[0].pluginId, ServiceName, OperationName, request);
                default:
                    Logger.LogWarning("Found more then one external operation (service name: {ServiceName}, operation name: {OperationName})", ServiceName, OperationName);
                    return default;
            }
        }

        protected List<(int pluginId, string serviceName, string name)> GetExternalOperations(IOperationService operationService)
            => operationService.GetExternalOperations().Where(x => x.serviceName == ServiceName && x.name == OperationName).ToList();
    }
}
