/*
 * Lists the breadcrumb kinds passed to the Sentry service, each carrying its lowercase name as an
 * EnumMember value for serializers that read that attribute.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Service.Sdk.Tools
{
    [PublicAPI]
    public enum BreadcrumbType
    {
        [EnumMember(Value = "default")] Default,
        [EnumMember(Value = "debug")] Debug,
        [EnumMember(Value = "error")] Error,
        [EnumMember(Value = "navigation")] Navigation,
        [EnumMember(Value = "http")] Http,
        [EnumMember(Value = "info")] Info,
        [EnumMember(Value = "query")] Query,
        [EnumMember(Value = "transaction")] Transaction,
        [EnumMember(Value = "ui")] Ui,
        [EnumMember(Value = "user")] User
    }
}
