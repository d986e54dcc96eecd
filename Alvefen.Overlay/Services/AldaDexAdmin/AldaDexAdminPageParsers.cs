/*
 * Turns parsed server-component payloads into typed state records for admin pages such as day
 * cycle, population, mixpacking, announcements, logs, staff and tickets. Most public Parse methods
 * locate one named component's props through payload.FindComponentProps. They read fields with
 * strict helpers that throw on a missing key, a wrong JSON kind, a non-finite or non-integral
 * number, or the unresolved marker string. Guard then turns those exceptions into a null result
 * for the whole page. The ticket queue and logs parsers instead walk every JSON row recursively,
 * picking list items out by key and deduplicating them. The class keeps no state between calls
 * apart from its compiled regexes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public static class AldaDexAdminPageParsers
{
    /// <summary>
    /// Returns null if any value in the config is still unresolved or the mode is not a known
    /// value. The caller therefore never gets a partly loaded editor. The deep clone keeps a
    /// separate copy of the raw JSON next to the typed config.
    /// </summary>
    public static DayCyclePageState? ParseDayCycle(AldaDexRscPayload payload) => Guard(() =>
    {
        var cfg = Obj(Props(payload, "DayCycleEditor"), "initialConfig");
        if (AldaDexRscPayload.ContainsUnresolved(cfg)) return null;
        var mode = Str(cfg, "mode");
        if (!AldaDexAdminKnownValues.DayCycleModes.Contains(mode)) return null;
        // fixedTimeOfDay is optional. If it is absent or JSON null it reads as null, but if
        // present it must be a finite number.
        var config = new DayCycleConfig(Bool(cfg, "enabled"), mode,
            Int(cfg, "dayLengthMin"), Int(cfg, "nightLengthMin"),
            Dbl(cfg, "daySpeed"), Dbl(cfg, "nightSpeed"), Bool(cfg, "freeze"), NullableDbl(cfg, "fixedTimeOfDay"));
        return new DayCyclePageState(config, (JsonObject)cfg.DeepClone());
    });

    /// <summary>
    /// The PopulationManager props are required. The restore and board settings components are
    /// optional: when one is missing or malformed, only its block becomes null and the rest of the
    /// page still parses.
    /// </summary>
    public static PopulationPageState? ParsePopulation(AldaDexRscPayload payload) => Guard(() =>
    {
        var props = Props(payload, "PopulationManager");
        var species = StrList(props, "species");
        var rules = new Dictionary<string, PopulationSpeciesRule>(StringComparer.Ordinal);
        // Rules are keyed by the property names of the rules object. A single unknown capMode
        // makes the whole page null, and a non-object rule throws and is turned into null by
        // Guard.
        foreach (var (species_, node) in Obj(props, "rules"))
        {
            var r = (node as JsonObject) ?? throw new InvalidOperationException("rule not an object");
            var capMode = Str(r, "capMode");
            if (!AldaDexAdminKnownValues.PopulationCapModes.Contains(capMode)) return null;
            rules[species_] = new PopulationSpeciesRule(Bool(r, "enabled"), capMode, Int(r, "cap"));
        }
        var config = new PopulationConfig(Bool(props, "enabled"), Int(props, "autoThreshold"), Bool(props, "killEggs"),
            StrList(props, "killEggsWhitelist"), rules, StrList(props, "roleIds"));
        var restoreProps = payload.FindComponentProps("PopulationRestoreSettings");
        var boardProps = payload.FindComponentProps("PopulationBoardSettings");
        // When the restore component is absent, Obj is handed null and its indexer access throws
        // NullReferenceException. The inner Guard catches this, so restore becomes null.
        var restore = TryOrNull(() => { var initial = Obj(restoreProps!, "initial");
            return new PopulationRestoreBlock(Bool(initial, "enabled"), StrList(initial, "roleIds"), StrList(initial, "steamIds")); });
        var board = TryOrNull(() => { var initial = Obj(boardProps!, "initial");
            return new PopulationBoard(Bool(initial, "webEnabled"), Bool(initial, "discordEnabled"), NullableStr(initial, "channelId"), Int(initial, "cadenceMin")); });
        // If the manager lists no roles, the restore settings' list is used instead. RefList never
        // throws, so this fallback cannot fail the page.
        var availableRoles = RefList(props, "availableRoles");
        if (availableRoles.Count == 0 && restoreProps != null)
            availableRoles = RefList(restoreProps, "availableRoles");
        // Channels and publicUrl exist only on the board settings component. Without it they
        // become an empty list and null.
        return new PopulationPageState(NullableStr(props, "nodeId"), species, config, restore, board, availableRoles,
            boardProps != null ? RefList(boardProps, "channels") : Array.Empty<DiscordRef>(),
            boardProps != null ? NullableStr(boardProps, "publicUrl") : null);
    });

    /// <summary>
    /// Each pair must be an object with string a and b and an integral max. For example, max 3.0 is
    /// read as 3, while 3.5 throws FormatException and the page becomes null.
    /// </summary>
    public static MixpackPageState? ParseMixpack(AldaDexRscPayload payload) => Guard(() =>
    {
        var props = Props(payload, "MixpackingManager");
        var pairs = Arr(props, "pairs").Select(n =>
        {
            var o = (n as JsonObject) ?? throw new InvalidOperationException("pair not an object");
            return new MixpackPair(Str(o, "a"), Str(o, "b"), Int(o, "max"));
        }).ToList();
        var config = new MixpackConfig(Bool(props, "enabled"), Bool(props, "allPairs"), Int(props, "maxGroup"),
            Int(props, "cooldownSec"), Int(props, "maxDist"), pairs);
        return new MixpackPageState(NullableStr(props, "nodeId"), StrList(props, "species"), config);
    });

    /// <summary>
    /// Follows the same gating as the day cycle editor: unresolved values or an unknown pairMode
    /// return null before anything is built. Most limits are read as doubles, but warnSeconds must
    /// be whole numbers.
    /// </summary>
    public static MixpackRulesPageState? ParseMixpackRules(AldaDexRscPayload payload) => Guard(() =>
    {
        var props = Props(payload, "MixpackRulesManager");
        var cfg = Obj(props, "config");
        if (AldaDexRscPayload.ContainsUnresolved(cfg)) return null;
        var pairMode = Str(cfg, "pairMode");
        if (!AldaDexAdminKnownValues.MixpackPairModes.Contains(pairMode)) return null;
        var limits = Arr(cfg, "speciesLimits").Select(n =>
        {
            var o = (n as JsonObject) ?? throw new InvalidOperationException("limit not an object");
            return new MixpackSpeciesLimit(Str(o, "species"), Dbl(o, "count"));
        }).ToList();
        var pairs = Arr(cfg, "pairs").Select(n =>
        {
            var o = (n as JsonObject) ?? throw new InvalidOperationException("pair not an object");
            return new MixpackRulePair(Str(o, "a"), Str(o, "b"), Dbl(o, "minA"), Dbl(o, "minB"));
        }).ToList();
        var config = new MixpackRulesConfig(Bool(cfg, "enabled"), Dbl(cfg, "maxDist"), Dbl(cfg, "minSpecies"),
            Dbl(cfg, "maxGroup"), Dbl(cfg, "graceSec"), IntList(cfg, "warnSeconds"), Str(cfg, "warnMessage"), Str(cfg, "punishMessage"),
            Dbl(cfg, "punishIntervalSec"), Dbl(cfg, "combatSec"), Dbl(cfg, "hungerDrain"), Dbl(cfg, "thirstDrain"),
            Dbl(cfg, "staminaDrain"), Dbl(cfg, "healthDrain"), Dbl(cfg, "bleedDamage"), Bool(cfg, "percentDrain"),
            limits, Dbl(cfg, "minGrowth"), StrList(cfg, "exemptSpecies"), pairMode, pairs);
        return new MixpackRulesPageState(NullableStr(props, "nodeId"), config, (JsonObject)cfg.DeepClone());
    });

    /// <summary>
    /// title and lastSentAt may be missing. intervalSec and durationSec must be integral, and any
    /// non-object entry fails the whole list.
    /// </summary>
    public static AnnouncementsPageState? ParseAnnouncements(AldaDexRscPayload payload) => Guard(() =>
    {
        return new AnnouncementsPageState(Arr(Props(payload, "AnnouncementsEditor"), "announcements").Select(n =>
        {
            var o = (n as JsonObject) ?? throw new InvalidOperationException("announcement not an object");
            return new Announcement(Str(o, "id"), NullableStr(o, "title"), Str(o, "message"),
                Int(o, "intervalSec"), Int(o, "durationSec"), Bool(o, "enabled"), NullableStr(o, "lastSentAt"));
        }).ToList());
    });

    /// <summary>
    /// Unlike the day cycle and AI wipe editors, this one does no unresolved or known-value check
    /// on the config. A missing or empty timezone becomes "UTC" and missing messages become empty
    /// strings. NullableStr still throws if it meets the unresolved marker.
    /// </summary>
    public static AutoRestartConfig? ParseAutoRestart(AldaDexRscPayload payload) => Guard(() =>
    {
        var cfg = Obj(Props(payload, "AutoRestartEditor"), "initialConfig");
        var tz = NullableStr(cfg, "timezone");
        return new AutoRestartConfig(Bool(cfg, "enabled"), StrList(cfg, "times"), string.IsNullOrEmpty(tz) ? "UTC" : tz!,
            IntList(cfg, "warnSeconds"), NullableStr(cfg, "warnMessage") ?? "", NullableStr(cfg, "announceMessage") ?? "");
    });

    /// <summary>
    /// Rejects unresolved configs and unknown targets the same way the day cycle editor does. It
    /// also keeps a detached clone of the raw config.
    /// </summary>
    public static AiWipePageState? ParseAiWipe(AldaDexRscPayload payload) => Guard(() =>
    {
        var cfg = Obj(Props(payload, "AiWipeEditor"), "initialConfig");
        if (AldaDexRscPayload.ContainsUnresolved(cfg)) return null;
        var target = Str(cfg, "target");
        if (!AldaDexAdminKnownValues.AiWipeTargets.Contains(target)) return null;
        var config = new AiWipeConfig(Bool(cfg, "enabled"), Int(cfg, "intervalSec"), target,
            IntList(cfg, "warnSeconds"), NullableStr(cfg, "warnMessage") ?? "", NullableStr(cfg, "announceMessage") ?? "");
        return new AiWipePageState(config, (JsonObject)cfg.DeepClone());
    });

    /// <summary>
    /// The chat and feed components are each optional and parsed separately. The page is null only
    /// when neither one parses. Channel and thread choices come from the feeds component when it
    /// exists.
    /// </summary>
    public static LogsConfigPageState? ParseLogsConfig(AldaDexRscPayload payload) => Guard(() =>
    {
        var chatProps = payload.FindComponentProps("ChatLogSettings");
        var feedProps = payload.FindComponentProps("LogsFeedsManager");
        var chat = TryOrNull(() => { var initial = Obj(chatProps!, "initial");
            return new ChatLogConfig(Bool(initial, "enabled"), StrList(initial, "modes")); });
        // The explicit type argument lets the List result fit TryOrNull's IReadOnlyList<LogsFeed>
        // return type.
        var feeds = TryOrNull<IReadOnlyList<LogsFeed>>(() => Arr(feedProps!, "feeds").Select(n =>
        {
            var o = (n as JsonObject) ?? throw new InvalidOperationException("feed not an object");
            return new LogsFeed(Str(o, "id"), Str(o, "channelId"), StrList(o, "types"), Bool(o, "useEmbed"));
        }).ToList<LogsFeed>());
        if (chat == null && feeds == null) return null;
        return new LogsConfigPageState(chat, feeds,
            feedProps != null ? RefList(feedProps, "availableChannels") : Array.Empty<DiscordRef>(),
            feedProps != null ? RefList(feedProps, "availableThreads") : Array.Empty<DiscordRef>());
    });

    /// <summary>
    /// Reads the config strictly, so a missing flag fails the page. The role, channel and thread
    /// choice lists fall back to empty when they are absent.
    /// </summary>
    public static KillfeedPageState? ParseKillfeed(AldaDexRscPayload payload) => Guard(() =>
    {
        var props = Props(payload, "KillfeedManager");
        var config = Obj(props, "config");
        return new KillfeedPageState(
            new KillfeedConfig(Bool(config, "enabled"), Bool(config, "webEnabled"), Bool(config, "allowNoRole"),
                Bool(config, "hideIdentities"), StrList(config, "roleIds"), Dbl(config, "minGrowth"),
                NullableStr(config, "channelId"), Bool(config, "useEmbed"), StrList(config, "excludedSteamIds")),
            RefList(props, "availableRoles"), RefList(props, "availableChannels"), RefList(props, "availableThreads"));
    });

    /// <summary>
    /// Both components are requested with path reference resolution switched on. If either is
    /// missing, a KeyNotFoundException is thrown and Guard turns it into null.
    /// </summary>
    public static AldaDexStaffPageState? ParseStaff(AldaDexRscPayload payload) => Guard(() =>
    {
        var membersProps = payload.FindComponentProps("MembersManager", resolvePathReferences: true)
                           ?? throw new KeyNotFoundException("MembersManager");
        var rolesProps = payload.FindComponentProps("RolesManager", resolvePathReferences: true)
                         ?? throw new KeyNotFoundException("RolesManager");

        // OfType skips member entries that are not objects. Most other lists here throw on such
        // entries.
        var members = Arr(membersProps, "members").OfType<JsonObject>().Select(m =>
        {
            var id = Str(m, "id");
            var name = NullableStr(m, "name");
            var discordId = DiscordIdFromAvatar(NullableStr(m, "image"));
            var roleId = NullableStr(m, "roleId");
            var roleName = NullableStr(m, "roleName");
            var perms = m["permissions"] as JsonArray;
            // Missing or non-array permissions give an empty list, and JSON null entries are
            // dropped. A non-string entry makes GetValue throw InvalidOperationException, which
            // fails the whole page.
            IReadOnlyList<string> permList = perms != null
                ? perms.Select(x => x?.GetValue<string>()).OfType<string>().ToList()
                : new List<string>();
            return new AldaDexStaffPageMember(id, name, discordId, roleId, roleName, permList,
                OptionalBool(m, "ingameAdmin"), OptionalBool(m, "ingameAdminViaPerms"));
        }).ToList();

        var roles = Arr(rolesProps, "roles").OfType<JsonObject>().Select(r =>
        {
            var id = Str(r, "id");
            var name = Str(r, "name");
            var perms = r["permissions"] as JsonArray;
            IReadOnlyList<string> permList = perms != null
                ? perms.Select(x => x?.GetValue<string>()).OfType<string>().ToList()
                : new List<string>();
            return new AldaDexStaffPageRole(id, name, permList);
        }).ToList();

        // Both flags default to false when they are absent or not JSON booleans.
        return new AldaDexStaffPageState(members, roles,
            OptionalBool(membersProps, "isOwner") ?? false,
            OptionalBool(membersProps, "ingameAdminFeature") ?? false);
    });

    /// <summary>
    /// Never throws, so callers can fall back with ?? or keep null for flags that are not booleans.
    /// For example, the string "true" or the number 1 gives null.
    /// </summary>
    private static bool? OptionalBool(JsonObject o, string key)
    {
        // Only a proper JSON boolean is accepted; anything else reads as null.
        if (o[key] is JsonValue v && v.GetValueKind() is JsonValueKind.False or JsonValueKind.True)
            return v.GetValue<bool>();
        return null;
    }

    /// <summary>
    /// Takes the 15 to 20 digit id that directly follows the avatars segment of an https Discord
    /// CDN avatar URL. For example, an avatars path with an 18-digit segment followed by a file
    /// name returns those 18 digits. Any other host, scheme or id length gives null.
    /// </summary>
    public static string? DiscordIdFromAvatar(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var match = Regex.Match(url, @"^https://cdn\.discordapp\.com/avatars/(\d{15,20})/");
        return match.Success ? match.Groups[1].Value : null;
    }

    public static LiveFeedPageState? ParseLiveFeed(AldaDexRscPayload payload) => Guard(() =>
    {
        var props = Props(payload, "LiveFeedToggle");
        return new LiveFeedPageState(Bool(props, "initialEnabled"));
    });

    /// <summary>
    /// Every message and audit entry must be an object. Missing senderName, body and actorName
    /// become empty strings. If player is not an object, null is passed on to
    /// TicketPlayerContextParser.
    /// </summary>
    public static TicketDetailState? ParseTicketDetail(AldaDexRscPayload payload) => Guard(() =>
    {
        var props = Props(payload, "TicketDetail");
        var ticket = Obj(props, "ticket");
        var messages = Arr(ticket, "messages").Select(n =>
        {
            var o = (n as JsonObject) ?? throw new InvalidOperationException("message not an object");
            return new TicketMessage(Str(o, "id"), Str(o, "sender"), NullableStr(o, "senderName") ?? "",
                Bool(o, "internal"), Bool(o, "hidden"), NullableStr(o, "body") ?? "",
                NullableStr(o, "fileId"), NullableStr(o, "fileName"), NullableStr(o, "fileMime"), Str(o, "createdAt"));
        }).ToList();
        var audit = Arr(ticket, "audit").Select(n =>
        {
            var o = (n as JsonObject) ?? throw new InvalidOperationException("audit entry not an object");
            return new TicketAuditEntry(Str(o, "id"), NullableStr(o, "actorName") ?? "", Str(o, "text"), Str(o, "createdAt"));
        }).ToList();
        var status = Str(ticket, "status");
        var priority = Str(ticket, "priority");
        return new TicketDetailState(Bool(props, "isOwner"), Bool(props, "canManage"), NullableStr(props, "selfUserId"),
            StaffList(props, "staff"), Str(ticket, "id"), Int(ticket, "number"), status, priority,
            NullableStr(ticket, "categoryLabel"), StaffList(ticket, "assignees"), Str(ticket, "createdAt"),
            Int(ticket, "reopenedCount"), messages, audit, TicketPlayerContextParser.Parse(props["player"] as JsonObject));
    });

    /// <summary>
    /// Requires the TicketFilters component even though the rows come from walking every JSON row.
    /// Its staff list is optional. A list item whose key looks like a ticket id is parsed as a row.
    /// </summary>
    public static TicketQueuePage? ParseTicketQueue(AldaDexRscPayload payload) => Guard(() =>
    {
        var filters = payload.FindComponentProps("TicketFilters");
        if (filters == null) return null;
        var staff = filters["staff"] is JsonArray ? StaffList(filters, "staff") : (IReadOnlyList<TicketStaff>)Array.Empty<TicketStaff>();
        var rows = new List<TicketQueueRow>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var failedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (_, node) in payload.JsonRows().ToList())
            Walk(node);
        // A key counts as a failure only if it never parsed. For example, if one row is rendered
        // twice with the first copy malformed and the second complete, the key ends up in both
        // sets and the page succeeds. A key that only ever failed makes the whole page null.
        if (failedKeys.Except(seen).Any()) return null;
        return new TicketQueuePage(rows, staff);

        void Walk(JsonNode? node)
        {
            switch (node)
            {
                // Element arrays are read as tag at index 1, key at index 2 and props at index 3.
                case JsonArray array when AldaDexRscPayload.IsElement(array):
                    if (array[2] is JsonValue idv && idv.TryGetValue<string>(out var rid) && array[1] is JsonValue ev
                        && ev.TryGetValue<string>(out var tag) && tag == "li" && rid != null && TicketRowKey.IsMatch(rid))
                    {
                        // Keys that already parsed are skipped. A failed key is tried again at
                        // each later occurrence.
                        if (!seen.Contains(rid))
                        {
                            var parsedRow = TryParseTicketRow(rid, array[3] as JsonObject);
                            if (parsedRow is null)
                                failedKeys.Add(rid);
                            else
                            {
                                seen.Add(rid);
                                rows.Add(parsedRow);
                            }
                        }
                        // Returning here means a row's children are not searched, so nested items
                        // inside a row are never taken as separate rows.
                        return;
                    }
                    // For any other element only the props object is descended into; the tag and
                    // key slots hold nothing to walk.
                    if (array[3] is JsonObject element)
                        foreach (var (_, child) in element) Walk(child);
                    break;
                case JsonArray array:
                    foreach (var child in array) Walk(child);
                    break;
                case JsonObject map:
                    foreach (var (_, child) in map) Walk(child);
                    break;
            }
        }
    });

    /// <summary>
    /// First finds the link whose href points to a ticket, then sorts the link's direct element
    /// children into fields. A child with a date-like title attribute gives createdTitle. A child
    /// with exactly two element children gives the subject and footer. The first other non-empty
    /// text becomes the paragraph. Returns null when there is no link or no subject.
    /// </summary>
    private static TicketQueueRow? TryParseTicketRow(string ticketId, JsonObject? liProps)
    {
        JsonObject? link = null;
        FindTicketLink(liProps);
        if (link?["children"] is not JsonArray linkChildren) return null;
        // The number is the trailing digits captured by TicketHref. For example, a href ending in
        // tickets/42 gives "42". The href is known to be a string because FindTicketLink only
        // matched string hrefs.
        var number = TicketHref.Match(link!["href"]!.GetValue<string>()).Groups[1].Value;

        string? subject = null, categoryLabel = null, createdText = null, createdTitle = null;
        string? paragraph = null, assignees = null;
        var urgent = false;
        foreach (var child in linkChildren)
        {
            if (child is not JsonArray element || !AldaDexRscPayload.IsElement(element) || element[3] is not JsonObject elementProps) continue;
            var text = AldaDexRscPayload.FlattenText(element).Trim();
            if (elementProps["title"] is JsonValue titleValue && titleValue.TryGetValue<string>(out var title)
                && DateTimeOffset.TryParse(title, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
            {
                createdTitle = title;
                continue;
            }
            // Text like "#42" is skipped because the number is taken from the href instead.
            if (Regex.IsMatch(text, @"^#\d+$")) continue;
            if (elementProps["children"] is JsonArray innerChildren && innerChildren.Count == 2
                && innerChildren[0] is JsonArray subjectNode && innerChildren[1] is JsonArray footerNode
                && AldaDexRscPayload.IsElement(subjectNode) && AldaDexRscPayload.IsElement(footerNode))
            {
                subject = AldaDexRscPayload.FlattenText(subjectNode).Trim();
                urgent = ContainsClientComponent(subjectNode, "TicketUrgentBadge");
                if (footerNode[3] is not JsonObject footerProps || footerProps["children"] is not JsonArray footerChildren) continue;
                // The footer is read by position: child 0 is the created text, child 1 must be a
                // "·" separator, and child 2 is the category. The category is dropped if the
                // separator does not match.
                createdText = footerChildren.Count > 0 && footerChildren[0] is JsonValue cv && cv.TryGetValue<string>(out var created) ? created : null;
                categoryLabel = footerChildren.Count > 2 && footerChildren[1] is JsonValue sep && sep.TryGetValue<string>(out var separator) && separator.Trim() == "·"
                                && footerChildren[2] is JsonValue category && category.TryGetValue<string>(out var categoryText) ? categoryText : null;
                // All children after the category are flattened and joined, then any leading "·"
                // and "→" are trimmed off. For example, " · → A, B" becomes "A, B", and empty text
                // becomes null.
                var assigneeText = string.Concat(footerChildren.Skip(3).Select(AldaDexRscPayload.FlattenText)).Trim().TrimStart('·').Trim().TrimStart('→').Trim();
                assignees = assigneeText.Length > 0 ? assigneeText : null;
                continue;
            }
            if (text.Length > 0 && paragraph == null)
                paragraph = text;
        }

        // A blank subject returns null, so the caller records the key as failed.
        if (string.IsNullOrWhiteSpace(subject)) return null;
        return new TicketQueueRow(ticketId, number, subject!, createdText, categoryLabel, assignees, paragraph, urgent, createdTitle);

        // A depth-first search that stops at the first object whose href matches a ticket path.
        // Later matches are ignored because of the early return.
        void FindTicketLink(JsonNode? n)
        {
            if (link != null) return;
            switch (n)
            {
                case JsonObject map:
                    if (map["href"] is JsonValue hv && hv.TryGetValue<string>(out var h) && TicketHref.IsMatch(h)) { link = map; return; }
                    foreach (var (_, child) in map) FindTicketLink(child);
                    break;
                case JsonArray array:
                    foreach (var child in array) FindTicketLink(child);
                    break;
            }
        }
    }

    /// <summary>
    /// Searches the whole subtree for a string equal to the client reference marker followed by the
    /// component name. Here it detects the urgent badge inside the subject.
    /// </summary>
    private static bool ContainsClientComponent(JsonNode? node, string componentName) => node switch
    {
        JsonValue value => value.TryGetValue<string>(out var text) && text == "\0rsc-client:" + componentName,
        JsonArray array => array.Any(child => ContainsClientComponent(child, componentName)),
        JsonObject map => map.Any(kv => ContainsClientComponent(kv.Value, componentName)),
        _ => false,
    };

    /// <summary>
    /// Collects log lines, filter options and the next-page cursor from all rows. The result counts
    /// only if at least one filter option has a non-empty type; a page whose only option is the
    /// unfiltered link returns null.
    /// </summary>
    public static LogsPage? ParseLogsPage(AldaDexRscPayload payload)
    {
        var entries = new List<LogEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var options = new List<LogFilterOption>();
        var seenTypes = new HashSet<string>(StringComparer.Ordinal);
        string? nextBefore = null;
        try { foreach (var (_, node) in payload.JsonRows().ToList()) Walk(node); }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or JsonException) { return null; }
        if (!options.Any(o => o.Type.Length > 0)) return null;
        return new LogsPage(entries, options, nextBefore);

        void Walk(JsonNode? node)
        {
            switch (node)
            {
                case JsonArray array when AldaDexRscPayload.IsElement(array):
                    var tag = array[1] is JsonValue tv && tv.TryGetValue<string>(out var tagText) ? tagText : null;
                    var key = array[2] is JsonValue kv && kv.TryGetValue<string>(out var keyText) ? keyText : null;
                    var props = array[3] as JsonObject;
                    // A log line is a list item with a digits-only key and at least two children.
                    // The first child is the timestamp and the rest form the message.
                    if (tag == "li" && key != null && DigitsOnly.IsMatch(key)
                        && props?["children"] is JsonArray lineChildren && lineChildren.Count >= 2)
                    {
                        var timestamp = AldaDexRscPayload.FlattenText(lineChildren[0]).Trim();
                        var message = string.Concat(lineChildren.Skip(1).Select(AldaDexRscPayload.FlattenText)).Trim();
                        // The timestamp must look like YYYY-MM-DD HH:MM, with optional seconds.
                        // seen.Add runs only after that check, so a malformed copy does not block
                        // a later valid line with the same key. The first valid copy wins.
                        if (LogTimestamp.IsMatch(timestamp) && seen.Add(key))
                            entries.Add(new LogEntry(key, timestamp, message));
                    }
                    // Any element with a string href is a candidate link. The walk still continues
                    // into its props afterwards.
                    if (props?["href"] is JsonValue hv && hv.TryGetValue<string>(out var href))
                        RecordLinkOption(href, AldaDexRscPayload.FlattenText(props["children"]).Trim());
                    if (props != null) foreach (var (_, child) in props) Walk(child);
                    break;
                case JsonArray array:
                    foreach (var child in array) Walk(child);
                    break;
                case JsonObject map:
                    foreach (var (_, child) in map) Walk(child);
                    break;
            }
        }

        void RecordLinkOption(string href, string label)
        {
            // Relative hrefs are resolved against a fixed base so they parse. Only paths ending in
            // /logs are considered.
            if (!Uri.TryCreate(new Uri("https://aldadex.eu"), href, out var link)) return;
            if (!link.AbsolutePath.EndsWith("/logs", StringComparison.Ordinal)) return;
            var query = HttpUtility.ParseQueryString(link.Query);
            var before = query["before"];
            // A link with a digits-only before parameter is a pagination link, and only the first
            // one found is kept. It is never recorded as a filter option.
            if (before is { Length: > 0 } b && DigitsOnly.IsMatch(b))
            {
                nextBefore ??= b;
                return;
            }
            // A link without any query is the unfiltered option.
            var type = query["type"] ?? (string.IsNullOrEmpty(link.Query) ? "" : null);
            // A query that has other parameters but no type gives null and is skipped, as is a
            // link with an empty label. Only the first label seen for each type is kept.
            if (type == null || label.Length == 0) return;
            if (seenTypes.Add(type)) options.Add(new LogFilterOption(type, label));
        }
    }

    // MARK: - Helpers

    private static readonly Regex TicketRowKey = new(@"^c[a-z0-9]{15,40}$", RegexOptions.Compiled);
    /// <summary>
    /// Captures the ticket number as the trailing digits of a dashboard ticket path.
    /// </summary>
    private static readonly Regex TicketHref = new(@"^/dashboard/servers/[^/]+/tickets/(\d+)$", RegexOptions.Compiled);
    private static readonly Regex LogTimestamp = new(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}(:\d{2})?$", RegexOptions.Compiled);
    private static readonly Regex DigitsOnly = new(@"^\d+$", RegexOptions.Compiled);

    /// <summary>
    /// Converts the exceptions the helpers raise into a null result. These cover missing keys,
    /// wrong JSON kinds from GetValue, bad casts, non-finite or non-integral numbers, and null
    /// dereferences when optional props are absent. Any other exception type still propagates.
    /// </summary>
    private static T? Guard<T>(Func<T?> read) where T : class
    {
        try { return read(); }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or FormatException
                                        or JsonException or NullReferenceException or InvalidCastException) { return null; }
    }

    /// <summary>
    /// Has the same semantics as Guard but is used for sub-blocks. Its inner catch makes a failing
    /// block null instead of failing the enclosing page.
    /// </summary>
    private static T? TryOrNull<T>(Func<T?> read) where T : class => Guard(read);

    private static JsonObject Props(AldaDexRscPayload payload, string component) =>
        payload.FindComponentProps(component) ?? throw new KeyNotFoundException(component);

    /// <summary>
    /// The indexer returns null both for a missing key and for JSON null, so both count as missing.
    /// </summary>
    private static JsonNode Req(JsonObject o, string key) => o[key] ?? throw new KeyNotFoundException(key);
    private static JsonObject Obj(JsonObject o, string key) => (Req(o, key) as JsonObject) ?? throw new InvalidOperationException($"{key} is not an object");
    private static JsonArray Arr(JsonObject o, string key) => (Req(o, key) as JsonArray) ?? throw new InvalidOperationException($"{key} is not an array");
    private static bool Bool(JsonObject o, string key) => Req(o, key).GetValue<bool>();
    /// <summary>
    /// Treats the unresolved marker string as a failure. A non-string value makes GetValue throw
    /// InvalidOperationException.
    /// </summary>
    private static string Str(JsonObject o, string key) =>
        Req(o, key).GetValue<string>() is var s && s != "\0rsc-unresolved" ? s : throw new InvalidOperationException($"{key} unresolved");
    /// <summary>
    /// An absent key or JSON null gives null. A present value must be a string other than the
    /// unresolved marker, or this throws.
    /// </summary>
    private static string? NullableStr(JsonObject o, string key) =>
        o[key] is { } node ? (node.GetValue<string>() is var s && s != "\0rsc-unresolved" ? s : throw new InvalidOperationException($"{key} unresolved")) : null;
    /// <summary>
    /// Rejects non-finite results so that NaN or infinity never reaches the configs.
    /// </summary>
    private static double Dbl(JsonObject o, string key) { var v = Req(o, key).GetValue<double>(); if (!double.IsFinite(v)) throw new FormatException($"{key} not finite"); return v; }
    private static double? NullableDbl(JsonObject o, string key) => o[key] is not null ? Dbl(o, key) : null;
    /// <summary>
    /// Reads through Dbl, so 5.0 gives 5, while 5.5 or 3e10 throw FormatException.
    /// </summary>
    private static int Int(JsonObject o, string key) => ToInt(Dbl(o, key), key);
    private static int ToInt(double d, string what) => d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : throw new FormatException($"{what} is not an integer");
    /// <summary>
    /// A JSON null element throws, and so does a non-string element through GetValue.
    /// </summary>
    private static IReadOnlyList<string> StrList(JsonObject o, string key) =>
        Arr(o, key).Select(n => n?.GetValue<string>() ?? throw new InvalidOperationException($"{key} contains null")).ToList();
    private static IReadOnlyList<int> IntList(JsonObject o, string key) =>
        Arr(o, key).Select(n => ToInt(n?.GetValue<double>() ?? throw new InvalidOperationException($"{key} contains null"), key)).ToList();
    /// <summary>
    /// Deliberately lenient: a missing key or non-array value gives an empty list. Entries without
    /// a string id are skipped, and the name falls back to the id.
    /// </summary>
    private static IReadOnlyList<DiscordRef> RefList(JsonObject o, string key)
    {
        if (o[key] is not JsonArray arr) return Array.Empty<DiscordRef>();
        var refs = new List<DiscordRef>();
        foreach (var n in arr)
            if (n is JsonObject r && r["id"] is JsonValue idv && idv.TryGetValue<string>(out var id))
                refs.Add(new DiscordRef(id, r["name"] is JsonValue nv && nv.TryGetValue<string>(out var nameVal) ? nameVal : id));
        return refs;
    }
    /// <summary>
    /// Strict: every entry must be an object with a userId. The name falls back to the userId when
    /// it is absent or null.
    /// </summary>
    private static IReadOnlyList<TicketStaff> StaffList(JsonObject o, string key) =>
        Arr(o, key).Select(n => { var s = (n as JsonObject) ?? throw new InvalidOperationException("staff entry not an object"); return new TicketStaff(Str(s, "userId"), NullableStr(s, "name") ?? Str(s, "userId")); }).ToList();
    /// <summary>
    /// Uses the invariant culture so 0.5 becomes "0.5" whatever the current culture's decimal
    /// separator.
    /// </summary>
    internal static string FormatInvariant(double d) => d.ToString(CultureInfo.InvariantCulture);
}
