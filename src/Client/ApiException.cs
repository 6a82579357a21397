using System.Net;
using System.Text.Json;

namespace VelbeTec.Sdk.Client;

/// <summary>A platform API call answered with a failure status; <see cref="Code" /> is the problem body's code.</summary>
public class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, string path, string body)
        : base($"{path} returned {(int)statusCode}: {TryReadCode(body) ?? body}")
    {
        StatusCode = statusCode;
        Path = path;
        Body = body;
        Code = TryReadCode(body);
    }

    public HttpStatusCode StatusCode { get; }
    public string Path { get; }
    public string Body { get; }
    public string? Code { get; }

    /// <summary>The problem body's <c>code</c>, or null when the body is not a problem object carrying one.</summary>
    public static string? TryReadCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>Refused for a missing table read flag; <see cref="RefusedLocally" /> when the SDK pre-check refused it.</summary>
public sealed class TableReadForbiddenException(string path, string body, bool refusedLocally)
    : ApiException(HttpStatusCode.Forbidden, path, body)
{
    public bool RefusedLocally { get; } = refusedLocally;
}

/// <summary>Refused for a missing table write flag; <see cref="RefusedLocally" /> when the SDK pre-check refused it.</summary>
public sealed class TableWriteForbiddenException(string path, string body, bool refusedLocally)
    : ApiException(HttpStatusCode.Forbidden, path, body)
{
    public bool RefusedLocally { get; } = refusedLocally;
}

/// <summary>The record does not exist, or is not visible to this caller.</summary>
public sealed class RecordNotFoundException(string path, string problem, string entitySlug, string recordId)
    : ApiException(HttpStatusCode.NotFound, path, problem)
{
    public string EntitySlug { get; } = entitySlug;
    public string RecordId { get; } = recordId;
}

/// <summary>Maps a failed answer to its exception: a 403 with an ACL code to the typed refusal.</summary>
internal static class ApiErrors
{
    public static ApiException FromResponse(HttpStatusCode status, string path, string body)
    {
        if (status == HttpStatusCode.Forbidden)
            switch (ApiException.TryReadCode(body))
            {
                case "table_read_forbidden":
                    return new TableReadForbiddenException(path, body, false);
                case "table_write_forbidden":
                    return new TableWriteForbiddenException(path, body, false);
            }

        return new ApiException(status, path, body);
    }

    /// <summary>Nested-record routes answer the same problem bodies as the record routes.</summary>
    public static ApiException FromNestedResponse(HttpStatusCode status, string path, string body) =>
        FromResponse(status, path, body);
}
