// Stands in for the front's API: the transport client that carries a plug-in's calls to the cloud.
// A call goes as a JSON request through the cloud connector's external operation
// (CloudApiOut.CloudApiCall of module 21035801); the cloud reaches the plug-in through the external
// operations CloudContext registers for its [CloudOperation] methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.Transport.Contracts;
using Brarovo.Front.Api.Transport.Contracts.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brarovo.Front.Api.Transport.Contracts
{
    public class CallSettings
    {
        public CallSettings(Guid? correlationId = null, TimeSpan? timeout = null)
        {
            CorrelationId = correlationId ?? Guid.NewGuid();
            Timeout = timeout;
        }

        public Guid CorrelationId { get; }
        public TimeSpan? Timeout { get; }
    }

    public class Request
    {
        public Request(CallSettings callSettings, string route, string body)
        {
            CallSettings = callSettings;
            Route = route;
            Body = body;
        }

        public CallSettings CallSettings { get; }
        public string Route { get; }
        public string Body { get; }
    }

    /// <summary>The cloud's answer; a non-empty <see cref="ExceptionType"/> means the call failed and <see cref="Body"/> holds the error.</summary>
    public class Response
    {
        public Response(string body, string exceptionType = null)
        {
            Body = body;
            ExceptionType = exceptionType;
        }

        public string Body { get; }
        public string ExceptionType { get; }
    }
}

namespace Brarovo.Front.Api.Transport.Contracts.Exceptions
{
    public class ConnectionNotInitializedException : Exception
    {
        public ConnectionNotInitializedException(string message) : base(message) { }
    }

    public class ExchangeDisabledException : Exception
    {
        public ExchangeDisabledException(string message) : base(message) { }
    }
}

namespace Transport.Utils
{
    public static class JsonExtensions
    {
        // Exceptions are read through their constructor, not as ISerializable.
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { IgnoreSerializableInterface = true }
        };

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type) => JsonConvert.DeserializeObject(json, type, Settings);

        public static string ToJson(object value) => JsonConvert.SerializeObject(value, Settings);
    }
}

namespace Brarovo.Front.Api.Transport.Client
{
    public class TransportClient
    {
        public const int CloudConnectorModuleId = 21035801;

        private readonly ICloudApiClientLog log;
        private readonly ICloudApiExternalOperations operations;

        public TransportClient(ICloudApiClientLog log, ICloudApiExternalOperations operations)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
        }

        /// <summary>Sends the request to the cloud route; a failed call throws the transport's exception, other cloud errors an InvalidOperationException naming their type and body.</summary>
        public void CallTransportWeb<TRequest>(string apiRoute, TRequest request, CallSettings callSettings = null) where TRequest : class
        {
            var response = operations.CallExternalOperation<Request, Response>(CloudConnectorModuleId, "CloudApiOut", "CloudApiCall",
                new Request(callSettings ?? new CallSettings(), apiRoute, global::Transport.Utils.JsonExtensions.ToJson(request)));
            if (string.IsNullOrEmpty(response?.ExceptionType))
                return;
            log.Error($"Cloud call {apiRoute} failed: {response.ExceptionType}");
            if (response.ExceptionType == typeof(ConnectionNotInitializedException).FullName)
                throw new ConnectionNotInitializedException(response.Body);
            if (response.ExceptionType == typeof(ExchangeDisabledException).FullName)
                throw new ExchangeDisabledException(response.Body);
            throw new InvalidOperationException($"Cloud call failed: [ExceptionType: \"{response.ExceptionType}\", ExceptionBody: \"{response.Body}\"]");
        }
    }

    public class CloudContext : IDisposable
    {
        private readonly ICloudApiClientLog log;
        private readonly ICloudApiExternalOperations operations;
        private readonly List<IDisposable> registrations = new List<IDisposable>();

        public CloudContext(ICloudApiClientLog log, ICloudApiExternalOperations operations)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
        }

        /// <summary>
        /// Offers each [CloudOperation] method of the factory's assembly to the cloud as the external
        /// operation "&lt;class name&gt;.&lt;method name&gt;"; an instance method runs on the class's static Instance.
        /// </summary>
        public void Register(ICloudServiceFactory factory)
        {
            const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            foreach (var type in factory.GetType().Assembly.GetTypes())
            foreach (var method in type.GetMethods(All).Where(m => m.IsDefined(typeof(CloudOperationAttribute))))
            {
                var instance = method.IsStatic ? null : type.GetField("Instance", All)?.GetValue(null);
                var argumentType = method.GetParameters().Single().ParameterType;
                registrations.Add(operations.RegisterExternalOperation<Request, Response>(type.Name, method.Name, request =>
                {
                    log.Info($"Cloud operation {type.Name}.{method.Name} called");
                    var result = method.Invoke(instance, new[] { global::Transport.Utils.JsonExtensions.FromJson(request.Body, argumentType) });
                    return new Response(result == null ? null : global::Transport.Utils.JsonExtensions.ToJson(result));
                }));
            }
        }

        public void Dispose()
        {
            registrations.ForEach(r => r.Dispose());
            registrations.Clear();
        }
    }
}
