// Stands in for the front's API: the contract of the cloud API client (the log and the external
// operations the transport client works through, cloud operations a plug-in offers to the cloud).
using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.CloudApi.Client
{
    public interface ICloudApiClientLog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    /// <summary>The front's external operations as the transport client uses them.</summary>
    public interface ICloudApiExternalOperations
    {
        TResponse CallExternalOperation<TRequest, TResponse>(int pluginModuleId, string serviceName, string operationName, TRequest request, SerializationBinder binder = null);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<TRequest, TResponse> callback);
    }

    /// <summary>Handed to <see cref="Transport.Client.CloudContext.Register"/>: the cloud operations of its assembly are offered to the cloud.</summary>
    public interface ICloudServiceFactory
    {
    }

    /// <summary>Marks a method the cloud may call: one argument, read from the JSON body the cloud sends.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CloudOperationAttribute : Attribute
    {
    }

    public class ExternalOperationCallingException : Exception
    {
        public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, string message, Exception inner = null) : base(message, inner) => Reason = reason;
        public ExternalOperationCallingExceptionReason Reason { get; }
    }
}
