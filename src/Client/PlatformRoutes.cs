/*
 * Builds each API route as an HTTP method plus a path relative to the base address. Private
 * helpers nest: Records gives the collection path, Record, Singleton and NaturalKey address one
 * row, Links and Parts hang under any row path, and Part and PartLinks go one level deeper. Each
 * argument is escaped by E exactly once, in the helper that inserts it; helpers that take an
 * already built parent path leave it as is, so nothing is escaped twice. Matchmaking and
 * leaderboard paths already carry a query, so PlatformRoute.WithQuery joins further parameters
 * with '&'.
 */
namespace VelbeTec.Sdk.Client;

/// <summary>
/// Every platform API route the SDK calls. Paths are relative to the deployment's API base
/// address; segments taken from arguments are escaped.
/// </summary>
public static class PlatformRoutes
{
    /// <summary>
    /// EscapeDataString also escapes '/', '?', '#' and '&amp;', so a value such as "a/b" becomes
    /// "a%2Fb" and stays one segment.
    /// </summary>
    private static string E(string segment) => Uri.EscapeDataString(segment);

    /// <summary>
    /// Each factory fixes the method and keeps the path unchanged.
    /// </summary>
    private static PlatformRoute Get(string path) => new(HttpMethod.Get, path);
    private static PlatformRoute Post(string path) => new(HttpMethod.Post, path);
    private static PlatformRoute Put(string path) => new(HttpMethod.Put, path);
    private static PlatformRoute Patch(string path) => new(HttpMethod.Patch, path);
    private static PlatformRoute Delete(string path) => new(HttpMethod.Delete, path);

    // ---------------------------------------------------------- records

    private static string Records(string entity) => $"v1/data/records/{E(entity)}";
    /// <summary>
    /// Only the id is escaped here; the entity was escaped inside Records.
    /// </summary>
    private static string Record(string entity, string id) => $"{Records(entity)}/{E(id)}";
    /// <summary>
    /// Uses the literal segment "singleton" where a record route has the id.
    /// </summary>
    private static string Singleton(string entity) => $"{Records(entity)}/singleton";
    private static string NaturalKey(string entity, string field, string value) =>
        $"{Records(entity)}/by/{E(field)}/{E(value)}";

    /// <summary>
    /// Creation posts to the bare collection path.
    /// </summary>
    public static PlatformRoute RecordsCreate(string entity) => Post(Records(entity));
    /// <summary>
    /// The ":query" suffix is literal text inside the segment, so the colon is sent unescaped:
    /// "v1/data/records/player/records:query".
    /// </summary>
    public static PlatformRoute RecordsQuery(string entity) => Post($"{Records(entity)}/records:query");
    public static PlatformRoute RecordsUpsert(string entity) => Post($"{Records(entity)}/records:upsert");
    /// <summary>
    /// Deletion by filter is a POST, so the filter travels as the request body.
    /// </summary>
    public static PlatformRoute RecordsDeleteByFilter(string entity) => Post($"{Records(entity)}/records:delete");
    public static PlatformRoute RecordGet(string entity, string id) => Get(Record(entity, id));
    public static PlatformRoute RecordPatch(string entity, string id) => Patch(Record(entity, id));
    public static PlatformRoute RecordDelete(string entity, string id) => Delete(Record(entity, id));
    public static PlatformRoute RecordByNaturalKeyGet(string entity, string field, string value) =>
        Get(NaturalKey(entity, field, value));
    public static PlatformRoute RecordByNaturalKeyPatch(string entity, string field, string value) =>
        Patch(NaturalKey(entity, field, value));
    public static PlatformRoute RecordByNaturalKeyDelete(string entity, string field, string value) =>
        Delete(NaturalKey(entity, field, value));
    public static PlatformRoute SingletonGet(string entity) => Get(Singleton(entity));
    public static PlatformRoute SingletonPatch(string entity) => Patch(Singleton(entity));

    // ---------------------------------------------------------- links, inclusions and part links

    private static string Links(string parent, string field) => $"{parent}/links/{E(field)}";
    /// <summary>
    /// The parent is a built path and is not escaped again; only the field is.
    /// </summary>
    private static string Parts(string parent, string field) => $"{parent}/parts/{E(field)}";
    private static string Part(string parent, string field, string partId) => $"{Parts(parent, field)}/{E(partId)}";
    /// <summary>
    /// Nests a links path under one part: ("v1/data/records/team/7", "members", "p1", "coach")
    /// gives "v1/data/records/team/7/parts/members/p1/links/coach".
    /// </summary>
    private static string PartLinks(string parent, string field, string partId, string relation) =>
        Links(Part(parent, field, partId), relation);

    /// <summary>
    /// The four link routes share one path and differ only in method: GET lists, POST adds, PUT
    /// replaces and DELETE clears.
    /// </summary>
    public static PlatformRoute RecordLinksGet(string entity, string id, string field) => Get(Links(Record(entity, id), field));
    public static PlatformRoute RecordLinksAdd(string entity, string id, string field) => Post(Links(Record(entity, id), field));
    public static PlatformRoute RecordLinksReplace(string entity, string id, string field) => Put(Links(Record(entity, id), field));
    public static PlatformRoute RecordLinksClear(string entity, string id, string field) => Delete(Links(Record(entity, id), field));
    /// <summary>
    /// Removes a single link by appending the escaped child id after the links path.
    /// </summary>
    public static PlatformRoute RecordLinkRemove(string entity, string id, string field, string childId) =>
        Delete($"{Links(Record(entity, id), field)}/{E(childId)}");
    /// <summary>
    /// Reordering is a PUT to the literal "order" segment after the links path.
    /// </summary>
    public static PlatformRoute RecordLinksReorder(string entity, string id, string field) =>
        Put($"{Links(Record(entity, id), field)}/order");
    /// <summary>
    /// Singleton link routes mirror the record ones with the singleton path as parent.
    /// </summary>
    public static PlatformRoute SingletonLinksGet(string entity, string field) => Get(Links(Singleton(entity), field));
    public static PlatformRoute SingletonLinksAdd(string entity, string field) => Post(Links(Singleton(entity), field));
    public static PlatformRoute SingletonLinksReplace(string entity, string field) => Put(Links(Singleton(entity), field));
    public static PlatformRoute SingletonLinksClear(string entity, string field) => Delete(Links(Singleton(entity), field));
    public static PlatformRoute SingletonLinkRemove(string entity, string field, string childId) =>
        Delete($"{Links(Singleton(entity), field)}/{E(childId)}");
    public static PlatformRoute SingletonLinksReorder(string entity, string field) =>
        Put($"{Links(Singleton(entity), field)}/order");

    /// <summary>
    /// Inclusion routes use the "parts" segment; list, add, replace and clear again share one path.
    /// </summary>
    public static PlatformRoute RecordInclusionList(string entity, string id, string field) => Get(Parts(Record(entity, id), field));
    public static PlatformRoute RecordInclusionAdd(string entity, string id, string field) => Post(Parts(Record(entity, id), field));
    public static PlatformRoute RecordInclusionReplace(string entity, string id, string field) => Put(Parts(Record(entity, id), field));
    public static PlatformRoute RecordInclusionClear(string entity, string id, string field) => Delete(Parts(Record(entity, id), field));
    public static PlatformRoute RecordInclusionReorder(string entity, string id, string field) =>
        Put($"{Parts(Record(entity, id), field)}/order");
    /// <summary>
    /// Row routes address one part by its escaped part id.
    /// </summary>
    public static PlatformRoute RecordInclusionRowGet(string entity, string id, string field, string partId) =>
        Get(Part(Record(entity, id), field, partId));
    public static PlatformRoute RecordInclusionRowPatch(string entity, string id, string field, string partId) =>
        Patch(Part(Record(entity, id), field, partId));
    public static PlatformRoute RecordInclusionRowDelete(string entity, string id, string field, string partId) =>
        Delete(Part(Record(entity, id), field, partId));
    /// <summary>
    /// Singleton inclusion routes mirror the record ones with the singleton path as parent.
    /// </summary>
    public static PlatformRoute SingletonInclusionList(string entity, string field) => Get(Parts(Singleton(entity), field));
    public static PlatformRoute SingletonInclusionAdd(string entity, string field) => Post(Parts(Singleton(entity), field));
    public static PlatformRoute SingletonInclusionReplace(string entity, string field) => Put(Parts(Singleton(entity), field));
    public static PlatformRoute SingletonInclusionClear(string entity, string field) => Delete(Parts(Singleton(entity), field));
    public static PlatformRoute SingletonInclusionReorder(string entity, string field) =>
        Put($"{Parts(Singleton(entity), field)}/order");
    public static PlatformRoute SingletonInclusionRowGet(string entity, string field, string partId) =>
        Get(Part(Singleton(entity), field, partId));
    public static PlatformRoute SingletonInclusionRowPatch(string entity, string field, string partId) =>
        Patch(Part(Singleton(entity), field, partId));
    public static PlatformRoute SingletonInclusionRowDelete(string entity, string field, string partId) =>
        Delete(Part(Singleton(entity), field, partId));

    /// <summary>
    /// Part links have get, replace and clear routes only.
    /// </summary>
    public static PlatformRoute RecordPartLinksGet(string entity, string id, string field, string partId, string relation) =>
        Get(PartLinks(Record(entity, id), field, partId, relation));
    public static PlatformRoute RecordPartLinksReplace(string entity, string id, string field, string partId, string relation) =>
        Put(PartLinks(Record(entity, id), field, partId, relation));
    public static PlatformRoute RecordPartLinksClear(string entity, string id, string field, string partId, string relation) =>
        Delete(PartLinks(Record(entity, id), field, partId, relation));
    public static PlatformRoute SingletonPartLinksGet(string entity, string field, string partId, string relation) =>
        Get(PartLinks(Singleton(entity), field, partId, relation));
    public static PlatformRoute SingletonPartLinksReplace(string entity, string field, string partId, string relation) =>
        Put(PartLinks(Singleton(entity), field, partId, relation));
    public static PlatformRoute SingletonPartLinksClear(string entity, string field, string partId, string relation) =>
        Delete(PartLinks(Singleton(entity), field, partId, relation));

    // ---------------------------------------------------------- tables, players, secrets, events

    public static PlatformRoute Tables() => Get("v1/data/tables");
    /// <summary>
    /// The player id is escaped into a single segment.
    /// </summary>
    public static PlatformRoute PlayerGet(string playerId) => Get($"v1/players/{E(playerId)}");
    public static PlatformRoute FunctionSecrets() => Get("v1/functions/secrets");
    public static PlatformRoute EventsPublish() => Post("v1/events/publish");

    // ---------------------------------------------------------- matchmaking

    private static string Fn(string functionSlug) => $"function={E(functionSlug)}";

    /// <summary>
    /// The function slug goes into the query, so every matchmaking path already contains '?'.
    /// </summary>
    public static PlatformRoute MatchmakingFind(string functionSlug) => Post($"v1/matchmaking/play?{Fn(functionSlug)}");
    public static PlatformRoute RoomsList(string functionSlug) => Get($"v1/matchmaking/rooms?{Fn(functionSlug)}");
    public static PlatformRoute RoomsUpsert(string functionSlug) => Post($"v1/matchmaking/rooms?{Fn(functionSlug)}");
    public static PlatformRoute RoomsBrowse(string functionSlug) => Get($"v1/matchmaking/rooms/browse?{Fn(functionSlug)}");
    /// <summary>
    /// The room name is escaped as a path segment ahead of the query.
    /// </summary>
    public static PlatformRoute RoomClose(string functionSlug, string roomName) =>
        Delete($"v1/matchmaking/rooms/{E(roomName)}?{Fn(functionSlug)}");
    public static PlatformRoute RoomJoin(string functionSlug, string roomName) =>
        Post($"v1/matchmaking/rooms/{E(roomName)}/join?{Fn(functionSlug)}");

    // ---------------------------------------------------------- HttpPlatformClient

    public static PlatformRoute ScoresSubmit() => Post("v1/leaderboard/scores");
    /// <summary>
    /// The int needs no escaping; HttpPlatformClient appends the player filter with '&amp;':
    /// Leaderboard(5) plus "player=p1" gives "v1/leaderboard?top=5&amp;player=p1".
    /// </summary>
    public static PlatformRoute Leaderboard(int top) => Get($"v1/leaderboard?top={top}");
    public static PlatformRoute Logs() => Post("v1/logs");
    /// <summary>
    /// Has no query, so a version appended by HttpPlatformClient follows '?'.
    /// </summary>
    public static PlatformRoute FunctionCall(string slug) => Post($"v1/functions/{E(slug)}/invoke");
}
