/*
 * Holds one backend call's HTTP status, body and serving route, or flags a transport failure
 * instead.
 */
namespace SyvoTia.Windows.Bootstrap;

using System.Net;

internal sealed record BackendTransportResponse(
    HttpStatusCode StatusCode,
    string Body,
    bool UsedPrimaryRoute,
    bool IsTransportFailure)
{
    internal bool IsSuccessfulHttpResponse =>
        !IsTransportFailure &&
        (int)StatusCode is >= 200 and < 300;

    /// <summary>
    /// Status is left at its default with an empty body, so IsSuccessfulHttpResponse reports false.
    /// </summary>
    internal static BackendTransportResponse TransportFailure(bool usedPrimaryRoute) =>
        new(default(HttpStatusCode), string.Empty, usedPrimaryRoute, IsTransportFailure: true);
}
