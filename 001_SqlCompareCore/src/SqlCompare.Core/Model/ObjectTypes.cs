/*
 * Lists which object types each comparison kind covers, maps every type to a report category and
 * to singular and plural display names, and parses type names from text. TryParse strips hyphens,
 * underscores and spaces, then matches the input case-insensitively against each enum name, that
 * name plus "s" or "es", and the stripped display and plural display names. ParseList splits a
 * list and runs TryParse on each item. Because TryParse reads DisplayName and PluralDisplayName,
 * editing a display string also changes which inputs parse.
 */
namespace SqlCompare.Core.Model;

public static class ObjectTypes
{
    /// <summary>Object types compared in a schema comparison.</summary>
    public static readonly ObjectType[] SchemaTypes =
    [
        ObjectType.Schema,
        ObjectType.Table,
        ObjectType.View,
        ObjectType.Procedure,
        ObjectType.Function,
        ObjectType.Trigger,
        ObjectType.Sequence,
        ObjectType.Synonym,
        ObjectType.UserDefinedType,
        ObjectType.User,
        ObjectType.Role,
        ObjectType.Permission,
        ObjectType.ExtendedProperty
    ];

    /// <summary>Object types compared in a server comparison.</summary>
    public static readonly ObjectType[] ServerTypes =
    [
        ObjectType.ServerProperty,
        ObjectType.Configuration,
        ObjectType.TraceFlag,
        ObjectType.Login,
        ObjectType.ServerRole,
        ObjectType.ServerPermission,
        ObjectType.Credential,
        ObjectType.LinkedServer,
        ObjectType.Endpoint,
        ObjectType.ServerTrigger,
        ObjectType.Audit,
        ObjectType.AuditSpecification,
        ObjectType.Database,
        ObjectType.BackupDevice,
        ObjectType.AgentProperty,
        ObjectType.AgentJob,
        ObjectType.AgentAlert,
        ObjectType.AgentOperator,
        ObjectType.AgentProxy,
        ObjectType.MailAccount,
        ObjectType.MailProfile,
        ObjectType.MailSetting,
        ObjectType.ResourceGovernor,
        ObjectType.ResourcePool,
        ObjectType.WorkloadGroup,
        ObjectType.ExtendedEventSession
    ];

    /// <summary>Object types compared in data comparison.</summary>
    public static readonly ObjectType[] DataTypes =
    [
        ObjectType.TableData
    ];

    /// <summary>
    /// Groups types under a report heading; any type without an arm falls to "Other".
    /// ExtendedProperty gets its own arm mapping to "Schema", and User, Role and Permission map to
    /// "Security", although all of these are in SchemaTypes. For example,
    /// Category(ObjectType.Audit) returns "Server security" and Category(ObjectType.LinkedServer)
    /// returns "Instance".
    /// </summary>
    public static string Category(ObjectType type) => type switch
    {
        ObjectType.Schema or ObjectType.Table or ObjectType.View or ObjectType.Procedure or
            ObjectType.Function or ObjectType.Trigger or ObjectType.Sequence or ObjectType.Synonym or ObjectType.UserDefinedType => "Schema",
        ObjectType.User or ObjectType.Role or ObjectType.Permission => "Security",
        ObjectType.ExtendedProperty => "Schema",
        ObjectType.ServerProperty or ObjectType.Configuration or ObjectType.TraceFlag or
            ObjectType.Endpoint or ObjectType.ServerTrigger or ObjectType.BackupDevice => "Instance",
        ObjectType.Login or ObjectType.ServerRole or ObjectType.ServerPermission or ObjectType.Credential or ObjectType.Audit or ObjectType.AuditSpecification => "Server security",
        ObjectType.LinkedServer => "Instance",
        ObjectType.Database => "Databases",
        ObjectType.AgentProperty or ObjectType.AgentJob or ObjectType.AgentAlert or
            ObjectType.AgentOperator or ObjectType.AgentProxy => "SQL Server Agent",
        ObjectType.MailAccount or ObjectType.MailProfile or ObjectType.MailSetting => "Database Mail",
        ObjectType.ResourceGovernor or ObjectType.ResourcePool or ObjectType.WorkloadGroup => "Resource Governor",
        ObjectType.ExtendedEventSession => "Monitoring",
        ObjectType.TableData => "Data",
        _ => "Other"
    };

    /// <summary>
    /// Only multi-word or specially cased types are spelled out; the rest use the bare enum name,
    /// so ObjectType.Table gives "Table". ResourceGovernor has the same text here and in
    /// PluralDisplayName.
    /// </summary>
    public static string DisplayName(ObjectType type) => type switch
    {
        ObjectType.UserDefinedType => "User-defined type",
        ObjectType.ExtendedProperty => "Extended property",
        ObjectType.ServerProperty => "Server property",
        ObjectType.TraceFlag => "Trace flag",
        ObjectType.ServerRole => "Server role",
        ObjectType.ServerPermission => "Server permission",
        ObjectType.LinkedServer => "Linked server",
        ObjectType.ServerTrigger => "Server trigger",
        ObjectType.AuditSpecification => "Audit specification",
        ObjectType.BackupDevice => "Backup device",
        ObjectType.AgentProperty => "Agent property",
        ObjectType.AgentJob => "Agent job",
        ObjectType.AgentAlert => "Agent alert",
        ObjectType.AgentOperator => "Agent operator",
        ObjectType.AgentProxy => "Agent proxy",
        ObjectType.MailAccount => "Mail account",
        ObjectType.MailProfile => "Mail profile",
        ObjectType.MailSetting => "Mail setting",
        ObjectType.ResourceGovernor => "Resource Governor",
        ObjectType.ResourcePool => "Resource pool",
        ObjectType.WorkloadGroup => "Workload group",
        ObjectType.ExtendedEventSession => "Extended Events session",
        ObjectType.TableData => "Table data",
        _ => type.ToString()
    };

    /// <summary>
    /// Spells out every plural, including irregular ones such as "Agent proxies" and "Extended
    /// properties". Plain "s" or "es" matching in TryParse cannot reach these. The fallback returns
    /// the enum name unchanged, with no plural ending.
    /// </summary>
    public static string PluralDisplayName(ObjectType type) => type switch
    {
        ObjectType.Schema => "Schemas",
        ObjectType.Table => "Tables",
        ObjectType.View => "Views",
        ObjectType.Procedure => "Procedures",
        ObjectType.Function => "Functions",
        ObjectType.Trigger => "Triggers",
        ObjectType.Sequence => "Sequences",
        ObjectType.Synonym => "Synonyms",
        ObjectType.UserDefinedType => "User-defined types",
        ObjectType.User => "Users",
        ObjectType.Role => "Roles",
        ObjectType.Permission => "Permissions",
        ObjectType.ExtendedProperty => "Extended properties",
        ObjectType.ServerProperty => "Server properties",
        ObjectType.Configuration => "Configurations",
        ObjectType.TraceFlag => "Trace flags",
        ObjectType.Login => "Logins",
        ObjectType.ServerRole => "Server roles",
        ObjectType.ServerPermission => "Server permissions",
        ObjectType.Credential => "Credentials",
        ObjectType.LinkedServer => "Linked servers",
        ObjectType.Endpoint => "Endpoints",
        ObjectType.ServerTrigger => "Server triggers",
        ObjectType.Audit => "Audits",
        ObjectType.AuditSpecification => "Audit specifications",
        ObjectType.Database => "Databases",
        ObjectType.BackupDevice => "Backup devices",
        ObjectType.AgentProperty => "Agent properties",
        ObjectType.AgentJob => "Agent jobs",
        ObjectType.AgentAlert => "Agent alerts",
        ObjectType.AgentOperator => "Agent operators",
        ObjectType.AgentProxy => "Agent proxies",
        ObjectType.MailAccount => "Mail accounts",
        ObjectType.MailProfile => "Mail profiles",
        ObjectType.MailSetting => "Mail settings",
        ObjectType.ResourceGovernor => "Resource Governor",
        ObjectType.ResourcePool => "Resource pools",
        ObjectType.WorkloadGroup => "Workload groups",
        ObjectType.ExtendedEventSession => "Extended Events sessions",
        ObjectType.TableData => "Table data",
        _ => type.ToString()
    };

    /// <summary>Parses an object type name as written on the command line or in a definition file.</summary>
    public static bool TryParse(string text, out ObjectType type)
    {
        // The text must not be null, because Normalize calls Replace on it. After normalizing,
        // "user-defined type", "User_Defined_Type" and "UserDefinedType" compare equal.
        string normalized = Normalize(text);
        // The first value that matches wins, in the order Enum.GetValues returns the values.
        foreach (var value in Enum.GetValues<ObjectType>())
        {
            string name = value.ToString();
            // Worked cases: "agent-jobs" becomes "agentjobs", which equals "AgentJob" + "s"
            // ignoring case, so it parses as AgentJob. "Agent proxies" matches only through the
            // normalized plural display name "Agentproxies". "extended events session" matches the
            // normalized display name "ExtendedEventssession", not the enum name.
            if (string.Equals(normalized, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, name + "s", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, name + "es", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, Normalize(DisplayName(value)), StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, Normalize(PluralDisplayName(value)), StringComparison.OrdinalIgnoreCase))
            {
                type = value;
                return true;
            }
        }
        // The out parameter must be assigned before returning. The value assigned is the enum's
        // zero value, so callers must check the returned bool and not the type.
        type = default;
        return false;
    }

    /// <summary>Parses a comma-separated list of object type names.</summary>
    public static HashSet<ObjectType> ParseList(string list)
    {
        // A set, so repeated or equivalent entries collapse: "Table, tables" yields a single
        // Table. Input order is not kept. An empty or whitespace-only list yields an empty set,
        // with no exception.
        var result = new HashSet<ObjectType>();
        // Either ',' or ';' separates items. Blank items from ",,", a trailing separator or
        // padding are dropped once trimmed.
        foreach (var part in list.Split([',', ';']).Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            // Stops at the first unknown item, so no partial set is returned. The message lists
            // only enum names, although display names and plural forms are also accepted.
            if (!TryParse(part, out var type))
                throw new ArgumentException($"Unknown object type '{part}'. Valid values: {string.Join(", ", Enum.GetNames<ObjectType>())}.");
            result.Add(type);
        }
        return result;
    }

    /// <summary>
    /// Trim runs after the spaces are removed, so it only strips other leading or trailing
    /// whitespace, such as tabs. A tab inside the text stays and prevents a match.
    /// </summary>
    private static string Normalize(string s) => s.Replace("-", "").Replace("_", "").Replace(" ", "").Trim();
}
