/*
 * Builds one server-level ComparisonResult from two ServerInfo snapshots by walking a fixed
 * sequence of object categories: server settings and security objects, databases, SQL Server
 * Agent, Database Mail, Resource Governor and Extended Events. Each category runs only if the
 * options include its ObjectType. It is then handed to SetComparer with a key selector that pairs
 * source and target objects, a detail callback that records differences through a DetailBuilder,
 * and a describe function for the text shown for the object. The options object is the only state
 * the comparer keeps; it is read throughout and never changed here. The private helpers hold the
 * longer per-type detail callbacks and the rule for which server properties are skipped.
 */
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// Compares two <see cref="ServerInfo"/> snapshots according to <see cref="ComparisonOptions"/>,
/// producing a full difference tree including per-database comparisons.
/// </summary>
public sealed class ServerComparer
{
    /// <summary>
    /// Options read by every gate, ignore rule and detail callback; set once in the constructor and
    /// never reassigned.
    /// </summary>
    private readonly ComparisonOptions _o;

    public ServerComparer(ComparisonOptions? options = null)
    {
        // A null argument falls back to default options, so every later use of _o can dereference
        // it without a check.
        _o = options ?? new ComparisonOptions();
    }

    /// <summary>Performs the comparison.</summary>
    public ComparisonResult Compare(ServerInfo source, ServerInfo target)
    {
        // The top-level node is named after the two servers; every category below adds its
        // findings to this same object.
        var result = new ComparisonResult
        {
            Kind = ComparisonKind.Server,
            SourceName = source.ServerName,
            TargetName = target.ServerName
        };
        // Records the active options on the result so a report shows how it was produced; the
        // indexer overwrites a repeated key instead of throwing as Add would.
        foreach (var kv in _o.Describe()) result.Metadata[kv.Key] = kv.Value;
        // Snapshot warnings are carried over with a side prefix, so a warning from either side can
        // be told apart once merged into one list.
        result.Warnings.AddRange(source.Warnings.Select(w => "Source: " + w));
        result.Warnings.AddRange(target.Warnings.Select(w => "Target: " + w));

        // When only one snapshot has Agent data, the Agent categories below still run. One warning
        // is added here to explain why those objects appear on one side only.
        if (source.AgentAvailable != target.AgentAvailable)
        {
            // The side named is the one that has Agent data: source when source.AgentAvailable is
            // true, otherwise target.
            var side = source.AgentAvailable ? "source" : "target";
            result.Warnings.Add($"SQL Server Agent information is only available on the {side}; agent objects are reported as missing on the other side.");
        }

        // --- Server level ---------------------------------------------------------------------
        if (Included(ObjectType.ServerProperty))
        {
            // Server properties go through the property-bag comparison, with
            // IsServerPropertyIgnored deciding per name which entries to skip.
            SetComparer.CompareProperties(result, _o, ObjectType.ServerProperty, source.Properties, target.Properties, IsServerPropertyIgnored);
        }

        if (Included(ObjectType.Configuration))
        {
            // Configurations are paired by name; the description puts the in-use value first and
            // the configured value in brackets, e.g. in use 0 with configured 1 reads "0
            // (configured 1)".
            SetComparer.Compare(result, _o, ObjectType.Configuration, source.Configurations, target.Configurations,
                c => c.Name,
                CompareConfiguration,
                describe: c => $"{c.ValueInUse} (configured {c.Value})");
        }

        if (Included(ObjectType.TraceFlag))
        {
            // Trace flags are keyed by the flag number turned into text, so flag 1222 pairs under
            // "1222" on both sides.
            SetComparer.Compare(result, _o, ObjectType.TraceFlag, source.TraceFlags, target.TraceFlags,
                t => t.Flag.ToString(),
                (b, s, t) => { b.Prop("IsEnabled", s.IsEnabled, t.IsEnabled); b.Prop("IsGlobal", s.IsGlobal, t.IsGlobal); },
                describe: t => t.IsGlobal ? "global" : "session");
        }

        if (Included(ObjectType.Login))
        {
            // The login description joins type, a disabled marker and any server roles, e.g. type
            // X, disabled, roles a and b gives "X, disabled, roles: a, b".
            SetComparer.Compare(result, _o, ObjectType.Login, source.Logins, target.Logins,
                l => l.Name, CompareLogin,
                describe: l => l.Type + (l.IsDisabled ? ", disabled" : "") + (l.ServerRoles.Count > 0 ? ", roles: " + string.Join(", ", l.ServerRoles) : ""));
        }

        if (Included(ObjectType.ServerRole))
        {
            // Server roles are paired by name; CompareServerRole decides whether owner and members
            // are checked, depending on fixed-role status and options.
            SetComparer.Compare(result, _o, ObjectType.ServerRole, source.ServerRoles, target.ServerRoles,
                r => r.Name, CompareServerRole,
                describe: r => r.Members.Count == 0 ? "no members" : "members: " + string.Join(", ", r.Members));
        }

        if (Included(ObjectType.ServerPermission))
        {
            // The detail callback is empty, so a permission present on both sides adds no detail.
            // Only a key found on one side can show up, which makes the key itself carry
            // everything compared.
            SetComparer.Compare(result, _o, ObjectType.ServerPermission, source.ServerPermissions, target.ServerPermissions,
                p => p.Key, (b, s, t) => { }, describe: p => p.Key);
        }

        if (Included(ObjectType.Credential))
        {
            // Credentials compare only the identity and target type of a matched pair.
            SetComparer.Compare(result, _o, ObjectType.Credential, source.Credentials, target.Credentials,
                c => c.Name,
                (b, s, t) => { b.Prop("Identity", s.Identity, t.Identity); b.Prop("TargetType", s.TargetType, t.TargetType); },
                describe: c => "identity: " + c.Identity);
        }

        if (Included(ObjectType.LinkedServer))
        {
            // Linked servers are paired by name; the description joins product, provider and data
            // source, e.g. "P / Q -> host".
            SetComparer.Compare(result, _o, ObjectType.LinkedServer, source.LinkedServers, target.LinkedServers,
                l => l.Name, CompareLinkedServer,
                describe: l => $"{l.Product} / {l.Provider} -> {l.DataSource}");
        }

        if (Included(ObjectType.Endpoint))
        {
            // The port is appended only when present, so an endpoint with no port reads like "TCP
            // X STARTED" with no trailing port text.
            SetComparer.Compare(result, _o, ObjectType.Endpoint, source.Endpoints, target.Endpoints,
                e => e.Name, CompareEndpoint,
                describe: e => $"{e.Protocol} {e.Type} {e.State}{(e.Port.HasValue ? $" port {e.Port}" : "")}");
        }

        if (Included(ObjectType.ServerTrigger))
        {
            // Trigger events are compared with Set and the definition body with Text; the
            // definition also serves as the description.
            SetComparer.Compare(result, _o, ObjectType.ServerTrigger, source.ServerTriggers, target.ServerTriggers,
                t => t.Name,
                (b, s, t) => { b.Prop("IsDisabled", s.IsDisabled, t.IsDisabled); b.Prop("IsClr", s.IsClr, t.IsClr); b.Set("Event", s.Events, t.Events); b.Text("Definition", s.Definition, t.Definition); },
                describe: t => t.Definition);
        }

        if (Included(ObjectType.Audit))
        {
            // Audit detail comes from CompareAudit, whose file path check honours
            // IgnoreServerPaths.
            SetComparer.Compare(result, _o, ObjectType.Audit, source.Audits, target.Audits,
                a => a.Name, CompareAudit,
                describe: a => a.Type + (a.IsEnabled ? ", enabled" : ", disabled"));
        }

        if (Included(ObjectType.AuditSpecification))
        {
            // An audit specification's audit name is matched without regard to case, while its
            // actions are compared with Set.
            SetComparer.Compare(result, _o, ObjectType.AuditSpecification, source.AuditSpecifications, target.AuditSpecifications,
                a => a.Name,
                (b, s, t) => { b.Prop("Audit", s.AuditName, t.AuditName, ignoreCase: true); b.Prop("IsEnabled", s.IsEnabled, t.IsEnabled); b.Set("Action", s.Actions, t.Actions); },
                describe: a => "FOR SERVER AUDIT " + a.AuditName + ": " + string.Join(", ", a.Actions));
        }

        if (Included(ObjectType.Database))
        {
            // Both sides pass through the same database filter before pairing. A database excluded
            // by name or by system status therefore drops out of both lists instead of being
            // reported as present on one side.
            var sourceDbs = source.Databases.Where(d => _o.IsDatabaseIncluded(d.Name, d.IsSystemDatabase)).ToList();
            var targetDbs = target.Databases.Where(d => _o.IsDatabaseIncluded(d.Name, d.IsSystemDatabase)).ToList();

            // Database pairs are matched by name and compared by CompareDatabase; the description
            // lists state, recovery model, compatibility level and collation.
            SetComparer.Compare(result, _o, ObjectType.Database, sourceDbs, targetDbs,
                d => d.Name, CompareDatabase,
                describe: d => $"{d.State}, {d.RecoveryModel}, compatibility {d.CompatibilityLevel}, {d.Collation}");
        }

        if (Included(ObjectType.BackupDevice))
        {
            // The device's physical file name is checked only when IgnoreServerPaths is off; the
            // device type is always checked.
            SetComparer.Compare(result, _o, ObjectType.BackupDevice, source.BackupDevices, target.BackupDevices,
                d => d.Name,
                (b, s, t) => { b.Prop("Type", s.Type, t.Type); if (!_o.IgnoreServerPaths) b.Prop("PhysicalName", s.PhysicalName, t.PhysicalName, ignoreCase: true); },
                describe: d => d.Type + " " + d.PhysicalName);
        }

        // --- SQL Server Agent -----------------------------------------------------------------
        if (Included(ObjectType.AgentProperty))
        {
            // With IgnoreServerPaths set, any Agent property whose name ends in "file" in any case
            // is skipped, e.g. a name "LogFile" or "LOGFILE". With it off, nothing is skipped.
            SetComparer.CompareProperties(result, _o, ObjectType.AgentProperty, source.AgentProperties, target.AgentProperties,
                name => _o.IgnoreServerPaths && name.EndsWith("file", StringComparison.OrdinalIgnoreCase));
        }

        if (Included(ObjectType.AgentJob))
        {
            // Jobs are paired by name and compared step by step and schedule by schedule in
            // CompareJob.
            SetComparer.Compare(result, _o, ObjectType.AgentJob, source.AgentJobs, target.AgentJobs,
                j => j.Name, CompareJob,
                describe: j => $"{(j.IsEnabled ? "enabled" : "disabled")}, {j.Steps.Count} step(s), {j.Schedules.Count} schedule(s)");
        }

        if (Included(ObjectType.AgentAlert))
        {
            // The description prefers the performance condition, then a positive severity, then
            // the message id. For example, null condition, severity 0 and message 50000 give
            // "error 50000"; severity 16 gives "severity 16".
            SetComparer.Compare(result, _o, ObjectType.AgentAlert, source.AgentAlerts, target.AgentAlerts,
                a => a.Name, CompareAlert,
                describe: a => a.PerformanceCondition ?? (a.Severity > 0 ? $"severity {a.Severity}" : $"error {a.MessageId}"));
        }

        if (Included(ObjectType.AgentOperator))
        {
            // Operators are paired by name; the email and pager addresses are matched without
            // regard to case, while the pager times and days must match exactly.
            SetComparer.Compare(result, _o, ObjectType.AgentOperator, source.AgentOperators, target.AgentOperators,
                o => o.Name,
                (b, s, t) =>
                {
                    b.Prop("IsEnabled", s.IsEnabled, t.IsEnabled);
                    b.Prop("EmailAddress", s.EmailAddress, t.EmailAddress, ignoreCase: true);
                    b.Prop("PagerAddress", s.PagerAddress, t.PagerAddress, ignoreCase: true);
                    b.Prop("Category", s.Category, t.Category);
                    b.Prop("WeekdayPagerStartTime", s.WeekdayPagerStartTime, t.WeekdayPagerStartTime);
                    b.Prop("WeekdayPagerEndTime", s.WeekdayPagerEndTime, t.WeekdayPagerEndTime);
                    b.Prop("PagerDays", s.PagerDays, t.PagerDays);
                },
                describe: o => o.EmailAddress);
        }

        if (Included(ObjectType.AgentProxy))
        {
            // Proxy subsystems and principals are compared with Set; the credential name is
            // matched without regard to case.
            SetComparer.Compare(result, _o, ObjectType.AgentProxy, source.AgentProxies, target.AgentProxies,
                p => p.Name,
                (b, s, t) => { b.Prop("IsEnabled", s.IsEnabled, t.IsEnabled); b.Prop("Credential", s.CredentialName, t.CredentialName, ignoreCase: true); b.Prop("Description", s.Description, t.Description); b.Set("Subsystem", s.Subsystems, t.Subsystems); b.Set("Principal", s.Principals, t.Principals); },
                describe: p => "credential " + p.CredentialName + ": " + string.Join(", ", p.Subsystems));
        }

        // --- Database Mail --------------------------------------------------------------------
        if (Included(ObjectType.MailAccount))
        {
            // Mail accounts are paired by name; the description reads like "x@y via smtp:25".
            SetComparer.Compare(result, _o, ObjectType.MailAccount, source.MailAccounts, target.MailAccounts,
                a => a.Name, CompareMailAccount,
                describe: a => $"{a.EmailAddress} via {a.ServerName}:{a.Port}");
        }

        if (Included(ObjectType.MailProfile))
        {
            // A profile's accounts use OrderedList while its principals use Set, so the two lists
            // go through different DetailBuilder comparisons.
            SetComparer.Compare(result, _o, ObjectType.MailProfile, source.MailProfiles, target.MailProfiles,
                p => p.Name,
                (b, s, t) => { b.Prop("Description", s.Description, t.Description); b.OrderedList("Accounts", s.Accounts, t.Accounts); b.Set("Principal", s.Principals, t.Principals); },
                describe: p => "accounts: " + string.Join(", ", p.Accounts));
        }

        if (Included(ObjectType.MailSetting))
        {
            // Mail settings pass a null ignore predicate, so no setting name is excluded here.
            SetComparer.CompareProperties(result, _o, ObjectType.MailSetting, source.MailSettings, target.MailSettings, null);
        }

        // --- Resource Governor ------------------------------------------------------------------
        if (Included(ObjectType.ResourceGovernor))
        {
            // Resource Governor is a single object per server, so each side becomes a zero- or
            // one-element array under the constant key "Resource Governor". When both exist they
            // are compared as a pair; when one is null, the other is the only side present.
            SetComparer.Compare(result, _o, ObjectType.ResourceGovernor,
                source.ResourceGovernor is null ? Array.Empty<ResourceGovernorInfo>() : new[] { source.ResourceGovernor },
                target.ResourceGovernor is null ? Array.Empty<ResourceGovernorInfo>() : new[] { target.ResourceGovernor },
                _ => "Resource Governor",
                (b, s, t) => { b.Prop("IsEnabled", s.IsEnabled, t.IsEnabled); b.Identifier("ClassifierFunction", s.ClassifierFunction, t.ClassifierFunction); b.Prop("MaxOutstandingIoPerVolume", s.MaxOutstandingIoPerVolume, t.MaxOutstandingIoPerVolume); },
                describe: r => r.IsEnabled ? "enabled" : "disabled");
        }

        if (Included(ObjectType.ResourcePool))
        {
            // External pools get an "external:" key prefix, so an external pool and a regular pool
            // that share a name, e.g. "default" and "external:default", stay separate entries.
            SetComparer.Compare(result, _o, ObjectType.ResourcePool, source.ResourcePools, target.ResourcePools,
                p => (p.IsExternal ? "external:" : "") + p.Name,
                (b, s, t) =>
                {
                    b.Prop("MinCpuPercent", s.MinCpuPercent, t.MinCpuPercent);
                    b.Prop("MaxCpuPercent", s.MaxCpuPercent, t.MaxCpuPercent);
                    b.Prop("CapCpuPercent", s.CapCpuPercent, t.CapCpuPercent);
                    b.Prop("MinMemoryPercent", s.MinMemoryPercent, t.MinMemoryPercent);
                    b.Prop("MaxMemoryPercent", s.MaxMemoryPercent, t.MaxMemoryPercent);
                    b.Prop("MinIopsPerVolume", s.MinIopsPerVolume, t.MinIopsPerVolume);
                    b.Prop("MaxIopsPerVolume", s.MaxIopsPerVolume, t.MaxIopsPerVolume);
                    b.Prop("MaxProcesses", s.MaxProcesses, t.MaxProcesses);
                },
                displayName: p => p.IsExternal ? p.Name + " (external)" : p.Name,
                describe: p => $"cpu {p.MinCpuPercent}-{p.MaxCpuPercent}%, memory {p.MinMemoryPercent}-{p.MaxMemoryPercent}%");
        }

        if (Included(ObjectType.WorkloadGroup))
        {
            // Workload groups are paired by name alone; pool names and importance are matched
            // without regard to case, and the numeric limits must match exactly.
            SetComparer.Compare(result, _o, ObjectType.WorkloadGroup, source.WorkloadGroups, target.WorkloadGroups,
                g => g.Name,
                (b, s, t) =>
                {
                    b.Prop("Pool", s.PoolName, t.PoolName, ignoreCase: true);
                    b.Prop("ExternalPool", s.ExternalPoolName, t.ExternalPoolName, ignoreCase: true);
                    b.Prop("Importance", s.Importance, t.Importance, ignoreCase: true);
                    b.Prop("RequestMaxMemoryGrantPercent", s.RequestMaxMemoryGrantPercent, t.RequestMaxMemoryGrantPercent);
                    b.Prop("RequestMaxCpuTimeSec", s.RequestMaxCpuTimeSec, t.RequestMaxCpuTimeSec);
                    b.Prop("RequestMemoryGrantTimeoutSec", s.RequestMemoryGrantTimeoutSec, t.RequestMemoryGrantTimeoutSec);
                    b.Prop("MaxDop", s.MaxDop, t.MaxDop);
                    b.Prop("GroupMaxRequests", s.GroupMaxRequests, t.GroupMaxRequests);
                },
                describe: g => "pool " + g.PoolName + ", importance " + g.Importance);
        }

        // --- Extended Events -------------------------------------------------------------------
        if (Included(ObjectType.ExtendedEventSession))
        {
            // Sessions are paired by name; the events and targets are compared with Set, and the
            // running flag is compared along with the configured settings.
            SetComparer.Compare(result, _o, ObjectType.ExtendedEventSession, source.ExtendedEventSessions, target.ExtendedEventSessions,
                s => s.Name,
                (b, s, t) =>
                {
                    b.Prop("StartupState", s.StartupState, t.StartupState);
                    b.Prop("IsRunning", s.IsRunning, t.IsRunning);
                    b.Prop("EventRetentionMode", s.EventRetentionMode, t.EventRetentionMode);
                    b.Prop("MaxMemoryKb", s.MaxMemoryKb, t.MaxMemoryKb);
                    b.Prop("MaxDispatchLatencySeconds", s.MaxDispatchLatencySeconds, t.MaxDispatchLatencySeconds);
                    b.Prop("MaxEventSizeKb", s.MaxEventSizeKb, t.MaxEventSizeKb);
                    b.Prop("MemoryPartitionMode", s.MemoryPartitionMode, t.MemoryPartitionMode);
                    b.Prop("TrackCausality", s.TrackCausality, t.TrackCausality);
                    b.Set("Event", s.Events, t.Events);
                    b.Set("Target", s.Targets, t.Targets);
                },
                describe: s => $"{s.Events.Count} event(s), {s.Targets.Count} target(s), startup {s.StartupState}");
        }

        // The result is complete once every included category has run; nothing else is added after
        // this point.
        return result;
    }

    // ------------------------------------------------------------------------------ helpers

    private bool Included(ObjectType type) => _o.IsTypeIncluded(type);

    /// <summary>
    /// Returns true for a server property that must not be compared. Hardware, version and path
    /// names are skipped only when their options are on, and the four identity names at the end are
    /// skipped always. For example, "XyzPath" is skipped only under IgnoreServerPaths, while
    /// "ServerName" is skipped in every case.
    /// </summary>
    private bool IsServerPropertyIgnored(string name)
    {
        // The list lookups ignore case, so "cpucount" matches "CpuCount".
        if (_o.IgnoreServerHardware && HardwareProperties.Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
        if (_o.IgnoreServerVersion && VersionProperties.Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
        if (_o.IgnoreServerPaths && name.EndsWith("Path", StringComparison.OrdinalIgnoreCase)) return true;
        if (_o.IgnoreServerPaths && name.EndsWith("FileName", StringComparison.OrdinalIgnoreCase)) return true;
        // Unlike the list checks above, this pattern match is case-sensitive. "MachineName" is
        // caught here even when IgnoreServerHardware is off.
        return name is "ServerName" or "InstanceName" or "MachineName" or "ComputerNamePhysicalNetBIOS";
    }

    private void CompareConfiguration(DetailBuilder b, ServerConfigurationInfo s, ServerConfigurationInfo t)
    {
        // The configured value is always compared; the in-use value can be turned off separately
        // with IgnoreConfigurationValueInUse.
        b.Prop("Value", s.Value, t.Value);
        if (!_o.IgnoreConfigurationValueInUse)
            b.Prop("ValueInUse", s.ValueInUse, t.ValueInUse);
    }

    private void CompareLogin(DetailBuilder b, LoginInfo s, LoginInfo t)
    {
        // Login detail covers type, state, defaults and password policy flags; the default
        // database and language are matched without regard to case.
        b.Prop("Type", s.Type, t.Type);
        b.Prop("IsDisabled", s.IsDisabled, t.IsDisabled);
        b.Prop("HasServerAccess", s.HasServerAccess, t.HasServerAccess);
        b.Prop("DefaultDatabase", s.DefaultDatabase, t.DefaultDatabase, ignoreCase: true);
        b.Prop("DefaultLanguage", s.DefaultLanguage, t.DefaultLanguage, ignoreCase: true);
        b.Prop("IsPolicyChecked", s.IsPolicyChecked, t.IsPolicyChecked);
        b.Prop("IsExpirationChecked", s.IsExpirationChecked, t.IsExpirationChecked);
        // This option skips the login's whole server-role list, not only fixed roles, because no
        // role is checked for fixed status here.
        if (!_o.IgnoreFixedServerRoleMembership)
            b.Set("ServerRole", s.ServerRoles, t.ServerRoles);
    }

    private void CompareServerRole(DetailBuilder b, ServerRoleInfo s, ServerRoleInfo t)
    {
        // The owner is compared unless both sides are fixed roles, so a fixed role on one side and
        // a user-defined role on the other still compares owners.
        if (!s.IsFixedRole || !t.IsFixedRole)
            b.Prop("Owner", s.Owner, t.Owner, ignoreCase: true);
        // Members are skipped only when the option is on and both roles are fixed. Option on with
        // one side not fixed still compares them; option off always compares them.
        if (!_o.IgnoreFixedServerRoleMembership || !s.IsFixedRole || !t.IsFixedRole)
            b.Set("Member", s.Members, t.Members);
    }

    private static void CompareLinkedServer(DetailBuilder b, LinkedServerInfo s, LinkedServerInfo t)
    {
        b.Prop("Product", s.Product, t.Product, ignoreCase: true);
        b.Prop("Provider", s.Provider, t.Provider, ignoreCase: true);
        b.Prop("DataSource", s.DataSource, t.DataSource, ignoreCase: true);
        b.Prop("Location", s.Location, t.Location, ignoreCase: true);
        b.Prop("ProviderString", s.ProviderString, t.ProviderString);
        b.Prop("Catalog", s.Catalog, t.Catalog, ignoreCase: true);
        b.Prop("IsRpcOutEnabled", s.IsRpcOutEnabled, t.IsRpcOutEnabled);
        b.Prop("IsDataAccessEnabled", s.IsDataAccessEnabled, t.IsDataAccessEnabled);
        b.Prop("IsCollationCompatible", s.IsCollationCompatible, t.IsCollationCompatible);
        b.Prop("UsesRemoteCollation", s.UsesRemoteCollation, t.UsesRemoteCollation);
        b.Prop("CollationName", s.CollationName, t.CollationName, ignoreCase: true);
        b.Prop("ConnectTimeout", s.ConnectTimeout, t.ConnectTimeout);
        b.Prop("QueryTimeout", s.QueryTimeout, t.QueryTimeout);
        b.Prop("IsRemoteLoginEnabled", s.IsRemoteLoginEnabled, t.IsRemoteLoginEnabled);
        b.Prop("IsRemoteProcTransactionPromotionEnabled", s.IsRemoteProcTransactionPromotionEnabled, t.IsRemoteProcTransactionPromotionEnabled);
        // Login mappings are child items paired and labelled by their Key; each is described as
        // "impersonate" when it uses its own credential, otherwise "remote login " plus the remote
        // name.
        b.Children("Login mapping", s.Logins, t.Logins, l => l.Key, l => l.Key,
            l => l.UsesSelfCredential ? "impersonate" : "remote login " + l.RemoteName,
            (cb, ls, lt) => { cb.Prop("UsesSelfCredential", ls.UsesSelfCredential, lt.UsesSelfCredential); cb.Prop("RemoteName", ls.RemoteName, lt.RemoteName); });
    }

    /// <summary>
    /// Endpoints compare their protocol, type, state, port and owner; only the owner is matched
    /// without regard to case.
    /// </summary>
    private static void CompareEndpoint(DetailBuilder b, EndpointInfo s, EndpointInfo t)
    {
        b.Prop("Protocol", s.Protocol, t.Protocol);
        b.Prop("Type", s.Type, t.Type);
        b.Prop("State", s.State, t.State);
        // Port is nullable, so one side having a port and the other none counts as a difference.
        b.Prop("Port", s.Port, t.Port);
        b.Prop("Owner", s.Owner, t.Owner, ignoreCase: true);
    }

    private void CompareAudit(DetailBuilder b, AuditInfo s, AuditInfo t)
    {
        b.Prop("Type", s.Type, t.Type);
        b.Prop("IsEnabled", s.IsEnabled, t.IsEnabled);
        b.Prop("OnFailure", s.OnFailure, t.OnFailure);
        b.Prop("QueueDelayMs", s.QueueDelayMs, t.QueueDelayMs);
        // The file path is skipped under IgnoreServerPaths; the size and file-count limits are
        // still compared.
        if (!_o.IgnoreServerPaths) b.Prop("FilePath", s.FilePath, t.FilePath, ignoreCase: true);
        b.Prop("MaxFileSizeMb", s.MaxFileSizeMb, t.MaxFileSizeMb);
        b.Prop("MaxRolloverFiles", s.MaxRolloverFiles, t.MaxRolloverFiles);
        b.Prop("MaxFiles", s.MaxFiles, t.MaxFiles);
        b.Prop("ReserveDiskSpace", s.ReserveDiskSpace, t.ReserveDiskSpace);
        // The audit predicate is compared with Text rather than Prop, like other free-form text in
        // this class.
        b.Text("Predicate", s.Predicate, t.Predicate);
    }

    /// <summary>
    /// Compares database-level settings one by one, then scoped configurations as a set and files
    /// as child items.
    /// </summary>
    private void CompareDatabase(DetailBuilder b, DatabaseSummaryInfo s, DatabaseSummaryInfo t)
    {
        b.Prop("Owner", s.Owner, t.Owner, ignoreCase: true);
        b.Prop("Collation", s.Collation, t.Collation, ignoreCase: true);
        b.Prop("CompatibilityLevel", s.CompatibilityLevel, t.CompatibilityLevel);
        b.Prop("RecoveryModel", s.RecoveryModel, t.RecoveryModel);
        b.Prop("State", s.State, t.State);
        b.Prop("UserAccess", s.UserAccess, t.UserAccess);
        b.Prop("IsReadOnly", s.IsReadOnly, t.IsReadOnly);
        b.Prop("IsAutoCloseOn", s.IsAutoCloseOn, t.IsAutoCloseOn);
        b.Prop("IsAutoShrinkOn", s.IsAutoShrinkOn, t.IsAutoShrinkOn);
        b.Prop("IsAutoCreateStatsOn", s.IsAutoCreateStatsOn, t.IsAutoCreateStatsOn);
        b.Prop("IsAutoUpdateStatsOn", s.IsAutoUpdateStatsOn, t.IsAutoUpdateStatsOn);
        b.Prop("IsAutoUpdateStatsAsyncOn", s.IsAutoUpdateStatsAsyncOn, t.IsAutoUpdateStatsAsyncOn);
        b.Prop("SnapshotIsolationState", s.SnapshotIsolationState, t.SnapshotIsolationState);
        b.Prop("IsReadCommittedSnapshotOn", s.IsReadCommittedSnapshotOn, t.IsReadCommittedSnapshotOn);
        b.Prop("PageVerifyOption", s.PageVerifyOption, t.PageVerifyOption);
        b.Prop("IsBrokerEnabled", s.IsBrokerEnabled, t.IsBrokerEnabled);
        b.Prop("IsTrustworthyOn", s.IsTrustworthyOn, t.IsTrustworthyOn);
        b.Prop("IsDbChainingOn", s.IsDbChainingOn, t.IsDbChainingOn);
        b.Prop("IsEncrypted", s.IsEncrypted, t.IsEncrypted);
        b.Prop("Containment", s.Containment, t.Containment);
        b.Prop("IsQueryStoreOn", s.IsQueryStoreOn, t.IsQueryStoreOn);
        b.Prop("DelayedDurability", s.DelayedDurability, t.DelayedDurability);
        b.Prop("TargetRecoveryTimeSeconds", s.TargetRecoveryTimeSeconds, t.TargetRecoveryTimeSeconds);
        b.Prop("IsFullTextEnabled", s.IsFullTextEnabled, t.IsFullTextEnabled);
        b.Prop("IsCdcEnabled", s.IsCdcEnabled, t.IsCdcEnabled);
        b.Prop("IsPublished", s.IsPublished, t.IsPublished);
        b.Prop("IsSubscribed", s.IsSubscribed, t.IsSubscribed);
        b.Prop("IsAnsiNullsOn", s.IsAnsiNullsOn, t.IsAnsiNullsOn);
        b.Prop("IsAnsiPaddingOn", s.IsAnsiPaddingOn, t.IsAnsiPaddingOn);
        b.Prop("IsAnsiWarningsOn", s.IsAnsiWarningsOn, t.IsAnsiWarningsOn);
        b.Prop("IsArithabortOn", s.IsArithabortOn, t.IsArithabortOn);
        b.Prop("IsQuotedIdentifierOn", s.IsQuotedIdentifierOn, t.IsQuotedIdentifierOn);
        b.Prop("IsRecursiveTriggersOn", s.IsRecursiveTriggersOn, t.IsRecursiveTriggersOn);
        b.Prop("IsParameterizationForced", s.IsParameterizationForced, t.IsParameterizationForced);
        b.Prop("IsMemoryOptimizedElevateToSnapshotOn", s.IsMemoryOptimizedElevateToSnapshotOn, t.IsMemoryOptimizedElevateToSnapshotOn);
        b.Prop("IsAcceleratedDatabaseRecoveryOn", s.IsAcceleratedDatabaseRecoveryOn, t.IsAcceleratedDatabaseRecoveryOn);
        // Scoped configurations are compared with Set under the label "Scoped configuration".
        b.Set("Scoped configuration", s.ScopedConfigurations, t.ScopedConfigurations);
        // Files are paired by logical name. The description shows a negative max size as
        // unlimited, e.g. MaxSizeMb -1 gives "max unlimited" and 2048 gives "max 2048 MB".
        b.Children("File", s.Files, t.Files, f => f.LogicalName, f => f.LogicalName,
            f => $"{f.Type} {f.SizeMb} MB, growth {f.Growth}, max {(f.MaxSizeMb < 0 ? "unlimited" : f.MaxSizeMb + " MB")}",
            (fb, fs, ft) =>
            {
                fb.Prop("Type", fs.Type, ft.Type);
                fb.Prop("FileGroup", fs.FileGroup, ft.FileGroup, ignoreCase: true);
                // The physical path is compared only when both IgnoreDatabaseFilePaths and
                // IgnoreServerPaths are off; either option alone turns it off.
                if (!_o.IgnoreDatabaseFilePaths && !_o.IgnoreServerPaths)
                    fb.Prop("PhysicalName", fs.PhysicalName, ft.PhysicalName, ignoreCase: true);
                // IgnoreDatabaseFileSizes suppresses only the current size; the max size and
                // growth below are still compared.
                if (!_o.IgnoreDatabaseFileSizes)
                    fb.Prop("SizeMb", fs.SizeMb, ft.SizeMb);
                fb.Prop("MaxSizeMb", fs.MaxSizeMb, ft.MaxSizeMb);
                fb.Prop("Growth", fs.Growth, ft.Growth);
            });
    }

    /// <summary>
    /// Compares job-level settings, then steps and schedules as child items.
    /// </summary>
    private static void CompareJob(DetailBuilder b, AgentJobInfo s, AgentJobInfo t)
    {
        b.Prop("IsEnabled", s.IsEnabled, t.IsEnabled);
        b.Prop("Description", s.Description, t.Description);
        b.Prop("Category", s.Category, t.Category);
        b.Prop("Owner", s.Owner, t.Owner, ignoreCase: true);
        b.Prop("StartStepId", s.StartStepId, t.StartStepId);
        b.Prop("NotifyEmailOperator", s.NotifyEmailOperator, t.NotifyEmailOperator, ignoreCase: true);
        b.Prop("NotifyLevelEmail", s.NotifyLevelEmail, t.NotifyLevelEmail);
        b.Prop("NotifyLevelEventLog", s.NotifyLevelEventLog, t.NotifyLevelEventLog);
        b.Prop("DeleteLevel", s.DeleteLevel, t.DeleteLevel);

        // Steps are paired by StepId, not by name, and shown as "id: name". A renamed step with
        // the same id gives a Name difference. The description cuts the command to 80 characters
        // with Truncate.
        b.Children("Step", s.Steps, t.Steps, st => st.StepId.ToString(), st => $"{st.StepId}: {st.Name}",
            st => $"{st.Subsystem} on {st.DatabaseName}: {Truncate(st.Command, 80)}",
            (sb, ss, ts) =>
            {
                sb.Prop("Name", ss.Name, ts.Name);
                sb.Prop("Subsystem", ss.Subsystem, ts.Subsystem, ignoreCase: true);
                // The step command is compared with Text, while the description shows only its
                // shortened form.
                sb.Text("Command", ss.Command, ts.Command);
                sb.Prop("DatabaseName", ss.DatabaseName, ts.DatabaseName, ignoreCase: true);
                sb.Prop("OnSuccessAction", ss.OnSuccessAction, ts.OnSuccessAction);
                sb.Prop("OnSuccessStepId", ss.OnSuccessStepId, ts.OnSuccessStepId);
                sb.Prop("OnFailAction", ss.OnFailAction, ts.OnFailAction);
                sb.Prop("OnFailStepId", ss.OnFailStepId, ts.OnFailStepId);
                sb.Prop("RetryAttempts", ss.RetryAttempts, ts.RetryAttempts);
                sb.Prop("RetryIntervalMinutes", ss.RetryIntervalMinutes, ts.RetryIntervalMinutes);
                sb.Prop("Proxy", ss.ProxyName, ts.ProxyName, ignoreCase: true);
                sb.Prop("OutputFileName", ss.OutputFileName, ts.OutputFileName, ignoreCase: true);
            });

        // Schedules are paired by name. Their recurrence is compared through the Describe()
        // string, so a recurrence difference shows only when it changes that text.
        b.Children<AgentJobScheduleInfo>("Schedule", s.Schedules, t.Schedules,
            sc => sc.Name, sc => sc.Name, sc => sc.Describe(),
            (sb, ss, ts) =>
            {
                sb.Prop("IsEnabled", ss.IsEnabled, ts.IsEnabled);
                sb.Prop("Recurrence", ss.Describe(), ts.Describe());
            });
    }

    /// <summary>
    /// Alert detail covers its trigger condition, response job, timing, category and, with Set, the
    /// operators it notifies.
    /// </summary>
    private static void CompareAlert(DetailBuilder b, AgentAlertInfo s, AgentAlertInfo t)
    {
        b.Prop("IsEnabled", s.IsEnabled, t.IsEnabled);
        b.Prop("MessageId", s.MessageId, t.MessageId);
        b.Prop("Severity", s.Severity, t.Severity);
        b.Prop("DatabaseName", s.DatabaseName, t.DatabaseName, ignoreCase: true);
        b.Prop("EventDescriptionKeyword", s.EventDescriptionKeyword, t.EventDescriptionKeyword);
        b.Prop("PerformanceCondition", s.PerformanceCondition, t.PerformanceCondition);
        b.Prop("Job", s.JobName, t.JobName, ignoreCase: true);
        b.Prop("DelayBetweenResponsesSeconds", s.DelayBetweenResponsesSeconds, t.DelayBetweenResponsesSeconds);
        b.Prop("IncludeEventDescription", s.IncludeEventDescription, t.IncludeEventDescription);
        b.Prop("Category", s.Category, t.Category);
        b.Set("Notify", s.NotifiedOperators, t.NotifiedOperators);
    }

    /// <summary>
    /// Mail account detail covers addresses, server and security settings; the addresses, server,
    /// server type and user name are matched without regard to case.
    /// </summary>
    private static void CompareMailAccount(DetailBuilder b, MailAccountInfo s, MailAccountInfo t)
    {
        b.Prop("Description", s.Description, t.Description);
        b.Prop("EmailAddress", s.EmailAddress, t.EmailAddress, ignoreCase: true);
        b.Prop("DisplayName", s.DisplayName, t.DisplayName);
        b.Prop("ReplyTo", s.ReplyTo, t.ReplyTo, ignoreCase: true);
        b.Prop("ServerName", s.ServerName, t.ServerName, ignoreCase: true);
        b.Prop("ServerType", s.ServerType, t.ServerType, ignoreCase: true);
        b.Prop("Port", s.Port, t.Port);
        b.Prop("UseSsl", s.UseSsl, t.UseSsl);
        b.Prop("UseDefaultCredentials", s.UseDefaultCredentials, t.UseDefaultCredentials);
        b.Prop("UserName", s.UserName, t.UserName, ignoreCase: true);
    }

    /// <summary>
    /// Produces a one-line preview of free text for descriptions. Null or empty gives "". Each CR
    /// and each LF becomes a space, so "a\r\nb" becomes "a  b". Text longer than max is cut to max
    /// characters plus an ellipsis, e.g. 100 characters with max 80 give 81.
    /// </summary>
    private static string Truncate(string? s, int max = 80)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var one = s.Replace("\r", " ").Replace("\n", " ");
        // The range slice keeps the first max characters, and the added ellipsis makes a cut
        // string one character longer than max.
        return one.Length <= max ? one : one[..max] + "…";
    }

    /// <summary>SERVERPROPERTY names that describe the host machine rather than the instance.</summary>
    private static readonly string[] HardwareProperties =
    {
        "CpuCount", "HyperthreadRatio", "PhysicalMemoryMB", "CommittedTargetMB",
        "SocketCount", "CoresPerSocket", "SchedulerCount", "MaxWorkersCount",
        "VirtualMachineType", "MachineName", "HostPlatform", "HostDistribution",
        "HostRelease", "HostServicePackLevel", "HostSku", "OsLanguageVersion",
        "WindowsRelease", "WindowsServicePackLevel", "WindowsSku"
    };

    /// <summary>SERVERPROPERTY names that describe the build rather than the configuration.</summary>
    private static readonly string[] VersionProperties =
    {
        "ProductVersion", "ProductLevel", "ProductUpdateLevel", "ProductMajorVersion",
        "ProductMinorVersion", "ProductBuild", "ResourceVersion", "VersionString",
        "ProductBuildType", "ProductUpdateReference"
    };
}
