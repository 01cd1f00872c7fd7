/*
 * Builds a plain-text, key-per-line description of one server-level object taken from a
 * `ServerInfo` snapshot, chosen by object type and name. `Describe` looks the object up in the
 * matching collection or dictionary and writes its properties through two local helpers that share
 * one `StringBuilder`. `Line` writes a single "Key: value" pair and `List` writes a header
 * followed by indented items. All scalar values go through `Format`, so null, booleans, empty
 * strings and numbers print the same way for every object type. When the type is unsupported or
 * nothing matches the name, the method returns null instead of text.
 */
using System.Globalization;
using System.Text;
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Scripting;

/// <summary>
/// Renders the metadata of a server-level object as plain text.
/// </summary>
public static class ServerObjectDescriber
{
    /// <summary>
    /// Returns null when the type has no case or the object is not found, otherwise the accumulated
    /// text with trailing whitespace removed. Exactly one switch arm writes output, so the result
    /// never mixes properties of different objects.
    /// </summary>
    public static string Describe(ServerInfo info, ObjectType type, string name)
    {
        // The `Line` and `List` local functions below, and the few direct appends, all write into
        // this builder, so output order is simply the order of calls within a case.
        var sb = new StringBuilder();
        // Writes "key: value" and a newline. A key may carry its own leading spaces, as the agent
        // job step lines do with "  Subsystem", to indent nested properties.
        void Line(string key, object? value) => sb.Append(key).Append(": ")
            .AppendLine(Format(value));
        // Writes "Key:" and then one "  - item" line per value. An empty sequence gives the single
        // line "Key: (none)" instead, so an empty list is still visible in the output.
        void List(string key, IEnumerable<string> values)
        {
            // Materialising first gives the count needed for the header and ensures a lazy
            // `Select` passed by a caller is enumerated only once.
            var list = values.ToList();
            // When the list is empty the header gets " (none)"; otherwise it gets an empty suffix
            // and the items follow on their own lines.
            sb.Append(key).Append(':').AppendLine(list.Count == 0 ? " (none)" : "");
            foreach (var v in list) sb.Append("  - ").AppendLine(v);
        }

        // Each arm either returns null early or appends its lines and breaks to the shared return
        // at the end.
        switch (type)
        {
            case ObjectType.ServerProperty:
                // Lookup uses whatever key comparer the `Properties` dictionary was built with.
                // The requested name itself becomes the key of the one output line.
                if (!info.Properties.TryGetValue(name, out var serverValue)) return null;
                Line(name, serverValue);
                break;
            case ObjectType.AgentProperty:
                if (!info.AgentProperties.TryGetValue(name, out var agentValue)) return null;
                Line(name, agentValue);
                break;
            case ObjectType.MailSetting:
                if (!info.MailSettings.TryGetValue(name, out var mailValue)) return null;
                Line(name, mailValue);
                break;
            case ObjectType.Configuration:
            {
                // Names match case-insensitively with ordinal rules, and if several entries share
                // a name only the first is described. Most of the arms below use the same pattern.
                var c = info.Configurations.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (c is null) return null;
                Line("Name", c.Name);
                Line("Value", c.Value);
                Line("ValueInUse", c.ValueInUse);
                Line("Minimum", c.Minimum);
                Line("Maximum", c.Maximum);
                Line("IsAdvanced", c.IsAdvanced);
                Line("IsDynamic", c.IsDynamic);
                Line("Description", c.Description);
                break;
            }
            case ObjectType.TraceFlag:
            {
                // Trace flags are matched by comparing the flag's string form exactly. For example
                // "1117" matches flag 1117, but " 1117" or "01117" does not.
                var f = info.TraceFlags.FirstOrDefault(x => x.Flag.ToString() == name);
                if (f is null) return null;
                Line("TraceFlag", f.Flag);
                Line("IsEnabled", f.IsEnabled);
                Line("IsGlobal", f.IsGlobal);
                break;
            }
            case ObjectType.Login:
            {
                var l = info.Logins.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (l is null) return null;
                Line("Name", l.Name);
                Line("Type", l.Type);
                Line("IsDisabled", l.IsDisabled);
                Line("HasServerAccess", l.HasServerAccess);
                Line("DefaultDatabase", l.DefaultDatabase);
                Line("DefaultLanguage", l.DefaultLanguage);
                Line("IsPolicyChecked", l.IsPolicyChecked);
                Line("IsExpirationChecked", l.IsExpirationChecked);
                // Role names are listed one per line, or "ServerRoles: (none)" when the login has
                // none.
                List("ServerRoles", l.ServerRoles);
                break;
            }
            case ObjectType.ServerRole:
            {
                var r = info.ServerRoles.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (r is null) return null;
                Line("Name", r.Name);
                Line("IsFixedRole", r.IsFixedRole);
                Line("Owner", r.Owner);
                List("Members", r.Members);
                break;
            }
            case ObjectType.ServerPermission:
            {
                // Permissions are matched on their `Key` rather than a name, so the caller must
                // pass that key; the comparison is still ordinal and case-insensitive.
                var p = info.ServerPermissions.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (p is null) return null;
                Line("State", p.State);
                Line("Permission", p.Permission);
                Line("Class", p.Class);
                Line("Securable", p.Securable);
                Line("Grantee", p.Grantee);
                break;
            }
            case ObjectType.Credential:
            {
                var c = info.Credentials.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (c is null) return null;
                Line("Name", c.Name);
                Line("Identity", c.Identity);
                Line("TargetType", c.TargetType);
                break;
            }
            case ObjectType.LinkedServer:
            {
                var l = info.LinkedServers.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (l is null) return null;
                Line("Name", l.Name);
                Line("Product", l.Product);
                Line("Provider", l.Provider);
                Line("DataSource", l.DataSource);
                Line("Location", l.Location);
                Line("ProviderString", l.ProviderString);
                Line("Catalog", l.Catalog);
                Line("IsRpcOutEnabled", l.IsRpcOutEnabled);
                Line("IsDataAccessEnabled", l.IsDataAccessEnabled);
                Line("IsCollationCompatible", l.IsCollationCompatible);
                Line("UsesRemoteCollation", l.UsesRemoteCollation);
                Line("CollationName", l.CollationName);
                Line("ConnectTimeout", l.ConnectTimeout);
                Line("QueryTimeout", l.QueryTimeout);
                Line("IsRemoteLoginEnabled", l.IsRemoteLoginEnabled);
                Line("IsRemoteProcTransactionPromotionEnabled", l.IsRemoteProcTransactionPromotionEnabled);
                // Each login mapping becomes one list item. When a mapping uses its own
                // credentials it reads "key: impersonate"; otherwise it reads "key: remote login "
                // followed by the remote name.
                List("Logins", l.Logins.Select(x =>
                    x.Key + ": " + (x.UsesSelfCredential ? "impersonate" : "remote login " + x.RemoteName)));
                break;
            }
            case ObjectType.Endpoint:
            {
                var e = info.Endpoints.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (e is null) return null;
                Line("Name", e.Name);
                Line("Protocol", e.Protocol);
                Line("Type", e.Type);
                Line("State", e.State);
                Line("Port", e.Port);
                Line("Owner", e.Owner);
                Line("IsAdminEndpoint", e.IsAdminEndpoint);
                break;
            }
            case ObjectType.ServerTrigger:
            {
                var t = info.ServerTriggers.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (t is null) return null;
                Line("Name", t.Name);
                Line("IsDisabled", t.IsDisabled);
                Line("IsClr", t.IsClr);
                List("Events", t.Events);
                // The definition is written raw under its own header rather than through `Line`,
                // so multi-line text keeps its line breaks. A null definition prints "(not
                // available)".
                sb.AppendLine("Definition:");
                sb.AppendLine(t.Definition ?? "(not available)");
                break;
            }
            case ObjectType.Audit:
            {
                var a = info.Audits.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (a is null) return null;
                Line("Name", a.Name);
                Line("Type", a.Type);
                Line("IsEnabled", a.IsEnabled);
                Line("OnFailure", a.OnFailure);
                Line("QueueDelayMs", a.QueueDelayMs);
                Line("FilePath", a.FilePath);
                Line("MaxFileSizeMb", a.MaxFileSizeMb);
                Line("MaxRolloverFiles", a.MaxRolloverFiles);
                Line("MaxFiles", a.MaxFiles);
                Line("ReserveDiskSpace", a.ReserveDiskSpace);
                Line("Predicate", a.Predicate);
                break;
            }
            case ObjectType.AuditSpecification:
            {
                var a = info.AuditSpecifications.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (a is null) return null;
                Line("Name", a.Name);
                Line("Audit", a.AuditName);
                Line("IsEnabled", a.IsEnabled);
                List("Actions", a.Actions);
                break;
            }
            case ObjectType.Database:
            {
                var d = info.Databases.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (d is null) return null;
                Line("Name", d.Name);
                Line("Owner", d.Owner);
                Line("Collation", d.Collation);
                Line("CompatibilityLevel", d.CompatibilityLevel);
                Line("RecoveryModel", d.RecoveryModel);
                Line("State", d.State);
                Line("UserAccess", d.UserAccess);
                Line("IsReadOnly", d.IsReadOnly);
                Line("IsAutoCloseOn", d.IsAutoCloseOn);
                Line("IsAutoShrinkOn", d.IsAutoShrinkOn);
                Line("IsAutoCreateStatsOn", d.IsAutoCreateStatsOn);
                Line("IsAutoUpdateStatsOn", d.IsAutoUpdateStatsOn);
                Line("IsAutoUpdateStatsAsyncOn", d.IsAutoUpdateStatsAsyncOn);
                Line("SnapshotIsolationState", d.SnapshotIsolationState);
                Line("IsReadCommittedSnapshotOn", d.IsReadCommittedSnapshotOn);
                Line("PageVerifyOption", d.PageVerifyOption);
                Line("IsBrokerEnabled", d.IsBrokerEnabled);
                Line("IsTrustworthyOn", d.IsTrustworthyOn);
                Line("IsDbChainingOn", d.IsDbChainingOn);
                Line("IsEncrypted", d.IsEncrypted);
                Line("Containment", d.Containment);
                Line("IsQueryStoreOn", d.IsQueryStoreOn);
                Line("DelayedDurability", d.DelayedDurability);
                Line("TargetRecoveryTimeSeconds", d.TargetRecoveryTimeSeconds);
                Line("IsFullTextEnabled", d.IsFullTextEnabled);
                Line("IsCdcEnabled", d.IsCdcEnabled);
                Line("IsPublished", d.IsPublished);
                Line("IsSubscribed", d.IsSubscribed);
                Line("IsAnsiNullsOn", d.IsAnsiNullsOn);
                Line("IsAnsiPaddingOn", d.IsAnsiPaddingOn);
                Line("IsAnsiWarningsOn", d.IsAnsiWarningsOn);
                Line("IsArithabortOn", d.IsArithabortOn);
                Line("IsQuotedIdentifierOn", d.IsQuotedIdentifierOn);
                Line("IsRecursiveTriggersOn", d.IsRecursiveTriggersOn);
                Line("IsParameterizationForced", d.IsParameterizationForced);
                Line("IsMemoryOptimizedElevateToSnapshotOn", d.IsMemoryOptimizedElevateToSnapshotOn);
                Line("IsAcceleratedDatabaseRecoveryOn", d.IsAcceleratedDatabaseRecoveryOn);
                // Scoped configurations are passed straight through as strings, one list item
                // each.
                List("ScopedConfigurations", d.ScopedConfigurations);
                // Each file becomes one list item. A null file group prints "-", and a negative
                // `MaxSizeMb` prints "unlimited"; for example -1 gives "max unlimited", while 100
                // gives "max 100 MB". These interpolated numbers use the current culture, because
                // they do not go through `Format`.
                List("Files", d.Files.Select(f =>
                    $"{f.LogicalName} ({f.Type}, {f.FileGroup ?? "-"}): {f.SizeMb} MB, growth {f.Growth}, max {(f.MaxSizeMb < 0 ? "unlimited" : f.MaxSizeMb + " MB")}, {f.PhysicalName}"));
                break;
            }
            case ObjectType.BackupDevice:
            {
                var b = info.BackupDevices.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (b is null) return null;
                Line("Name", b.Name);
                Line("Type", b.Type);
                Line("PhysicalName", b.PhysicalName);
                break;
            }
            case ObjectType.AgentJob:
            {
                var j = info.AgentJobs.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (j is null) return null;
                Line("Name", j.Name);
                Line("IsEnabled", j.IsEnabled);
                Line("Description", j.Description);
                Line("Category", j.Category);
                Line("Owner", j.Owner);
                Line("StartStepId", j.StartStepId);
                Line("NotifyEmailOperator", j.NotifyEmailOperator);
                Line("NotifyLevelEmail", j.NotifyLevelEmail);
                Line("NotifyLevelEventLog", j.NotifyLevelEventLog);
                Line("DeleteLevel", j.DeleteLevel);
                // Each step is set off by a blank line and a "Step id: name" header, with its
                // properties indented two spaces through the keys.
                foreach (var s in j.Steps)
                {
                    sb.AppendLine();
                    sb.AppendLine($"Step {s.StepId}: {s.Name}");
                    Line("  Subsystem", s.Subsystem);
                    Line("  Database", s.DatabaseName);
                    // The target step id is appended only for the "GoToStep" action; for example
                    // action "GoToStep" with id 3 prints "  OnSuccess: GoToStep 3". Other actions
                    // print alone.
                    Line("  OnSuccess", s.OnSuccessAction + (s.OnSuccessAction == "GoToStep" ? $" {s.OnSuccessStepId}" : ""));
                    Line("  OnFail", s.OnFailAction + (s.OnFailAction == "GoToStep" ? $" {s.OnFailStepId}" : ""));
                    // Both retry numbers are combined into one value string, so this line never
                    // shows "(none)" even when the counts are zero.
                    Line("  Retry", $"{s.RetryAttempts} attempt(s), {s.RetryIntervalMinutes} minute(s)");
                    Line("  Proxy", s.ProxyName);
                    Line("  OutputFile", s.OutputFileName);
                    sb.AppendLine("  Command:");
                    // Splitting on '\n' and trimming a trailing '\r' handles both LF and CRLF
                    // text, and each command line is indented four spaces. A null command becomes
                    // one empty indented line.
                    foreach (var command in (s.Command ?? "").Split('\n'))
                        sb.Append("    ").AppendLine(command.TrimEnd('\r'));
                }
                // Schedules follow all the steps, each set off by a blank line and its own header.
                foreach (var sch in j.Schedules)
                {
                    sb.AppendLine();
                    sb.AppendLine($"Schedule: {sch.Name}");
                    Line("  IsEnabled", sch.IsEnabled);
                    // The recurrence text comes from the schedule's own `Describe` method and
                    // passes through `Format` like any other value.
                    Line("  Recurrence", sch.Describe());
                }
                break;
            }
            case ObjectType.AgentAlert:
            {
                var a = info.AgentAlerts.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (a is null) return null;
                Line("Name", a.Name);
                Line("IsEnabled", a.IsEnabled);
                Line("MessageId", a.MessageId);
                Line("Severity", a.Severity);
                Line("DatabaseName", a.DatabaseName);
                Line("EventDescriptionKeyword", a.EventDescriptionKeyword);
                Line("PerformanceCondition", a.PerformanceCondition);
                Line("Job", a.JobName);
                Line("DelayBetweenResponsesSeconds", a.DelayBetweenResponsesSeconds);
                Line("IncludeEventDescription", a.IncludeEventDescription);
                Line("Category", a.Category);
                List("Notify", a.NotifiedOperators);
                break;
            }
            case ObjectType.AgentOperator:
            {
                var o = info.AgentOperators.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (o is null) return null;
                Line("Name", o.Name);
                Line("IsEnabled", o.IsEnabled);
                Line("EmailAddress", o.EmailAddress);
                Line("PagerAddress", o.PagerAddress);
                Line("Category", o.Category);
                Line("WeekdayPagerStartTime", o.WeekdayPagerStartTime);
                Line("WeekdayPagerEndTime", o.WeekdayPagerEndTime);
                Line("PagerDays", o.PagerDays);
                break;
            }
            case ObjectType.AgentProxy:
            {
                var p = info.AgentProxies.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (p is null) return null;
                Line("Name", p.Name);
                Line("IsEnabled", p.IsEnabled);
                Line("Credential", p.CredentialName);
                Line("Description", p.Description);
                List("Subsystems", p.Subsystems);
                List("Principals", p.Principals);
                break;
            }
            case ObjectType.MailAccount:
            {
                var a = info.MailAccounts.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (a is null) return null;
                Line("Name", a.Name);
                Line("Description", a.Description);
                Line("EmailAddress", a.EmailAddress);
                Line("DisplayName", a.DisplayName);
                Line("ReplyTo", a.ReplyTo);
                Line("ServerName", a.ServerName);
                Line("ServerType", a.ServerType);
                Line("Port", a.Port);
                Line("UseSsl", a.UseSsl);
                Line("UseDefaultCredentials", a.UseDefaultCredentials);
                Line("UserName", a.UserName);
                break;
            }
            case ObjectType.MailProfile:
            {
                var p = info.MailProfiles.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (p is null) return null;
                Line("Name", p.Name);
                Line("Description", p.Description);
                List("Accounts", p.Accounts);
                List("Principals", p.Principals);
                break;
            }
            case ObjectType.ResourceGovernor:
                // The resource governor is a single object, so the name argument is ignored here
                // and only a missing governor gives null.
                if (info.ResourceGovernor is null) return null;
                Line("IsEnabled", info.ResourceGovernor.IsEnabled);
                Line("ClassifierFunction", info.ResourceGovernor.ClassifierFunction);
                Line("MaxOutstandingIoPerVolume", info.ResourceGovernor.MaxOutstandingIoPerVolume);
                Line("IsReconfigurationPending", info.ResourceGovernor.IsReconfigurationPending);
                break;
            case ObjectType.ResourcePool:
            {
                // A trailing " (external)" selects an external pool. For example, "default
                // (external)" looks up "default" with `IsExternal` true, while plain "default"
                // matches only a non-external pool, so both pools with the same name can be told
                // apart.
                var external = name.EndsWith(" (external)", StringComparison.Ordinal);
                // The range slice removes exactly the suffix length, and it runs only when
                // `EndsWith` has confirmed the suffix is present.
                var poolName = external ? name[..^" (external)".Length] : name;
                var pool = info.ResourcePools.FirstOrDefault(x => x.Name.Equals(poolName, StringComparison.OrdinalIgnoreCase) && x.IsExternal == external);
                if (pool is null) return null;
                Line("Name", pool.Name);
                Line("IsExternal", pool.IsExternal);
                Line("MinCpuPercent", pool.MinCpuPercent);
                Line("MaxCpuPercent", pool.MaxCpuPercent);
                Line("CapCpuPercent", pool.CapCpuPercent);
                Line("MinMemoryPercent", pool.MinMemoryPercent);
                Line("MaxMemoryPercent", pool.MaxMemoryPercent);
                Line("MinIopsPerVolume", pool.MinIopsPerVolume);
                Line("MaxIopsPerVolume", pool.MaxIopsPerVolume);
                Line("MaxProcesses", pool.MaxProcesses);
                break;
            }
            case ObjectType.WorkloadGroup:
            {
                var g = info.WorkloadGroups.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (g is null) return null;
                Line("Name", g.Name);
                Line("Pool", g.PoolName);
                Line("ExternalPool", g.ExternalPoolName);
                Line("Importance", g.Importance);
                Line("RequestMaxMemoryGrantPercent", g.RequestMaxMemoryGrantPercent);
                Line("RequestMaxCpuTimeSec", g.RequestMaxCpuTimeSec);
                Line("RequestMemoryGrantTimeoutSec", g.RequestMemoryGrantTimeoutSec);
                Line("MaxDop", g.MaxDop);
                Line("GroupMaxRequests", g.GroupMaxRequests);
                break;
            }
            case ObjectType.ExtendedEventSession:
            {
                var e = info.ExtendedEventSessions.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (e is null) return null;
                Line("Name", e.Name);
                Line("StartupState", e.StartupState);
                Line("IsRunning", e.IsRunning);
                Line("EventRetentionMode", e.EventRetentionMode);
                Line("MaxMemoryKb", e.MaxMemoryKb);
                Line("MaxDispatchLatencySeconds", e.MaxDispatchLatencySeconds);
                Line("MaxEventSizeKb", e.MaxEventSizeKb);
                Line("MemoryPartitionMode", e.MemoryPartitionMode);
                Line("TrackCausality", e.TrackCausality);
                // Events and targets are passed through as strings, each shown as its own list,
                // with "(none)" when empty.
                List("Events", e.Events);
                List("Targets", e.Targets);
                break;
            }
            // Any object type without an arm here yields null, the same result as a missing
            // object.
            default:
                return null;
        }

        // `TrimEnd` drops the newline left by the last `AppendLine` and any trailing blank lines.
        // It also removes trailing spaces of the final value.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The arm order decides the output. Null prints "(none)", booleans print lowercase "true" or
    /// "false", and an empty string prints "(empty)" so it is not confused with null. Any
    /// `IFormattable` value is formatted with the invariant culture, so 1234.5 prints "1234.5" on
    /// every locale. Everything else falls back to `ToString`, or "" when that returns null.
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => "(none)",
        bool b => b ? "true" : "false",
        string s => s.Length == 0 ? "(empty)" : s,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };
}
