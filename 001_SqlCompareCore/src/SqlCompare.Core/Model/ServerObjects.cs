/*
 * Holds what is read from one SQL Server instance, gathered under ServerInfo as dictionaries of
 * named settings, lists of per-object classes, warnings and an optional resource governor record.
 * Almost every member is a settable auto-property. Every list and dictionary is get-only and
 * created empty, so callers fill it with Add and never find it null. The only behaviour is in
 * DatabaseSummaryInfo.IsSystemDatabase, the two Key properties, and AgentJobScheduleInfo.Describe,
 * which turns msdb schedule codes into readable text.
 */
namespace SqlCompare.Core.Model;

/// <summary>Everything extracted from one SQL Server instance that can be compared to another.</summary>
public sealed class ServerInfo
{
    public string ServerName { get; set; } = "";
    /// <summary>
    /// Defaults to the UTC time at which the object is constructed; the setter lets a caller record
    /// a different extraction time.
    /// </summary>
    public DateTime ExtractedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>False when SQL Server Agent could not be read (Express, missing permissions).</summary>
    public bool AgentAvailable { get; set; }

    /// <summary>Problems met while extracting, e.g. missing permissions.</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Unlike the collections below, this is not created on construction and stays null unless
    /// assigned.
    /// </summary>
    public ResourceGovernorInfo? ResourceGovernor { get; set; }

    /// <summary>
    /// Values are nullable, so a setting present with a null value is kept apart from one that is
    /// absent.
    /// </summary>
    public Dictionary<string, string?> Properties { get; } = new();
    public Dictionary<string, string?> AgentProperties { get; } = new();
    public Dictionary<string, string?> MailSettings { get; } = new();

    /// <summary>
    /// One list per kind of server object; each starts empty and cannot be replaced, only filled.
    /// </summary>
    public List<ServerConfigurationInfo> Configurations { get; } = new();
    public List<TraceFlagInfo> TraceFlags { get; } = new();
    public List<LoginInfo> Logins { get; } = new();
    public List<ServerRoleInfo> ServerRoles { get; } = new();
    public List<ServerPermissionInfo> ServerPermissions { get; } = new();
    public List<CredentialInfo> Credentials { get; } = new();
    public List<LinkedServerInfo> LinkedServers { get; } = new();
    public List<EndpointInfo> Endpoints { get; } = new();
    public List<ServerTriggerInfo> ServerTriggers { get; } = new();
    public List<AuditInfo> Audits { get; } = new();
    public List<AuditSpecificationInfo> AuditSpecifications { get; } = new();
    public List<DatabaseSummaryInfo> Databases { get; } = new();
    public List<BackupDeviceInfo> BackupDevices { get; } = new();
    public List<AgentJobInfo> AgentJobs { get; } = new();
    public List<AgentAlertInfo> AgentAlerts { get; } = new();
    public List<AgentOperatorInfo> AgentOperators { get; } = new();
    public List<AgentProxyInfo> AgentProxies { get; } = new();
    public List<MailAccountInfo> MailAccounts { get; } = new();
    public List<MailProfileInfo> MailProfiles { get; } = new();
    public List<ResourcePoolInfo> ResourcePools { get; } = new();
    public List<WorkloadGroupInfo> WorkloadGroups { get; } = new();
    public List<ExtendedEventSessionInfo> ExtendedEventSessions { get; } = new();
}

/// <summary>One sp_configure option.</summary>
public sealed class ServerConfigurationInfo
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Value and ValueInUse follow sp_configure's config_value and run_value; they differ while a
    /// changed option has not yet taken effect.
    /// </summary>
    public long Value { get; set; }
    public long ValueInUse { get; set; }
    public long Minimum { get; set; }
    public long Maximum { get; set; }
    public string? Description { get; set; }
    public bool IsAdvanced { get; set; }
    public bool IsDynamic { get; set; }
}

public sealed class TraceFlagInfo
{
    public int Flag { get; set; }
    public bool IsEnabled { get; set; }
    /// <summary>
    /// A flag can be enabled for the session or globally; IsGlobal records which.
    /// </summary>
    public bool IsGlobal { get; set; }
}

public sealed class LoginInfo
{
    public string Name { get; set; } = "";

    /// <summary>Principal type, e.g. SQL_LOGIN or WINDOWS_LOGIN.</summary>
    public string Type { get; set; } = "";

    public bool IsDisabled { get; set; }
    public bool HasServerAccess { get; set; }
    public string? DefaultDatabase { get; set; }
    public string? DefaultLanguage { get; set; }
    /// <summary>
    /// Nullable, so "not applicable or not read" stays distinct from false.
    /// </summary>
    public bool? IsPolicyChecked { get; set; }
    public bool? IsExpirationChecked { get; set; }

    /// <summary>Server roles the login is a member of.</summary>
    public List<string> ServerRoles { get; } = new();
}

public sealed class ServerRoleInfo
{
    public string Name { get; set; } = "";
    public bool IsFixedRole { get; set; }
    public string? Owner { get; set; }
    /// <summary>
    /// Members holds principal names, not objects.
    /// </summary>
    public List<string> Members { get; } = new();
}

/// <summary>One GRANT or DENY on a server securable.</summary>
public sealed class ServerPermissionInfo
{
    /// <summary>
    /// These five strings make up Key below; unlike the database-level permission there is no
    /// column part. For example, "GRANT VIEW SERVER STATE ON SERVER::x TO y".
    /// </summary>
    public string Class { get; set; } = "";
    public string Permission { get; set; } = "";
    public string State { get; set; } = "";
    public string Grantee { get; set; } = "";
    public string Securable { get; set; } = "";

    /// <summary>Unique description of the permission, used to match it and to name its difference.</summary>
    public string Key => $"{State} {Permission} ON {Class}::{Securable} TO {Grantee}";
}

public sealed class CredentialInfo
{
    public string Name { get; set; } = "";
    public string? Identity { get; set; }
    public string? TargetType { get; set; }
}

public sealed class LinkedServerInfo
{
    public string Name { get; set; } = "";
    public string? Product { get; set; }
    public string? Provider { get; set; }
    public string? DataSource { get; set; }
    public string? Location { get; set; }
    public string? ProviderString { get; set; }
    public string? Catalog { get; set; }
    public string? CollationName { get; set; }
    public bool IsRpcOutEnabled { get; set; }
    public bool IsDataAccessEnabled { get; set; }
    public bool IsCollationCompatible { get; set; }
    public bool UsesRemoteCollation { get; set; }
    public bool IsRemoteLoginEnabled { get; set; }
    public bool IsRemoteProcTransactionPromotionEnabled { get; set; }
    public int ConnectTimeout { get; set; }
    public int QueryTimeout { get; set; }
    public List<LinkedLoginInfo> Logins { get; } = new();
}

/// <summary>A login mapping of a linked server.</summary>
public sealed class LinkedLoginInfo
{
    /// <summary>Local login; null for the mapping that applies to all logins.</summary>
    public string? LocalLogin { get; set; }

    public string? RemoteName { get; set; }
    public bool UsesSelfCredential { get; set; }

    /// <summary>
    /// The catch-all mapping has no local login, so it falls back to the fixed text "(all logins)"
    /// and still gets a key.
    /// </summary>
    public string Key => LocalLogin ?? "(all logins)";
}

public sealed class EndpointInfo
{
    public string Name { get; set; } = "";
    public string? Protocol { get; set; }
    public string? Type { get; set; }
    public string? State { get; set; }
    public string? Owner { get; set; }
    /// <summary>
    /// Nullable because not every endpoint type has a port.
    /// </summary>
    public int? Port { get; set; }
    public bool IsAdminEndpoint { get; set; }
}

public sealed class ServerTriggerInfo
{
    public string Name { get; set; } = "";
    public bool IsDisabled { get; set; }
    public bool IsClr { get; set; }
    public string? Definition { get; set; }
    public List<string> Events { get; } = new();
}

public sealed class AuditInfo
{
    public string Name { get; set; } = "";
    public string? Type { get; set; }
    public string? OnFailure { get; set; }
    public string? Predicate { get; set; }
    public string? FilePath { get; set; }
    public bool IsEnabled { get; set; }
    public bool ReserveDiskSpace { get; set; }
    public int QueueDelayMs { get; set; }
    /// <summary>
    /// Nullable size and file counts let a missing limit stay apart from a zero limit.
    /// </summary>
    public long? MaxFileSizeMb { get; set; }
    public int? MaxRolloverFiles { get; set; }
    public int? MaxFiles { get; set; }
}

public sealed class AuditSpecificationInfo
{
    public string Name { get; set; } = "";
    public string? AuditName { get; set; }
    public bool IsEnabled { get; set; }
    public List<string> Actions { get; } = new();
}

/// <summary>The server-level settings of one database.</summary>
public sealed class DatabaseSummaryInfo
{
    /// <summary>
    /// IsSystemDatabase lowercases Name with the invariant culture before matching, so "TempDB" and
    /// "MSDB" count as system databases too.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>True for master, model, msdb and tempdb.</summary>
    public bool IsSystemDatabase => Name.ToLowerInvariant() is "master" or "model" or "msdb" or "tempdb";

    public string? Owner { get; set; }
    public string? Collation { get; set; }
    public string? RecoveryModel { get; set; }
    public string? State { get; set; }
    public string? UserAccess { get; set; }
    public string? SnapshotIsolationState { get; set; }
    public string? PageVerifyOption { get; set; }
    public string? Containment { get; set; }
    public string? DelayedDurability { get; set; }
    /// <summary>
    /// An integer such as 150, as stored for the database.
    /// </summary>
    public int CompatibilityLevel { get; set; }
    public int TargetRecoveryTimeSeconds { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsAutoCloseOn { get; set; }
    public bool IsAutoShrinkOn { get; set; }
    public bool IsAutoCreateStatsOn { get; set; }
    public bool IsAutoUpdateStatsOn { get; set; }
    public bool IsAutoUpdateStatsAsyncOn { get; set; }
    public bool IsReadCommittedSnapshotOn { get; set; }
    public bool IsBrokerEnabled { get; set; }
    public bool IsTrustworthyOn { get; set; }
    public bool IsDbChainingOn { get; set; }
    public bool IsEncrypted { get; set; }
    public bool IsQueryStoreOn { get; set; }
    public bool IsFullTextEnabled { get; set; }
    public bool IsCdcEnabled { get; set; }
    public bool IsPublished { get; set; }
    public bool IsSubscribed { get; set; }
    public bool IsAnsiNullsOn { get; set; }
    public bool IsAnsiPaddingOn { get; set; }
    public bool IsAnsiWarningsOn { get; set; }
    public bool IsArithabortOn { get; set; }
    public bool IsQuotedIdentifierOn { get; set; }
    public bool IsRecursiveTriggersOn { get; set; }
    public bool IsParameterizationForced { get; set; }
    public bool IsMemoryOptimizedElevateToSnapshotOn { get; set; }
    public bool IsAcceleratedDatabaseRecoveryOn { get; set; }

    /// <summary>Database scoped configurations, "name = value".</summary>
    public List<string> ScopedConfigurations { get; } = new();

    public List<DatabaseFileInfo> Files { get; } = new();
}

public sealed class DatabaseFileInfo
{
    public string LogicalName { get; set; } = "";
    public string? Type { get; set; }
    public string? FileGroup { get; set; }
    public string? PhysicalName { get; set; }
    public string? Growth { get; set; }
    /// <summary>
    /// Sizes are whole megabytes; see MaxSizeMb below for the unlimited marker.
    /// </summary>
    public long SizeMb { get; set; }

    /// <summary>Maximum size in MB; -1 for unlimited.</summary>
    public long MaxSizeMb { get; set; }
}

public sealed class BackupDeviceInfo
{
    public string Name { get; set; } = "";
    public string? Type { get; set; }
    public string? PhysicalName { get; set; }
}

public sealed class AgentJobInfo
{
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Owner { get; set; }
    public string? NotifyEmailOperator { get; set; }
    /// <summary>
    /// Refers to the StepId of one of the entries in Steps.
    /// </summary>
    public int StartStepId { get; set; }
    /// <summary>
    /// These level strings default to empty rather than null.
    /// </summary>
    public string NotifyLevelEmail { get; set; } = "";
    public string NotifyLevelEventLog { get; set; } = "";
    public string DeleteLevel { get; set; } = "";
    public List<AgentJobStepInfo> Steps { get; } = new();
    public List<AgentJobScheduleInfo> Schedules { get; } = new();
}

public sealed class AgentJobStepInfo
{
    public int StepId { get; set; }
    public string Name { get; set; } = "";
    public string? Subsystem { get; set; }
    public string? Command { get; set; }
    public string? DatabaseName { get; set; }
    public string OnSuccessAction { get; set; } = "";
    /// <summary>
    /// The step id to go to is only meaningful with a matching OnSuccessAction; OnFailStepId pairs
    /// with OnFailAction the same way.
    /// </summary>
    public int OnSuccessStepId { get; set; }
    public string OnFailAction { get; set; } = "";
    public int OnFailStepId { get; set; }
    public int RetryAttempts { get; set; }
    public int RetryIntervalMinutes { get; set; }
    public string? ProxyName { get; set; }
    public string? OutputFileName { get; set; }
}

/// <summary>A job schedule, with the frequency codes of msdb.dbo.sysschedules.</summary>
public sealed class AgentJobScheduleInfo
{
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; }
    /// <summary>
    /// FrequencyType decides how Describe reads the other fields: for 8, FrequencyInterval is a
    /// bitmask of days; for 16, it is a day of the month; for 32, it is a day code read by
    /// RelativeDay.
    /// </summary>
    public int FrequencyType { get; set; }
    public int FrequencyInterval { get; set; }
    /// <summary>
    /// SubdayType 2, 4 and 8 mean seconds, minutes and hours between the start and end times; any
    /// other value means a single run at the start time.
    /// </summary>
    public int SubdayType { get; set; }
    public int SubdayInterval { get; set; }
    public int RelativeInterval { get; set; }
    public int RecurrenceFactor { get; set; }
    /// <summary>
    /// Dates are integers of the form yyyymmdd and times are integers of the form hhmmss, split
    /// apart by Date and Time below.
    /// </summary>
    public int ActiveStartDate { get; set; }
    public int ActiveEndDate { get; set; }
    public int ActiveStartTime { get; set; }
    public int ActiveEndTime { get; set; }

    /// <summary>
    /// Indexed from Sunday at 0: bit i of a weekly mask maps to Days[i], while a relative day code
    /// 1 to 7 maps to Days[code - 1].
    /// </summary>
    private static readonly string[] Days = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

    /// <summary>A readable description of the schedule, e.g. "weekly on Monday, Friday every 1 week(s) at 02:00:00".</summary>
    public string Describe()
    {
        // Example: type 8 with FrequencyInterval 34 (bits 1 and 5) and RecurrenceFactor 1 gives
        // "weekly on Monday, Friday every 1 week(s)". An unknown type is printed as its raw
        // number.
        var when = FrequencyType switch
        {
            1 => $"once on {Date(ActiveStartDate)}",
            4 => $"every {FrequencyInterval} day(s)",
            8 => $"weekly on {string.Join(", ", Days.Where((_, i) => (FrequencyInterval & (1 << i)) != 0))} every {RecurrenceFactor} week(s)",
            16 => $"monthly on day {FrequencyInterval} every {RecurrenceFactor} month(s)",
            32 => $"monthly on the {Relative()} {RelativeDay()} every {RecurrenceFactor} month(s)",
            64 => "when SQL Server Agent starts",
            128 => "when the computer is idle",
            _ => $"frequency type {FrequencyType}",
        };
        // Agent-start and idle schedules have no time of day, so they return without a time part.
        if (FrequencyType is 64 or 128) return when;
        // Example: SubdayType 4, SubdayInterval 15, start 0 and end 235959 give "every 15
        // minute(s) between 00:00:00 and 23:59:59". SubdayType 1 gives "at " plus the start time.
        var time = SubdayType switch
        {
            2 or 4 or 8 => $"every {SubdayInterval} {(SubdayType == 2 ? "second(s)" : SubdayType == 4 ? "minute(s)" : "hour(s)")} between {Time(ActiveStartTime)} and {Time(ActiveEndTime)}",
            _ => "at " + Time(ActiveStartTime),
        };
        // Frequency and time parts are joined with one space, as in the summary's example.
        return when + " " + time;
    }

    /// <summary>
    /// RelativeInterval values are powers of two: 1 is first, 2 second, 4 third, 8 fourth and 16
    /// last; any other value is printed as a number.
    /// </summary>
    private string Relative() => RelativeInterval switch { 1 => "first", 2 => "second", 4 => "third", 8 => "fourth", 16 => "last", _ => RelativeInterval.ToString() };

    /// <summary>
    /// For monthly-relative schedules, FrequencyInterval 1 to 7 names a day starting at Sunday, and
    /// 8, 9 and 10 mean any day, a weekday or a weekend day.
    /// </summary>
    private string RelativeDay() => FrequencyInterval switch
    {
        >= 1 and <= 7 => Days[FrequencyInterval - 1],
        8 => "day",
        9 => "weekday",
        10 => "weekend day",
        _ => FrequencyInterval.ToString(),
    };

    /// <summary>
    /// Integer division and remainder split hhmmss, and each part is zero-padded to two digits:
    /// 93000 gives 9, 30 and 0, so "09:30:00".
    /// </summary>
    private static string Time(int hhmmss) => $"{hhmmss / 10000:00}:{hhmmss / 100 % 100:00}:{hhmmss % 100:00}";

    /// <summary>
    /// Same approach as Time: dividing by 10000 gives the year, by 100 then remainder 100 the
    /// month, and remainder 100 the day, padded to four, two and two digits.
    /// </summary>
    private static string Date(int yyyymmdd) => $"{yyyymmdd / 10000:0000}-{yyyymmdd / 100 % 100:00}-{yyyymmdd % 100:00}";
}

public sealed class AgentAlertInfo
{
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; }
    public bool IncludeEventDescription { get; set; }
    public int MessageId { get; set; }
    public int Severity { get; set; }
    public int DelayBetweenResponsesSeconds { get; set; }
    public string? DatabaseName { get; set; }
    public string? EventDescriptionKeyword { get; set; }
    public string? PerformanceCondition { get; set; }
    public string? JobName { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// Operator names, not operator objects.
    /// </summary>
    public List<string> NotifiedOperators { get; } = new();
}

public sealed class AgentOperatorInfo
{
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; }
    public string? EmailAddress { get; set; }
    public string? PagerAddress { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// Pager times use the same hhmmss integer form as schedule times, and PagerDays is a day
    /// bitmask as kept in msdb.
    /// </summary>
    public int WeekdayPagerStartTime { get; set; }
    public int WeekdayPagerEndTime { get; set; }
    public int PagerDays { get; set; }
}

public sealed class AgentProxyInfo
{
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; }
    public string? Description { get; set; }
    public string? CredentialName { get; set; }
    /// <summary>
    /// Subsystem and principal names the proxy may be used by.
    /// </summary>
    public List<string> Subsystems { get; } = new();
    public List<string> Principals { get; } = new();
}

public sealed class MailAccountInfo
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? EmailAddress { get; set; }
    public string? DisplayName { get; set; }
    public string? ReplyTo { get; set; }
    public string? ServerName { get; set; }
    public string? ServerType { get; set; }
    public string? UserName { get; set; }
    public int Port { get; set; }
    public bool UseSsl { get; set; }
    public bool UseDefaultCredentials { get; set; }
}

public sealed class MailProfileInfo
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }

    /// <summary>Accounts in the order of their sequence number.</summary>
    public List<string> Accounts { get; } = new();

    /// <summary>
    /// Names of the principals allowed to use the profile.
    /// </summary>
    public List<string> Principals { get; } = new();
}

public sealed class ResourceGovernorInfo
{
    public bool IsEnabled { get; set; }
    /// <summary>
    /// True when a resource governor change has been made but not yet applied by reconfiguration.
    /// </summary>
    public bool IsReconfigurationPending { get; set; }
    public int MaxOutstandingIoPerVolume { get; set; }
    public string? ClassifierFunction { get; set; }
}

/// <summary>A resource pool, or an external resource pool when <see cref="IsExternal"/>.</summary>
public sealed class ResourcePoolInfo
{
    public string Name { get; set; } = "";
    /// <summary>
    /// One class serves both pool kinds. MaxProcesses is nullable so a pool without that setting
    /// can record its absence.
    /// </summary>
    public bool IsExternal { get; set; }
    public int MinCpuPercent { get; set; }
    public int MaxCpuPercent { get; set; }
    public int CapCpuPercent { get; set; }
    public int MinMemoryPercent { get; set; }
    public int MaxMemoryPercent { get; set; }
    public int MinIopsPerVolume { get; set; }
    public int MaxIopsPerVolume { get; set; }
    public int? MaxProcesses { get; set; }
}

public sealed class WorkloadGroupInfo
{
    public string Name { get; set; } = "";
    /// <summary>
    /// These name pools by their ResourcePoolInfo.Name; either may be null.
    /// </summary>
    public string? PoolName { get; set; }
    public string? ExternalPoolName { get; set; }
    public string? Importance { get; set; }
    public int RequestMaxMemoryGrantPercent { get; set; }
    public int RequestMaxCpuTimeSec { get; set; }
    public int RequestMemoryGrantTimeoutSec { get; set; }
    public int MaxDop { get; set; }
    public int GroupMaxRequests { get; set; }
}

public sealed class ExtendedEventSessionInfo
{
    public string Name { get; set; } = "";

    /// <summary>ON or OFF.</summary>
    public string StartupState { get; set; } = "OFF";

    /// <summary>
    /// IsRunning is the current state, separate from StartupState, which only says whether the
    /// session starts with the server.
    /// </summary>
    public bool IsRunning { get; set; }
    public bool TrackCausality { get; set; }
    public string? EventRetentionMode { get; set; }
    public string? MemoryPartitionMode { get; set; }
    public int MaxMemoryKb { get; set; }
    public int MaxDispatchLatencySeconds { get; set; }
    public int MaxEventSizeKb { get; set; }
    /// <summary>
    /// Events and targets are stored as plain strings, one per entry.
    /// </summary>
    public List<string> Events { get; } = new();
    public List<string> Targets { get; } = new();
}
