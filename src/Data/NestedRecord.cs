/*
 * Each call addresses a record's related data over the platform's nested routes and turns the JSON
 * reply into SDK values. NestedRecord holds an entity slug and an optional record id, and picks a
 * singleton or per-record route from whether that id is null. RelationLinks, Inclusion<TPart> and
 * PartLinks keep that record plus the field names they were handed. Each of their calls builds a
 * route, sends it through Platform.NestedSendAsync with the entity slug and a Read or Write AclOp,
 * then checks the reply's shape. Link calls expect an object with a child_ids array, inclusion
 * list calls expect an array of part rows, and single-part writes expect the parent record, from
 * which the part is picked out.
 */
namespace VelbeTec.Sdk.Data;

using System.Net.Http.Json;
using System.Text.Json;
using VelbeTec.Sdk.Client;

/// <summary>
/// A record's relation edges, read and rewritten as a set. A singleton record has a <c>null</c>
/// record id and uses the singleton routes; any other record carries its id.
/// </summary>
public sealed class RelationLinks
{
    /// <summary>
    /// The parent supplies both the route variant (singleton or per-record) and the entity slug
    /// sent with every request.
    /// </summary>
    private readonly NestedRecord _parent;
    private readonly string _field;

    /// <summary>
    /// Only NestedRecord.Links constructs this, and it has already rejected a blank field, so
    /// neither argument is checked again here.
    /// </summary>
    internal RelationLinks(NestedRecord parent, string field)
    {
        this._parent = parent;
        this._field = field;
    }

    /// <summary>
    /// Reads the edges.</summary>
    public Task<LinkSet> GetAsync(CancellationToken ct = default) =>
        this.SendAsync(
            this._parent.LinksGet(this._field),
            body: null,
            AclOp.Read,
            ct
        );

    /// <summary>
    /// Adds edges to <paramref name="childIds"/>, optionally carrying a position per edge.</summary>
    public Task<LinkSet> AddAsync(
        IReadOnlyList<string> childIds,
        IReadOnlyList<int>? positions = null,
        CancellationToken ct = default
    ) => this.SendAsync(this._parent.LinksAdd(this._field), LinksBody(childIds, positions), AclOp.Write, ct);

    /// <summary>
    /// Replaces the set; children absent from <paramref name="childIds"/> are removed.</summary>
    public Task<LinkSet> ReplaceAsync(
        IReadOnlyList<string> childIds,
        IReadOnlyList<int>? positions = null,
        CancellationToken ct = default
    ) => this.SendAsync(this._parent.LinksReplace(this._field), LinksBody(childIds, positions), AclOp.Write, ct);

    /// <summary>
    /// Removes the edge to <paramref name="childId"/> only.</summary>
    public Task RemoveAsync(string childId, CancellationToken ct = default)
    {
        // The child id is checked here because it is built into the route; the field was checked
        // when Links handed out this object.
        ArgumentException.ThrowIfNullOrWhiteSpace(childId);
        // The reply is discarded and no LinkSet is parsed, so nothing checks its shape; the
        // returned task completes when the request does.
        return Platform.NestedSendAsync(
            this._parent.LinkRemove(this._field, childId),
            body: null,
            this._parent.EntitySlug,
            AclOp.Write,
            ct
        );
    }

    /// <summary>
    /// Removes every edge of this relation.</summary>
    public Task ClearAsync(CancellationToken ct = default)
    {
        // No body is sent and the reply is not parsed, so any answer the route gives counts as
        // success.
        return Platform.NestedSendAsync(
            this._parent.LinksClear(this._field),
            body: null,
            this._parent.EntitySlug,
            AclOp.Write,
            ct
        );
    }

    /// <summary>
    /// Re-positions the edges in the given order, no membership change.</summary>
    public Task<LinkSet> ReorderAsync(IReadOnlyList<string> order, CancellationToken ct = default)
    {
        // Only null is rejected. An empty list, blank ids or duplicates are sent as given and left
        // for the platform to accept or refuse.
        ArgumentNullException.ThrowIfNull(order);
        // The body is {"order": [...]}, the same ReorderBody that Inclusion.ReorderAsync sends.
        return this.SendAsync(
            this._parent.LinksReorder(this._field),
            JsonContent.Create(new ReorderBody(order), options: Platform.DataJson),
            AclOp.Write,
            ct
        );
    }

    /// <summary>
    /// GetAsync, AddAsync, ReplaceAsync and ReorderAsync all go through here. The route is passed
    /// on so a bad reply names the route that produced it.
    /// </summary>
    private async Task<LinkSet> SendAsync(
        PlatformRoute route,
        HttpContent? body,
        AclOp op,
        CancellationToken ct
    )
    {
        JsonElement? wire = await Platform
            .NestedSendAsync(route, body, this._parent.EntitySlug, op, ct);
        // A null or malformed reply throws InvalidOperationException instead of becoming an empty
        // set.
        return LinkSetOf(wire, route);
    }

    /// <summary>
    /// Shared with PartLinks.ReplaceAsync. AddAsync and ReplaceAsync here are not async methods, so
    /// a validation failure throws straight from the call instead of faulting the returned task.
    /// </summary>
    internal static HttpContent LinksBody(IReadOnlyList<string> childIds, IReadOnlyList<int>? positions)
    {
        ArgumentNullException.ThrowIfNull(childIds);
        // When positions are given they must pair one for one with the ids. For example, 3 ids
        // with 3 positions pass, while 3 ids with 2 positions throw. Null positions skip the
        // check.
        if (positions is not null && positions.Count != childIds.Count)
        {
            throw new ArgumentException(
                $"positions carries {positions.Count} entries for {childIds.Count} child ids; an ordered relation needs one position per child.",
                nameof(positions)
            );
        }
        // Whether a null Positions is written as "positions": null or left out depends on
        // Platform.DataJson.
        return JsonContent.Create(new LinksBodyWire(childIds, positions), options: Platform.DataJson);
    }

    /// <summary>
    /// PartLinks reuses this. The only accepted reply is an object whose child_ids property is an
    /// array; anything else, including null, throws.
    /// </summary>
    internal static LinkSet LinkSetOf(JsonElement? wire, PlatformRoute route)
    {
        if (
            wire is JsonElement e
            && e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty("child_ids", out JsonElement ids)
            && ids.ValueKind == JsonValueKind.Array
        )
        {
            // Order is kept. A JSON null entry becomes an empty string, and a non-string entry
            // such as a number makes GetString throw InvalidOperationException.
            return new LinkSet([.. ids.EnumerateArray().Select(i => i.GetString() ?? string.Empty)]);
        }
        // The doubled braces render as literal { and } in the message.
        throw new InvalidOperationException(
            $"{route} returned no link set; it must answer {{\"child_ids\": [...]}}."
        );
    }

    /// <summary>
    /// Serializes as {"child_ids": [...], "positions": [...]}, with the names fixed by the
    /// attributes and not by the naming policy.
    /// </summary>
    private sealed record LinksBodyWire(
        [property: System.Text.Json.Serialization.JsonPropertyName("child_ids")]
            IReadOnlyList<string> ChildIds,
        [property: System.Text.Json.Serialization.JsonPropertyName("positions")]
            IReadOnlyList<int>? Positions
    );

    /// <summary>
    /// Internal so that Inclusion.ReorderAsync can send the same {"order": [...]} body.
    /// </summary>
    internal sealed record ReorderBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("order")]
            IReadOnlyList<string> Order
    );
}

/// <summary>
/// One record of an entity, addressed by its slug and record id. A singleton is created with a
/// null record id and routes to the singleton paths; any other record routes with its id.
/// </summary>
public sealed class NestedRecord
{
    /// <summary>
    /// A null record id selects the singleton routes. An empty or whitespace id is rejected and
    /// never read as a singleton.
    /// </summary>
    internal NestedRecord(
        string entitySlug,
        string? recordId
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entitySlug);
        // The check runs only for a non-null id, because ThrowIfNullOrWhiteSpace would also reject
        // the null that marks a singleton.
        if (recordId is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(recordId);
        // Both values are set once, so every route method on this instance takes the same branch
        // for its whole life.
        this.EntitySlug = entitySlug;
        this.RecordId = recordId;
    }

    /// <summary>The entity slug.</summary>
    public string EntitySlug { get; }

    /// <summary>The record id; null for a singleton.</summary>
    public string? RecordId { get; }

    /// <summary>
    /// This record's relation edges.</summary>
    public RelationLinks Links(string field)
    {
        // The field is validated once at hand-out, so RelationLinks trusts it on every later call.
        ArgumentException.ThrowIfNullOrWhiteSpace(field);
        return new RelationLinks(this, field);
    }

    /// <summary>
    /// This record's inclusion field, for part management.</summary>
    public Inclusion<TPart> Inclusion<TPart>(string field)
        where TPart : class
    {
        // Same validation as Links. The class constraint matches the one on Inclusion<TPart>.
        ArgumentException.ThrowIfNullOrWhiteSpace(field);
        return new Inclusion<TPart>(this, field);
    }

    /// <summary>
    /// Every route builder below follows this pattern: a null RecordId calls the Singleton builder
    /// with the slug alone, otherwise the Record builder with the id added.
    /// </summary>
    internal PlatformRoute LinksGet(string field) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonLinksGet(this.EntitySlug, field)
            : PlatformRoutes.RecordLinksGet(this.EntitySlug, this.RecordId, field);

    internal PlatformRoute LinksAdd(string field) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonLinksAdd(this.EntitySlug, field)
            : PlatformRoutes.RecordLinksAdd(this.EntitySlug, this.RecordId, field);

    internal PlatformRoute LinksReplace(string field) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonLinksReplace(this.EntitySlug, field)
            : PlatformRoutes.RecordLinksReplace(this.EntitySlug, this.RecordId, field);

    internal PlatformRoute LinksClear(string field) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonLinksClear(this.EntitySlug, field)
            : PlatformRoutes.RecordLinksClear(this.EntitySlug, this.RecordId, field);

    /// <summary>
    /// The child id is passed to the builder unchecked; RelationLinks.RemoveAsync has already
    /// validated it.
    /// </summary>
    internal PlatformRoute LinkRemove(string field, string childId) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonLinkRemove(this.EntitySlug, field, childId)
            : PlatformRoutes.RecordLinkRemove(this.EntitySlug, this.RecordId, field, childId);

    internal PlatformRoute LinksReorder(string field) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonLinksReorder(this.EntitySlug, field)
            : PlatformRoutes.RecordLinksReorder(this.EntitySlug, this.RecordId, field);

    internal PlatformRoute InclusionList(string field) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonInclusionList(this.EntitySlug, field)
            : PlatformRoutes.RecordInclusionList(this.EntitySlug, this.RecordId, field);

    internal PlatformRoute InclusionAdd(string field) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonInclusionAdd(this.EntitySlug, field)
            : PlatformRoutes.RecordInclusionAdd(this.EntitySlug, this.RecordId, field);

    internal PlatformRoute InclusionReplace(string field) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonInclusionReplace(this.EntitySlug, field)
            : PlatformRoutes.RecordInclusionReplace(this.EntitySlug, this.RecordId, field);

    internal PlatformRoute InclusionClear(string field) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonInclusionClear(this.EntitySlug, field)
            : PlatformRoutes.RecordInclusionClear(this.EntitySlug, this.RecordId, field);

    internal PlatformRoute InclusionReorder(string field) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonInclusionReorder(this.EntitySlug, field)
            : PlatformRoutes.RecordInclusionReorder(this.EntitySlug, this.RecordId, field);

    /// <summary>
    /// The row routes take a part id that Inclusion's GetAsync, PatchAsync or DeleteAsync has
    /// already checked.
    /// </summary>
    internal PlatformRoute InclusionRowGet(string field, string partId) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonInclusionRowGet(this.EntitySlug, field, partId)
            : PlatformRoutes.RecordInclusionRowGet(this.EntitySlug, this.RecordId, field, partId);

    internal PlatformRoute InclusionRowPatch(string field, string partId) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonInclusionRowPatch(this.EntitySlug, field, partId)
            : PlatformRoutes.RecordInclusionRowPatch(this.EntitySlug, this.RecordId, field, partId);

    internal PlatformRoute InclusionRowDelete(string field, string partId) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonInclusionRowDelete(this.EntitySlug, field, partId)
            : PlatformRoutes.RecordInclusionRowDelete(this.EntitySlug, this.RecordId, field, partId);

    /// <summary>
    /// Part-link routes address the edges of relationField on one part inside the inclusion field,
    /// so they carry both field names and the part id.
    /// </summary>
    internal PlatformRoute PartLinksGet(string field, string partId, string relationField) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonPartLinksGet(this.EntitySlug, field, partId, relationField)
            : PlatformRoutes.RecordPartLinksGet(this.EntitySlug, this.RecordId, field, partId, relationField);

    internal PlatformRoute PartLinksReplace(string field, string partId, string relationField) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonPartLinksReplace(this.EntitySlug, field, partId, relationField)
            : PlatformRoutes.RecordPartLinksReplace(
                this.EntitySlug,
                this.RecordId,
                field,
                partId,
                relationField
            );

    internal PlatformRoute PartLinksClear(string field, string partId, string relationField) =>
        this.RecordId is null
            ? PlatformRoutes.SingletonPartLinksClear(this.EntitySlug, field, partId, relationField)
            : PlatformRoutes.RecordPartLinksClear(
                this.EntitySlug,
                this.RecordId,
                field,
                partId,
                relationField
            );
}

/// <summary>
/// An inclusion field's parts. A write answers the parent record carrying the inclusion, the
/// fresh part extracted from it.
/// </summary>
public sealed class Inclusion<TPart>
    where TPart : class
{
    /// <summary>
    /// Supplies the route variant and the entity slug for every request.
    /// </summary>
    private readonly NestedRecord _parent;
    private readonly string _field;

    /// <summary>
    /// Only NestedRecord.Inclusion constructs this, after rejecting a blank field.
    /// </summary>
    internal Inclusion(NestedRecord parent, string field)
    {
        this._parent = parent;
        this._field = field;
    }

    /// <summary>
    /// Lists the parts, the part ids alongside in the same order.</summary>
    public async Task<IReadOnlyList<IncludedPart<TPart>>> ListAsync(CancellationToken ct = default)
    {
        // The route is kept in a local because it is used twice: for the request and, on a bad
        // reply, in the error message.
        PlatformRoute route = this._parent.InclusionList(this._field);
        JsonElement? wire = await Platform
            .NestedSendAsync(route, body: null, this._parent.EntitySlug, AclOp.Read, ct);
        // The list route must answer a JSON array of part rows.
        return PartsOf(wire, route);
    }

    /// <summary>
    /// Appends one part.</summary>
    public async Task<IncludedPart<TPart>> AddAsync(TPart part, CancellationToken ct = default)
    {
        // A null part is rejected before any request is sent.
        ArgumentNullException.ThrowIfNull(part);
        PlatformRoute route = this._parent.InclusionAdd(this._field);
        JsonElement? wire = await Platform
            .NestedSendAsync(
                route,
                JsonContent.Create(part, options: Platform.DataJson),
                this._parent.EntitySlug,
                AclOp.Write,
                ct
            );
        // With no part id to match, PartFromParent takes the last object in the returned field as
        // the part just appended.
        return this.PartFromParent(wire, route, partId: null);
    }

    /// <summary>
    /// Replaces the whole list.</summary>
    public async Task<IReadOnlyList<IncludedPart<TPart>>> ReplaceAsync(
        IEnumerable<TPart> parts,
        CancellationToken ct = default
    )
    {
        ArgumentNullException.ThrowIfNull(parts);
        PlatformRoute route = this._parent.InclusionReplace(this._field);
        JsonElement? wire = await Platform
            .NestedSendAsync(
                route,
                JsonContent.Create(parts.ToList(), options: Platform.DataJson),
                this._parent.EntitySlug,
                AclOp.Write,
                ct
            );
        // Unlike AddAsync, this reply must be the array of parts, not the parent record.
        return PartsOf(wire, route);
    }

    /// <summary>
    /// Empties the list.</summary>
    public Task ClearAsync(CancellationToken ct = default)
    {
        // The reply is discarded without any shape check.
        return Platform.NestedSendAsync(
            this._parent.InclusionClear(this._field),
            body: null,
            this._parent.EntitySlug,
            AclOp.Write,
            ct
        );
    }

    /// <summary>
    /// Re-orders the parts by the given part ids.</summary>
    public async Task<IReadOnlyList<IncludedPart<TPart>>> ReorderAsync(
        IReadOnlyList<string> order,
        CancellationToken ct = default
    )
    {
        ArgumentNullException.ThrowIfNull(order);
        PlatformRoute route = this._parent.InclusionReorder(this._field);
        JsonElement? wire = await Platform
            .NestedSendAsync(
                route,
                JsonContent.Create(new RelationLinks.ReorderBody(order), options: Platform.DataJson),
                this._parent.EntitySlug,
                AclOp.Write,
                ct
            );
        // The reorder reply is read as the full part list, in its new order.
        return PartsOf(wire, route);
    }

    /// <summary>
    /// Reads one part of the list by its id.</summary>
    public async Task<IncludedPart<TPart>> GetAsync(string partId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(partId);
        PlatformRoute route = this._parent.InclusionRowGet(this._field, partId);
        JsonElement? wire = await Platform
            .NestedSendAsync(route, body: null, this._parent.EntitySlug, AclOp.Read, ct);
        // A row read answers the part row itself, not the parent record.
        return PartOf(wire, route);
    }

    /// <summary>
    /// Partially updates one part; the part id must already be in the list.</summary>
    public async Task<IncludedPart<TPart>> PatchAsync(
        string partId,
        object patch,
        CancellationToken ct = default
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(partId);
        // The patch may be any object, for example an anonymous one. It is serialized by its
        // runtime type with the shared data options.
        ArgumentNullException.ThrowIfNull(patch);
        PlatformRoute route = this._parent.InclusionRowPatch(this._field, partId);
        JsonElement? wire = await Platform
            .NestedSendAsync(
                route,
                JsonContent.Create(patch, patch.GetType(), options: Platform.DataJson),
                this._parent.EntitySlug,
                AclOp.Write,
                ct
            );
        // PartFromParent finds the row whose "id" string equals partId in the returned parent.
        return this.PartFromParent(wire, route, partId);
    }

    /// <summary>
    /// Deletes one part from the list.</summary>
    public Task DeleteAsync(string partId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(partId);
        // The reply is discarded, so a delete returns nothing to the caller.
        return Platform.NestedSendAsync(
            this._parent.InclusionRowDelete(this._field, partId),
            body: null,
            this._parent.EntitySlug,
            AclOp.Write,
            ct
        );
    }

    /// <summary>
    /// A link field's links manager, mounted on one part.</summary>
    public PartLinks Links(string partId, string relationField)
    {
        // Both names are checked here, so PartLinks trusts them on every call.
        ArgumentException.ThrowIfNullOrWhiteSpace(partId);
        ArgumentException.ThrowIfNullOrWhiteSpace(relationField);
        return new PartLinks(this._parent, this._field, partId, relationField);
    }

    /// <summary>
    /// The reply must be the parent record as an object, with a property named exactly as the
    /// field; TryGetProperty matches that name case-sensitively.
    /// </summary>
    private IncludedPart<TPart> PartFromParent(JsonElement? wire, PlatformRoute route, string? partId)
    {
        if (
            wire is JsonElement e
            && e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(this._field, out JsonElement field)
        )
        {
            // For an array, only object elements count; for example, [{"id":"a"}, 5, {"id":"b"}]
            // gives two parts. A lone object counts as a single part, and any other kind gives
            // none.
            List<JsonElement> parts = field.ValueKind switch
            {
                JsonValueKind.Array => [.. field.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.Object)],
                JsonValueKind.Object => [field],
                _ => [],
            };
            // A null part id takes the last part. Otherwise the first part whose "id" string
            // equals partId wins; a non-string id makes GetString throw.
            JsonElement found = partId is null
                ? parts.LastOrDefault()
                : parts.FirstOrDefault(p => p.TryGetProperty("id", out JsonElement id) && id.GetString() == partId);
            // LastOrDefault and FirstOrDefault give a default JsonElement, whose ValueKind is
            // Undefined, so an empty or unmatched list falls through to the exception.
            if (found.ValueKind == JsonValueKind.Object)
            {
                return PartOf(found, route);
            }
        }
        throw new InvalidOperationException(
            $"{route} returned no '{this._field}' holding the part; it must answer the parent record carrying the inclusion."
        );
    }

    /// <summary>
    /// Each element goes through PartOf, so a single non-object element makes the whole list throw.
    /// </summary>
    private static IReadOnlyList<IncludedPart<TPart>> PartsOf(JsonElement? wire, PlatformRoute route)
    {
        if (wire is JsonElement e && e.ValueKind == JsonValueKind.Array)
        {
            return [.. e.EnumerateArray().Select(r => PartOf(r, route))];
        }
        throw new InvalidOperationException(
            $"{route} returned no part list; it must answer a JSON array of parts."
        );
    }

    /// <summary>
    /// Takes a nullable element so it can check a raw reply directly as well as elements already
    /// taken from an array.
    /// </summary>
    private static IncludedPart<TPart> PartOf(JsonElement? wire, PlatformRoute route)
    {
        if (wire is not JsonElement e || e.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException(
                $"{route} returned no part; it must answer the part row."
            );
        }
        // A missing or null id becomes an empty string; a non-string id makes GetString throw.
        string id = e.TryGetProperty("id", out JsonElement idProp)
            ? (idProp.GetString() ?? string.Empty)
            : string.Empty;
        // The whole row, id included, is deserialized with the same Platform.DataJson options that
        // serialize request bodies.
        TPart v = e.Deserialize<TPart>(Platform.DataJson)!;
        return new IncludedPart<TPart>(id, v);
    }
}

/// <summary>
/// One inclusion part's link field.
/// </summary>
public sealed class PartLinks
{
    /// <summary>
    /// Carries the inclusion field, part id and relation field as validated by Inclusion.Links; the
    /// parent supplies the route variant and the slug.
    /// </summary>
    private readonly NestedRecord _parent;
    private readonly string _field;
    private readonly string _partId;
    private readonly string _relationField;

    internal PartLinks(NestedRecord parent, string field, string partId, string relationField)
    {
        this._parent = parent;
        this._field = field;
        this._partId = partId;
        this._relationField = relationField;
    }

    /// <summary>
    /// Lists the part's edges of one link field.</summary>
    public async Task<LinkSet> GetAsync(CancellationToken ct = default)
    {
        // A part's links come back in the same child_ids shape as record links, so
        // RelationLinks.LinkSetOf parses them.
        PlatformRoute route = this._parent.PartLinksGet(this._field, this._partId, this._relationField);
        JsonElement? wire = await Platform
            .NestedSendAsync(route, body: null, this._parent.EntitySlug, AclOp.Read, ct);
        return RelationLinks.LinkSetOf(wire, route);
    }

    /// <summary>
    /// Replaces the part's edges of one link field.</summary>
    public async Task<LinkSet> ReplaceAsync(
        IReadOnlyList<string> childIds,
        IReadOnlyList<int>? positions = null,
        CancellationToken ct = default
    )
    {
        // This is an async method, so a validation failure in LinksBody faults the returned task
        // instead of throwing from the call.
        PlatformRoute route = this._parent.PartLinksReplace(this._field, this._partId, this._relationField);
        JsonElement? wire = await Platform
            .NestedSendAsync(route, RelationLinks.LinksBody(childIds, positions), this._parent.EntitySlug, AclOp.Write, ct);
        return RelationLinks.LinkSetOf(wire, route);
    }

    /// <summary>
    /// Empties the part's link field.</summary>
    public Task ClearAsync(CancellationToken ct = default)
    {
        // The reply is discarded, as with the other clear operations.
        return Platform.NestedSendAsync(
            this._parent.PartLinksClear(this._field, this._partId, this._relationField),
            body: null,
            this._parent.EntitySlug,
            AclOp.Write,
            ct
        );
    }
}
