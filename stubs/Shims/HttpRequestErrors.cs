// Stand-ins for HttpRequestException.StatusCode, HttpRequestException.HttpRequestError and the
// HttpRequestError enum, which .NET Framework 4.8 lacks. The status code travels in Exception.Data;
// the error kind is derived from the inner WebException, SocketException or AuthenticationException.
#if NETFRAMEWORK
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;

namespace System.Net.Http;

internal enum HttpRequestError
{
    Unknown, NameResolutionError, ConnectionError, SecureConnectionError, HttpProtocolError,
    ExtendedConnectNotSupported, VersionNegotiationError, UserAuthenticationError, ProxyTunnelError,
    InvalidResponse, ResponseEnded, ConfigurationLimitExceeded,
}

internal static class HttpRequestExceptionShim
{
    const string StatusKey = "HttpRequestException.StatusCode";

    extension(HttpRequestException exception)
    {
        public HttpStatusCode? StatusCode => exception.Data[StatusKey] as HttpStatusCode?;

        public HttpRequestError HttpRequestError
        {
            get
            {
                for (Exception? inner = exception.InnerException; inner is not null; inner = inner.InnerException)
                {
                    switch (inner)
                    {
                        case AuthenticationException: return HttpRequestError.SecureConnectionError;
                        case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData }:
                            return HttpRequestError.NameResolutionError;
                        case SocketException: return HttpRequestError.ConnectionError;
                        case WebException web:
                            switch (web.Status)
                            {
                                case WebExceptionStatus.NameResolutionFailure: return HttpRequestError.NameResolutionError;
                                case WebExceptionStatus.ProxyNameResolutionFailure: return HttpRequestError.ProxyTunnelError;
                                case WebExceptionStatus.SecureChannelFailure or WebExceptionStatus.TrustFailure: return HttpRequestError.SecureConnectionError;
                                case WebExceptionStatus.ConnectionClosed or WebExceptionStatus.ReceiveFailure: return HttpRequestError.ResponseEnded;
                                case WebExceptionStatus.ConnectFailure: return HttpRequestError.ConnectionError;
                            }
                            break;
                    }
                }
                return HttpRequestError.Unknown;
            }
        }
    }

    extension(HttpRequestException)
    {
        /// <summary>The (message, inner, status) constructor of newer .NET.</summary>
        public static HttpRequestException Create(string message, Exception? inner, HttpStatusCode? status)
        {
            var exception = new HttpRequestException(message, inner);
            if (status is not null) exception.Data[StatusKey] = status.Value;
            return exception;
        }
    }
}
#else
namespace System.Net.Http;

internal static class HttpRequestExceptionShim
{
    extension(HttpRequestException)
    {
        public static HttpRequestException Create(string message, Exception? inner, System.Net.HttpStatusCode? status) =>
            new(message, inner, status);
    }
}
#endif
