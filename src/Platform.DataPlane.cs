/*
 * Serves the data plane for the Platform facade: typed table sets, requests to record endpoints,
 * and loading rows that a player owns. Most entry points follow the same order. They call
 * EnsureDataInitialized, then EnsureAclPrecheckAsync against the cached ACL catalog, then
 * BuildRequest, then send on _dataHttp, or on _longPollHttp when a deadline is given.
 * ThrowIfNotSuccess turns a failed status into an ApiErrors exception. When the server refuses
 * with a table ACL code, the shared _aclCatalog is invalidated so the next pre-check refetches it.
 * Wire JSON is mapped into Record and RecordPage values by MapWireRecord and MapWireRecordPage.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VelbeTec.Sdk.Client;
using VelbeTec.Sdk.Data;

namespace VelbeTec.Sdk;

public static partial class Platform
{
    // ---------------------------------------------------------- typed tables and the data transport

    /// <summary>Typed table for <typeparamref name="T" />, its entity slug resolved from the type.</summary>
    public static ITable<T> Table<T>() where T : class =>
        ResolveTable<T>(EntityNaming.Resolve<T>(), null);

    /// <summary>Typed table for an explicit entity slug.</summary>
    public static ITable<T> Table<T>(string entitySlug) where T : class
    {
        // Only this overload rejects a blank slug; the type-resolved overload takes whatever
        // EntityNaming.Resolve returns.
        ArgumentException.ThrowIfNullOrWhiteSpace(entitySlug);
        return ResolveTable<T>(entitySlug, null);
    }

    /// <summary>Inside an invocation scope the scope hands out one shared set per table; outside one a fresh set is built.</summary>
    internal static ITable<T> ResolveTable<T>(string entitySlug, string? actingPlayerJwt) where T : class
    {
        // Outside an invocation scope every call builds a new TableSet that no scope holds, so
        // only the SaveAllAsync overloads taking explicit sets can flush it.
        var scope = CurrentInvocationDataScope;
        if (scope is null)
            return new TableSet<T>(entitySlug, actingPlayerJwt);
        return scope.GetOrAdd<T>(entitySlug, actingPlayerJwt);
    }

    /// <summary>Flush every table set of the current invocation scope.</summary>
    public static async Task SaveAllAsync(CancellationToken ct = default)
    {
        // Throwing here is deliberate: with no scope there is nothing to flush, and returning
        // quietly would lose pending changes.
        var scope = CurrentInvocationDataScope ?? throw new InvalidOperationException(
            "Platform.SaveAllAsync() has no invocation scope to flush, so it would silently drop every pending change. Run this code inside a function invocation (the host opens the scope), or call SaveAllAsync(params ITableSet[]) with the table sets you kept a reference to.");
        await SaveAllAsync(scope.Sets, ct);
    }

    /// <summary>Flush the given table sets.</summary>
    public static async Task SaveAllAsync(params ITableSet[] sets) =>
        await SaveAllAsync(sets, CancellationToken.None);

    /// <summary>Flush the given table sets concurrently.</summary>
    public static async Task SaveAllAsync(IReadOnlyCollection<ITableSet> sets, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sets);
        // A params call with no arguments arrives here as an empty array and returns without
        // sending anything.
        if (sets.Count == 0)
            return;
        // Task.WhenAll lets every set finish before the combined task faults, so one failing set
        // does not stop the others from saving.
        await Task.WhenAll(sets.Select(s => s.SaveChangesAsync(ct)));
    }

    internal static void EnsureDataInitialized()
    {
        // All three are required: the two clients come from BuildTransports, and CallbackBearer
        // stays blank when there is no uplink session token, no invocation token and no
        // PLATFORM_FUNCTION_TOKEN.
        if (_dataHttp is null || _longPollHttp is null || string.IsNullOrWhiteSpace(CallbackBearer))
            throw new InvalidOperationException(
                "Platform is not initialized. Call PlatformHost.RunAsync<T> before using Platform.Records/Singleton/Players.");
    }

    private static HttpRequestMessage BuildRequest(PlatformRoute route, HttpContent? content,
        string? actingPlayerJwt = null)
    {
        // route.Path is relative; the client's BaseAddress always ends in '/', so the path is
        // appended to the full API URL.
        var req = new HttpRequestMessage(route.Method, route.Path);
        if (content is not null)
            req.Content = content;
        // CallbackBearer is read per request, so the uplink session token wins over the invocation
        // token, which wins over the fallback bearer.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", CallbackBearer);
        // A null or empty JWT sends no acting-player header, so the request runs as the backend
        // subject.
        if (!string.IsNullOrEmpty(actingPlayerJwt))
            req.Headers.Add("X-Acting-Player", actingPlayerJwt);
        return req;
    }

    internal static async Task<T?> DataInvokeAsync<T>(PlatformRoute route, HttpContent? content,
        CancellationToken ct, string? actingPlayerJwt = null, TimeSpan? longPollDeadline = null) where T : class
        => (await DataInvokeReportingNotFoundAsync<T>(route, content, ct, actingPlayerJwt, longPollDeadline)).Value;

    internal static async Task<JsonElement?> DataInvokeElementAsync(PlatformRoute route, HttpContent? content,
        CancellationToken ct, string? actingPlayerJwt = null)
        => (await DataInvokeElementReportingNotFoundAsync(route, content, ct, actingPlayerJwt)).Element;

    internal static async Task<(JsonElement? Element, string? Outcome)> DataInvokeElementReportingNotFoundAsync(
        PlatformRoute route, HttpContent? content, CancellationToken ct, string? actingPlayerJwt = null)
    {
        var (doc, outcome) = await DataInvokeReportingNotFoundAsync<JsonDocument>(route, content, ct, actingPlayerJwt);
        if (doc is null)
            return (null, outcome);
        // The root element is cloned before the document is disposed, so the returned element
        // stays valid after the pooled buffers are released.
        using (doc)
            return (doc.RootElement.Clone(), outcome);
    }

    internal static Record<T> MapWireRecord<T>(JsonElement wire, string entitySlug)
    {
        // The whole wire object is deserialized into T, so T's members are matched against the
        // row's top-level properties.
        var data = JsonSerializer.Deserialize<T>(wire, DataJsonOptions);
        var id = wire.TryGetProperty("id", out var idElement) ? idElement.GetString() ?? string.Empty : string.Empty;
        // A missing or non-string timestamp becomes default(DateTime). A string that GetDateTime
        // cannot parse throws instead.
        DateTime createdAt = wire.TryGetProperty("created_at", out var created) &&
                             created.ValueKind == JsonValueKind.String
            ? created.GetDateTime()
            : default;
        DateTime updatedAt = wire.TryGetProperty("updated_at", out var updated) &&
                             updated.ValueKind == JsonValueKind.String
            ? updated.GetDateTime()
            : default;
        var owner = wire.TryGetProperty("owner", out var ownerElement) && ownerElement.ValueKind == JsonValueKind.String
            ? ownerElement.GetString()
            : null;
        return new Record<T>(id, entitySlug, data!, createdAt, updatedAt) { Owner = owner };
    }

    internal static RecordPage<T> MapWireRecordPage<T>(JsonElement? wire, string entitySlug)
    {
        // A null body gives an empty page with no cursor.
        if (wire is not { } body)
            return new RecordPage<T>(Array.Empty<Record<T>>(), null);
        var records = new List<Record<T>>();
        if (body.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            foreach (var row in data.EnumerateArray())
                records.Add(MapWireRecord<T>(row, entitySlug));
        string? cursorNext = null;
        // The next cursor is taken only from a string page.cursor_next. Any other shape ends
        // paging with null.
        if (body.TryGetProperty("page", out var page) && page.ValueKind == JsonValueKind.Object &&
            page.TryGetProperty("cursor_next", out var next) && next.ValueKind == JsonValueKind.String)
            cursorNext = next.GetString();
        return new RecordPage<T>(records, cursorNext);
    }

    /// <summary>Send one data-plane request. A 404 on a GET is not an error: it yields no value plus the response body.</summary>
    internal static async Task<(T? Value, string? Outcome)> DataInvokeReportingNotFoundAsync<T>(PlatformRoute route,
        HttpContent? content, CancellationToken ct, string? actingPlayerJwt = null, TimeSpan? longPollDeadline = null)
        where T : class
    {
        using var req = BuildRequest(route, content, actingPlayerJwt);
        // A deadline selects the no-timeout long-poll client. Otherwise the bounded data client
        // and its own timeout apply.
        using var resp = longPollDeadline is { } deadline
            ? await SendLongPollAsync(req, deadline, ct)
            : await _dataHttp!.SendAsync(req, ct);
        // Only a 404 on a GET is treated as "not found". A 404 on any other method falls through
        // and throws.
        if (resp.StatusCode == HttpStatusCode.NotFound && route.Method == HttpMethod.Get)
        {
            var outcome = resp.Content is null ? string.Empty : await resp.Content.ReadAsStringAsync(ct);
            return (null, outcome);
        }

        await ThrowIfNotSuccess(resp, req.RequestUri!.ToString(), ct);
        // A Content-Length of 0 yields no value. An unknown length (null) is still parsed as JSON.
        if (resp.Content is null || resp.Content.Headers.ContentLength == 0)
            return (null, null);
        return (await resp.Content.ReadFromJsonAsync<T>(DataJsonOptions, ct), null);
    }

    /// <summary>Send on the no-timeout long-poll client, bounded by <paramref name="deadline" />; an elapsed deadline surfaces as a timeout, a caller cancellation as itself.</summary>
    private static async Task<HttpResponseMessage> SendLongPollAsync(HttpRequestMessage req, TimeSpan deadline,
        CancellationToken ct)
    {
        // The linked source ends on either the caller's token or the deadline. For example, waitMs
        // 20000 plus the 5000 ms margin gives a 25 s deadline.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(deadline);
        try
        {
            return await _longPollHttp!.SendAsync(req, cts.Token);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TaskCanceledException(
                $"The long-poll request to {req.RequestUri} exceeded its deadline of {deadline.TotalSeconds:0.###} seconds (wait_ms plus the network margin).",
                new TimeoutException(ex.Message, ex));
        }
    }

    private static async Task ThrowIfNotSuccess(HttpResponseMessage resp, string path, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode)
            return;
        // The body is read before the status is classified, because both the ACL check and the
        // thrown exception use it.
        var body = resp.Content is null ? string.Empty : await resp.Content.ReadAsStringAsync(ct);
        // A server-side ACL refusal means the cached catalog is stale.
        if (resp.StatusCode == HttpStatusCode.Forbidden && CarriesAnAclCode(body))
            _aclCatalog.Invalidate();
        throw ApiErrors.FromResponse(resp.StatusCode, path, body);
    }

    /// <summary>
    /// This is a plain ordinal substring test, so either code appearing anywhere in the body
    /// counts.
    /// </summary>
    private static bool CarriesAnAclCode(string body) =>
        body.Contains("table_read_forbidden", StringComparison.Ordinal) ||
        body.Contains("table_write_forbidden", StringComparison.Ordinal);

    /// <summary>ADR-027 §5: refuse locally what the server would refuse for a missing table ACL flag.</summary>
    internal static async Task EnsureAclPrecheckAsync(string entitySlug, AclOp op, string attemptedPath,
        CancellationToken ct)
    {
        // The catalog is refreshed first. Then the entry, possibly absent, is passed to
        // AclPrecheck.Evaluate as found.
        await _aclCatalog.EnsureFreshAsync(FetchAclCatalogAsync, DateTime.UtcNow, ct).ConfigureAwait(false);
        _aclCatalog.TryGet(entitySlug, out var entry);
        var decision = AclPrecheck.Evaluate(entry, op);
        if (decision.Denied)
            throw LocalAclDenial(attemptedPath, decision.Code);
    }

    /// <summary>Fetch the table ACL catalog; null when the platform did not answer with success.</summary>
    private static async Task<IReadOnlyList<AclCatalogEntry>?> FetchAclCatalogAsync(CancellationToken ct)
    {
        // No acting-player header is sent, so the catalog is fetched under the backend subject's
        // bearer.
        using var req = BuildRequest(PlatformRoutes.Tables(), null);
        using var resp = await _dataHttp!.SendAsync(req, ct).ConfigureAwait(false);
        // A failed fetch returns null rather than throwing, and _aclCatalog.EnsureFreshAsync
        // receives that null.
        if (!resp.IsSuccessStatusCode)
            return null;
        if (resp.Content is null || resp.Content.Headers.ContentLength == 0)
            return Array.Empty<AclCatalogEntry>();
        return AclCatalogWire.ToEntries(
            await resp.Content.ReadFromJsonAsync<AclCatalogResponseWire>(DataJsonOptions, ct).ConfigureAwait(false));
    }

    private static ApiException LocalAclDenial(string path, string code)
    {
        // The locally built body has the same problem-JSON shape as a server refusal, with the
        // code in both the type URI and the code member.
        var body =
            $"{{\"type\":\"https://errors.platform.example/{code}\",\"title\":\"Forbidden\",\"status\":403,\"detail\":\"SDK pre-check (ADR-027 §5): the backend subject lacks the required table ACL flag; the server would refuse this identically.\",\"code\":\"{code}\"}}";
        // Any code other than table_write_forbidden becomes a read denial.
        if (code != "table_write_forbidden")
            return new TableReadForbiddenException(path, body, true);
        return new TableWriteForbiddenException(path, body, true);
    }

    /// <summary>Send one nested-record request with the ACL pre-check; null when the response has no body.</summary>
    internal static async Task<JsonElement?> NestedSendAsync(PlatformRoute route, HttpContent? body,
        string entitySlug, AclOp op, CancellationToken ct)
    {
        // Unlike the DataInvoke path, this sends no acting player, has no 404-on-GET case, and
        // raises errors through ApiErrors.FromNestedResponse.
        EnsureDataInitialized();
        await EnsureAclPrecheckAsync(entitySlug, op, route.Path, ct);
        using var req = BuildRequest(route, body);
        using var resp = await _dataHttp!.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var problem = resp.Content is null ? string.Empty : await resp.Content.ReadAsStringAsync(ct);
            if (resp.StatusCode == HttpStatusCode.Forbidden && CarriesAnAclCode(problem))
                _aclCatalog.Invalidate();
            throw ApiErrors.FromNestedResponse(resp.StatusCode, req.RequestUri!.ToString(), problem);
        }

        if (resp.Content is null || resp.Content.Headers.ContentLength == 0)
            return null;
        var text = await resp.Content.ReadAsStringAsync(ct);
        // A body that is present but blank, which Content-Length alone cannot rule out, is treated
        // as no body instead of failing in JsonDocument.Parse.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    // ---------------------------------------------------------- player-owned rows

    /// <summary>Load (seeding on first use) the player's own row of a player-owned table.</summary>
    public static Task<PlayerOwnedRow<T>> LoadPlayerOwnedAsync<T>(string playerId, CancellationToken ct = default)
        where T : class, new() =>
        LoadPlayerOwnedCoreAsync<T>(playerId, playerId, ct);

    /// <summary>Load (seeding on first use) the player's own row, acting as that player with their token.</summary>
    public static Task<PlayerOwnedRow<T>> LoadPlayerOwnedAsync<T>(string playerId, string playerJwt,
        CancellationToken ct = default) where T : class, new()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playerJwt);
        // The token and id are both checked before the token-to-player match, so a blank value
        // fails as an argument error.
        ArgumentException.ThrowIfNullOrWhiteSpace(playerId);
        PlayerOwnedRows.RefuseTokenOfAnotherPlayer(playerId, playerJwt);
        return LoadPlayerOwnedCoreAsync<T>(playerId, playerJwt, ct);
    }

    /// <summary>
    /// actingPlayer travels as actingPlayerJwt into both ResolveTable and the seeding upsert. The
    /// id-only overload passes playerId here.
    /// </summary>
    private static async Task<PlayerOwnedRow<T>> LoadPlayerOwnedCoreAsync<T>(string playerId, string actingPlayer,
        CancellationToken ct) where T : class, new()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playerId);
        PlayerOwnedRows.RequireMarked<T>();
        EnsureDataInitialized();
        var slug = EntityNaming.Resolve<T>();
        // The catalog is refreshed directly instead of through EnsureAclPrecheckAsync, because the
        // player-owned check needs the entry itself rather than a read or write decision.
        await _aclCatalog.EnsureFreshAsync(FetchAclCatalogAsync, DateTime.UtcNow, ct).ConfigureAwait(false);
        _aclCatalog.TryGet(slug, out var entry);
        PlayerOwnedRows.RequirePlayerOwnedTable(slug, entry);
        // The cast assumes ResolveTable returns a TableSet<T>, both for a new set and for one
        // handed out by the scope, because FindByFieldAsync is called on it.
        var table = (TableSet<T>)ResolveTable<T>(slug, actingPlayer);
        var record = await table.FindByFieldAsync("player_id", playerId, ct);
        var created = false;
        if (record is null)
        {
            // Seed mode is used for the first row, and Created from the write reports whether this
            // call made it. The row is then read back by the returned id.
            var write = await Records.UpsertFieldsByNaturalKey(slug, "player_id", playerId, UpsertMode.Seed,
                PlayerOwnedRows.SeedFields<T>(playerId), ct, actingPlayer);
            created = write.Created;
            record = await table.GetAsync(write.Id, ct);
        }

        // Ownership is checked after the row is found or seeded, so a row keyed to this player but
        // owned by another is refused either way.
        PlayerOwnedRows.RefuseOtherOwner<T>(record, slug, playerId);
        return new PlayerOwnedRow<T>(record!, created, table);
    }
}
