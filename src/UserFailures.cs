/*
 * Turns exceptions from network, file and parsing work into user-facing failure notices, and keeps
 * one notice per feature, failure kind and host. Describe classifies an exception, preferring
 * feature and address tags that Context attached earlier. It strips query strings and user info
 * from any http or https address or message text. Record stores the notice under a shared lock,
 * merging repeats, then logs it and raises Changed; cancellations are returned but never stored.
 * VerifyRecovery and InvalidateRecovery set and clear the resolved state of stored notices, and
 * Snapshot gives readers a sorted copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Xml;

namespace FindOrbGui;

internal static class UserFailures
{
    /// <summary>
    /// Guards Notices; every read and write of the dictionary in this class takes this lock.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Keyed by feature/kind/host as built in Record, so one entry counts the repeats of the same
    /// failure.
    /// </summary>
    static readonly Dictionary<string, FailureNotice> Notices = new();

    /// <summary>Read-only current user-state snapshot; safe to call off the UI thread.</summary>
    internal static IReadOnlyList<FailureNotice> Snapshot()
    {
        // Returns an array copy, newest Last first, so callers can enumerate it after the lock is
        // released.
        lock (Gate)
            return Notices.Values.OrderByDescending(static n => n.Last).ToArray();
    }

    /// <summary>
    /// Keeps the same instant and changes only the offset to the local time zone.
    /// </summary>
    internal static DateTimeOffset Local(DateTimeOffset time) =>
        TimeZoneInfo.ConvertTime(time, TimeZoneInfo.Local);

    /// <summary>
    /// Tags the exception in place so that Describe uses this feature and the cleaned address
    /// instead of its own arguments; it returns the same instance so it can be used in a throw
    /// expression.
    /// </summary>
    internal static Exception Context(Exception error, string feature, string? address = null)
    {
        error.Data["OW.Feature"] = feature;
        if (address is not null) error.Data["OW.Address"] = SafeAddress(address);
        return error;
    }

    internal static string SafeAddress(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme is not ("http" or "https"))
            return "";
        return uri.GetComponents(UriComponents.Scheme | UriComponents.Host |
            UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped);
    }

    /// <summary>
    /// Applies SafeAddress to each http or https URL found in free exception text, ending a URL at
    /// whitespace or an angle bracket.
    /// </summary>
    static string SafeText(string message) =>
        System.Text.RegularExpressions.Regex.Replace(
            message,
            @"https?://[^\s<>]+",
            static m => SafeAddress(m.Value));

    /// <summary>
    /// Specific codes are matched before the ranges: 507 gives server failure, 418 gives request
    /// rejected, and 302 gives unexpected HTTP response.
    /// </summary>
    internal static string HttpMeaning(HttpStatusCode status) => (int)status switch
    {
        400 => "bad request",
        401 => "authentication required",
        403 => "access forbidden",
        404 => "not found",
        408 => "request timeout",
        409 => "request conflict",
        410 => "no longer available",
        429 => "too many requests",
        500 => "internal server error",
        502 => "bad gateway",
        503 => "service unavailable",
        504 => "gateway timeout",
        >= 500 => "server failure",
        >= 400 => "request rejected",
        _ => "unexpected HTTP response",
    };

    internal static FailureNotice Describe(Exception error, string feature, string impact,
        string? address = null, bool cancelled = false)
    {
        // Tags set by Context take priority over the feature and address passed in here.
        if (error.Data["OW.Feature"] is string contextualFeature)
            feature = contextualFeature;
        if (error.Data["OW.Address"] is string carriedAddress)
            address = carriedAddress;
        string kind = "unexpected";
        string what, action;
        // Walks inward until it meets an HttpRequestException or reaches the innermost exception;
        // http then holds that exception, which the TLS check below also inspects.
        Exception? http = error;
        while (http.InnerException is not null && http is not HttpRequestException)
            http = http.InnerException;
        HttpRequestException? request = error as HttpRequestException ??
            http as HttpRequestException;
        // Only the exception itself and its direct inner exception are checked for a socket error.
        SocketException? socket = error as SocketException ?? error.InnerException as SocketException;
        // The first matching test wins, so branch order decides the kind. A cancellation counts as
        // user-cancelled only when the caller says so; any other OperationCanceledException, such
        // as an HttpClient timeout, is reported as a timeout.
        if (cancelled && error is OperationCanceledException)
        {
            kind = "cancelled";
            what = "Cancelled by the user.";
            action = "Start the operation again when needed.";
        }
        else if (error is OperationCanceledException or TimeoutException)
        {
            kind = "timeout";
            what = "The request exceeded its time limit.";
            action = "Check the connection and retry. The service may be busy.";
        }
        else if (request?.StatusCode is HttpStatusCode status)
        {
            kind = "http-" + ((int)status).ToString();
            what = "The remote service reported: " + HttpMeaning(status) + ".";
            // 401/403 advise against retrying, 404/410 point at the data source, 429 asks to wait,
            // 400/409 point at the parameters, and every other status advises a later retry.
            action = (int)status is 401 or 403
                ? "Check access to this service; repeated retries will not fix denied access."
                : (int)status is 404 or 410
                    ? "The requested resource is missing or has moved. Retry after checking the provider/data source."
                    : (int)status is 429
                        ? "Wait before retrying; the service is limiting requests."
                        : (int)status is 400 or 409
                            ? "Check the request parameters. If they are correct, report this failure."
                            : "Retry later; the remote service could not complete the request.";
        }
        else if (request?.HttpRequestError == HttpRequestError.NameResolutionError ||
            socket?.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)
        {
            // A status code is checked first, so this branch is reached only when no status came
            // back; the socket codes HostNotFound, TryAgain and NoData also count as DNS failures.
            kind = "dns";
            what = "The server name could not be resolved (DNS).";
            action = "Check Internet access, DNS and the service address, then retry.";
        }
        else if (request?.HttpRequestError == HttpRequestError.SecureConnectionError ||
            http is AuthenticationException || request?.InnerException is AuthenticationException)
        {
            // Matches the secure-connection error flag, an AuthenticationException reached by the
            // inward walk, or one directly inside the request exception.
            kind = "tls";
            what = "A secure TLS connection could not be established.";
            action = "Check system date/time and proxy/security settings. Do not disable certificate validation.";
        }
        else if (request?.HttpRequestError == HttpRequestError.ProxyTunnelError)
        {
            kind = "proxy";
            what = "The configured proxy could not connect to the service.";
            action = "Check proxy configuration and access, then retry.";
        }
        else if (request?.HttpRequestError == HttpRequestError.ResponseEnded)
        {
            kind = "incomplete";
            what = "The server connection ended before the response was complete.";
            action = "Retry the complete download; partial data are not accepted.";
        }
        else if (request is not null || socket is not null)
        {
            // Any remaining HTTP or socket failure lands here, ahead of the local file checks.
            kind = "connection";
            what = "The connection to the service failed.";
            action = "Check Internet access, firewall/proxy settings and provider availability, then retry.";
        }
        else if (error is UnauthorizedAccessException)
        {
            kind = "permission";
            what = "Access to the local file or directory was denied.";
            action = "Check write permissions and whether the destination is locked. Retry with a writable destination.";
        }
        else if (error is FileNotFoundException or DirectoryNotFoundException)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
            // this test must stay ahead of the disk-full and generic IO branches.
            kind = "missing-file";
            what = "A required local file or directory is missing.";
            action = "Install/import the required data or restore the missing file, then retry.";
        }
        else if (error is IOException && (error.HResult & 0xffff) is 39 or 112)
        {
            // The low 16 bits of HResult hold the Windows error code; 39 and 112 are the two codes
            // treated as a full disk.
            kind = "disk-full";
            what = "The destination disk has insufficient free space.";
            action = "Free space on the destination disk, then retry the download/installation.";
        }
        else if (error is JsonException or XmlException ||
            (!string.IsNullOrEmpty(address) && error is KeyNotFoundException or FormatException or ArgumentException))
        {
            // KeyNotFoundException, FormatException and ArgumentException count as bad response
            // data only when an address is known. Without one, format and argument errors fall to
            // invalid-value and a missing key reaches the final branch.
            kind = "invalid-response";
            what = "The received or saved data cannot be read in the expected format.";
            action = "Retry the request. If it repeats, the provider or file format may have changed; use Report.";
        }
        else if (error is PlanetaryCoverageException)
        {
            kind = "data-coverage";
            // This kind and the ones below show the exception's own message, cleaned by SafeText.
            what = SafeText(error.Message);
            action = "Shorten the requested interval or select and install compatible astronomy data. " +
                "Completed results remain available; no missing data are extrapolated.";
        }
        else if (error is InvalidDataException)
        {
            kind = "invalid-data";
            what = SafeText(error.Message);
            action = "The data were not accepted. Check the selected source/settings; " +
                "retry or use Report if the failure repeats.";
        }
        else if (error is FormatException or ArgumentException)
        {
            kind = "invalid-value";
            what = SafeText(error.Message);
            action = "Check the supplied values and their format, then retry.";
        }
        else if (error is IOException)
        {
            kind = "io";
            what = "The data could not be read or saved: " + SafeText(error.Message);
            action = "Check disk space, file permissions and whether another program has locked the file, then retry.";
        }
        else
        {
            what = "The operation failed: " + SafeText(error.Message);
            action = "Retry. If the failure repeats, use Report and include the current log.";
        }

        // Both timestamps are the same UTC instant and the count starts at 1; Record merges
        // repeats into an existing entry.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return new FailureNotice(now, now,
            feature, what, action, impact, SafeAddress(address ?? ""), 1, kind);
    }

    internal static string Message(Exception error, string feature, string impact,
        string? address = null, bool cancelled = false)
    {
        // Classifies only, without storing, logging or raising Changed.
        return Describe(error, feature, impact, address, cancelled).Detail;
    }

    internal static FailureNotice Record(Exception error, string feature, string impact,
        string? address = null, bool cancelled = false)
    {
        FailureNotice notice = Describe(error, feature, impact, address, cancelled);
        // Cancellations go back to the caller but are not stored, logged or announced.
        if (notice.Kind == "cancelled") return notice;
        // With no usable address SafeAddress yields an empty string, which fails to parse, so the
        // host part of the key becomes local.
        string host = Uri.TryCreate(notice.Address, UriKind.Absolute, out Uri? dependency)
            ? dependency.Host : "local";
        lock (Gate)
        {
            string key = notice.Feature + "/" + notice.Kind + "/" + host;
            // A repeat keeps the stored first time and adds one to the count, while every other
            // field, including any recovery state, comes from the new notice. For example, a third
            // 503 from the same host for the same feature stores Count 3 with the latest text and
            // time.
            if (Notices.TryGetValue(key, out FailureNotice old))
                notice = notice with { First = old.First, Count = old.Count + 1 };
            Notices[key] = notice;
        }
        // Logging and the event run after the lock is released; handlers run on the thread that
        // recorded the failure.
        AppLog.Write("USER-FAILURE", "chat=my_find_orbit; " + notice.Summary +
            "; action=" + notice.Action + "; service=" + notice.Address);
        Changed?.Invoke();
        return notice;
    }

    /// <summary>
    /// Marks as resolved only a stored notice that still matches the incident exactly, including
    /// First, Last and Count. If the failure recurred after the incident was captured, Count and
    /// Last differ and nothing is marked, so an old success cannot hide a newer failure.
    /// </summary>
    internal static void VerifyRecovery(FailureNotice incident, string evidence)
    {
        bool changed = false;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Iterates a copy so that entries can be replaced inside the loop.
        lock (Gate)
            foreach (KeyValuePair<string, FailureNotice> item in Notices.ToArray())
            {
                FailureNotice n = item.Value;
                if (n.Feature != incident.Feature || n.Kind != incident.Kind ||
                    n.Address != incident.Address || n.First != incident.First ||
                    n.Last != incident.Last || n.Count != incident.Count)
                    continue;
                Notices[item.Key] = n with
                {
                    CheckedAt = now,
                    ResolvedAt = now,
                    Evidence = evidence,
                };
                changed = true;
            }
        // The log entry and the event fire only when some notice actually changed.
        if (changed)
        {
            AppLog.Write("RECOVERY-PROVED", "chat=my_find_orbit; " + incident.Feature + "; " + evidence);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Reopens every verified notice of the feature: resolution time and evidence are cleared and
    /// the check time is set to now.
    /// </summary>
    internal static void InvalidateRecovery(string feature)
    {
        bool changed = false;
        lock (Gate)
            foreach (KeyValuePair<string, FailureNotice> item in Notices.ToArray())
                if (item.Value.Feature == feature && item.Value.Verified)
                {
                    Notices[item.Key] = item.Value with
                    {
                        CheckedAt = DateTimeOffset.UtcNow,
                        ResolvedAt = null,
                        Evidence = "",
                    };
                    changed = true;
                }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Raised outside the lock after a store change, possibly on a worker thread.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Turns a non-success response into an exception that carries the status code and Context
    /// tags, so Describe takes its HTTP status branch with this feature and address.
    /// </summary>
    internal static void EnsureSuccess(HttpResponseMessage response, string feature, string address)
    {
        if (response.IsSuccessStatusCode) return;
        throw Context(HttpRequestException.Create(
            $"HTTP {(int)response.StatusCode} ({HttpMeaning(response.StatusCode)}).", null, response.StatusCode),
            feature, address);
    }
}
