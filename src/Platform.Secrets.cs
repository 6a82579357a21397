using System.Text.Json;
using VelbeTec.Sdk.Client;

namespace VelbeTec.Sdk;

public static partial class Platform
{
    // ---------------------------------------------------------- secrets (ADR-142)

    /// <summary>
    ///     Runtime secrets attached to this function (ADR-142): declare under <c>secrets</c> in platform.json,
    ///     set the value with <c>velbetec secrets set</c>, redeploy. The map is fetched once on the
    ///     authenticated data transport and process-cached.
    /// </summary>
    public static class Secrets
    {
        /// <summary>
        /// Serializes the fetch, so concurrent first readers make a single request.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static IReadOnlyDictionary<string, string>? _loaded;
        /// <summary>
        /// True only when the map did not come from the platform.
        /// </summary>
        private static bool _processEnvFallback;

        /// <summary>The secret's value, or <c>null</c> if it is not declared on this deployment/env. Secret values are NEVER logged.</summary>
        public static async Task<string?> Get(string name, CancellationToken ct = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            var loaded = await LoadAsync(ct).ConfigureAwait(false);
            // Secret names are matched ordinally, so case matters.
            if (loaded.TryGetValue(name, out var value))
                return value;
            // Local fallback: the process environment is consulted only when the platform supplied
            // no secrets map for this process.
            return _processEnvFallback ? System.Environment.GetEnvironmentVariable(name) : null;
        }

        /// <summary>Like <see cref="Get" /> but throws when the secret is not available to this function.</summary>
        public static async Task<string> Require(string name, CancellationToken ct = default) =>
            await Get(name, ct).ConfigureAwait(false) ??
            throw new InvalidOperationException(
                $"Secret '{name}' is not available to this function. Declare it under `secrets` in platform.json, " +
                $"set its value with `velbetec secrets set {name} --env <env>`, and redeploy.");

        /// <summary>
        /// The function's resolved secrets, fetched once and cached for the process. Empty when no data transport is
        /// configured or the platform answers 403 for this principal; the process environment is then the fallback.
        /// </summary>
        public static async Task<IReadOnlyDictionary<string, string>> LoadAsync(CancellationToken ct = default)
        {
            // Fast path without the gate once the map is cached.
            if (_loaded is { } cached)
                return cached;
            // ct can cancel the wait for the gate as well as the fetch.
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Re-check under the gate: a caller that queued behind another's fetch reuses its map.
                if (_loaded is { } serialized)
                    return serialized;
                if (_dataHttp is null || string.IsNullOrWhiteSpace(CallbackBearer))
                {
                    // No data transport configured: fall back to the process environment.
                    _processEnvFallback = true;
                    return _loaded = new Dictionary<string, string>(StringComparer.Ordinal);
                }

                var route = PlatformRoutes.FunctionSecrets();
                using var req = BuildRequest(route, null);
                using var resp = await _dataHttp.SendAsync(req, ct).ConfigureAwait(false);
                // A 403 caches an empty map for the life of the process, and the environment
                // fallback applies from then on.
                if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    // The platform's typed "no secrets for this principal/env" — treated as no declared
                    // secrets, not an error (ADR-136 P2). Process-env fallback engages for this process.
                    _processEnvFallback = true;
                    return _loaded = new Dictionary<string, string>(StringComparer.Ordinal);
                }

                // Any other failure throws and caches nothing, so the next call tries again.
                if (!resp.IsSuccessStatusCode)
                {
                    var detail = resp.Content is null ? string.Empty : await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    throw new System.Net.Http.HttpRequestException($"{route} returned {(int)resp.StatusCode}; the function's secrets could not be loaded. {detail}",
                        null, resp.StatusCode);
                }

                await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                // A missing secrets object gives an empty map. Non-string values are skipped.
                if (doc.RootElement.TryGetProperty("secrets", out var secrets) && secrets.ValueKind == JsonValueKind.Object)
                    foreach (var prop in secrets.EnumerateObject())
                        if (prop.Value.ValueKind == JsonValueKind.String)
                            map[prop.Name] = prop.Value.GetString()!;
                // A map from the platform turns the environment fallback off.
                _processEnvFallback = false;
                return _loaded = map;
            }
            finally
            {
                Gate.Release();
            }
        }

        /// <summary>Clears the cache (for tests); the next read re-fetches.</summary>
        internal static void Reset()
        {
            // Does not take the gate. A fetch still in progress can store its map after this
            // reset.
            _loaded = null;
            _processEnvFallback = false;
        }
    }
}
