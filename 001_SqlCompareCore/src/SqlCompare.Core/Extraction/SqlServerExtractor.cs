/*
 * Reads the server-level configuration of a SQL Server instance into one ServerInfo by running
 * catalog-view, DMV, DBCC and msdb queries in a fixed order on a single connection. Each area runs
 * inside Section, which turns a SqlException or InvalidOperationException into a line in Warnings,
 * or drops it for silent sections, so one unreadable area does not stop the others. The first
 * section parses the major version into a local that later steps read through closures and
 * parameters to pick columns or skip queries. Child rows such as role members, linked logins,
 * trigger events, job steps and session events are attached to their parents through per-section
 * dictionaries filled by the parent query just before. Agent, Database Mail, Resource Governor and
 * Extended Events are read by private helpers after the databases, and the extraction time is
 * stamped last.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Extraction;

/// <summary>
/// Extracts the whole configuration of a server into <see cref="ServerInfo"/>: instance, hardware and HA, sp_configure and trace flags,
/// logins and server roles with their members, server-level permissions, SQL Server Agent, Database Mail,
/// Resource Governor, Extended Events, linked servers and endpoints, server audits and server triggers, all databases
/// with their files, backup devices.
/// </summary>
/// <remarks>
/// A connection passed as <see cref="SqlConnection"/> stays open and is not disposed; the overload taking a connection
/// string opens its own connection and closes it after the extraction.
/// </remarks>
public sealed class SqlServerExtractor
{
    /// <summary>
    /// Extracts the whole server through a connection string. Closes the connection when done.
    /// </summary>
    public async Task<ServerInfo> ExtractAsync(string connectionString, CancellationToken ct = default,
        IProgress<string>? progress = null)
    {
        // The connection comes from Db.OpenAsync with the caller's token; the try/finally below
        // releases it whether the inner overload returns a result or throws.
        var conn = await Db.OpenAsync(connectionString, ct).ConfigureAwait(false);
        try
        {
            // Delegates to the overload that takes a connection, so both entry points run exactly
            // the same sequence of sections.
            return await ExtractAsync(conn, ct, progress).ConfigureAwait(false);
        }
        finally
        {
            // Disposal happens only in this overload, which owns the connection; the overload
            // taking a SqlConnection never disposes its argument.
            if (conn is not null)
                await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Extracts the whole server through an open connection. Leaves the connection open and its settings unchanged.
    /// </summary>
    public async Task<ServerInfo> ExtractAsync(SqlConnection conn, CancellationToken ct = default,
        IProgress<string>? progress = null)
    {
        // Every section writes into this single object and nothing rolls back, so a section that
        // fails partway keeps the items it added before the failure.
        var info = new ServerInfo();
        // major stays 0 until the server-properties section parses a version; with 0 the databases
        // step uses a constant instead of the ADR column and skips scoped configurations, and
        // Resource Governor skips external pools.
        var major = 0;

        // Progress is reported once per group of sections, not per query, so a listener sees
        // coarse stages only.
        progress?.Report("Reading server properties");

        // This section must run first, since it sets ServerName and the major version that later
        // sections depend on.
        await Section(info, "server properties", async () =>
        {
            // Every SERVERPROPERTY value is converted to nvarchar, so all columns can be stored as
            // text in one string-keyed dictionary.
            await Db.ReadAsync(conn, """
SELECT CONVERT(nvarchar(256), SERVERPROPERTY('ServerName')) AS ServerName,
       CONVERT(nvarchar(128), SERVERPROPERTY('InstanceName')) AS InstanceName,
       CONVERT(nvarchar(128), SERVERPROPERTY('MachineName')) AS MachineName,
       CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')) AS ProductVersion,
       CONVERT(nvarchar(128), SERVERPROPERTY('ProductMajorVersion')) AS ProductMajorVersion,
       CONVERT(nvarchar(128), SERVERPROPERTY('ProductLevel')) AS ProductLevel,
       CONVERT(nvarchar(128), SERVERPROPERTY('ProductUpdateLevel')) AS ProductUpdateLevel,
       CONVERT(nvarchar(128), SERVERPROPERTY('Edition')) AS Edition,
       CONVERT(nvarchar(128), SERVERPROPERTY('EngineEdition')) AS EngineEdition,
       CONVERT(nvarchar(128), SERVERPROPERTY('Collation')) AS Collation,
       CONVERT(nvarchar(128), SERVERPROPERTY('IsClustered')) AS IsClustered,
       CONVERT(nvarchar(128), SERVERPROPERTY('IsHadrEnabled')) AS IsHadrEnabled,
       CONVERT(nvarchar(128), SERVERPROPERTY('IsFullTextInstalled')) AS IsFullTextInstalled,
       CONVERT(nvarchar(128), SERVERPROPERTY('IsIntegratedSecurityOnly')) AS IsIntegratedSecurityOnly,
       CONVERT(nvarchar(128), SERVERPROPERTY('IsXTPSupported')) AS IsXTPSupported,
       CONVERT(nvarchar(128), SERVERPROPERTY('IsPolyBaseInstalled')) AS IsPolyBaseInstalled,
       CONVERT(nvarchar(128), SERVERPROPERTY('IsAdvancedAnalyticsInstalled')) AS IsAdvancedAnalyticsInstalled,
       CONVERT(nvarchar(128), SERVERPROPERTY('IsTempDbMetadataMemoryOptimized')) AS IsTempDbMetadataMemoryOptimized,
       CONVERT(nvarchar(128), SERVERPROPERTY('FilestreamConfiguredLevel')) AS FilestreamConfiguredLevel,
       CONVERT(nvarchar(512), SERVERPROPERTY('InstanceDefaultDataPath')) AS InstanceDefaultDataPath,
       CONVERT(nvarchar(512), SERVERPROPERTY('InstanceDefaultLogPath')) AS InstanceDefaultLogPath,
       CONVERT(nvarchar(512), SERVERPROPERTY('InstanceDefaultBackupPath')) AS InstanceDefaultBackupPath,
       CONVERT(nvarchar(512), SERVERPROPERTY('ErrorLogFileName')) AS ErrorLogFileName,
       CONVERT(nvarchar(128), SERVERPROPERTY('LicenseType')) AS LicenseType,
       CONVERT(nvarchar(128), SERVERPROPERTY('SqlCharSetName')) AS SqlCharSetName,
       CONVERT(nvarchar(128), SERVERPROPERTY('SqlSortOrderName')) AS SqlSortOrderName,
       CONVERT(nvarchar(128), SERVERPROPERTY('ResourceVersion')) AS ResourceVersion,
       @@VERSION AS VersionString
""", r =>
            {
                // Each column is stored under its alias, so the keys in Properties are exactly the
                // AS names of the query, for example ProductMajorVersion; the lines below look
                // values up by these keys.
                for (var i = 0; i < r.FieldCount; i++)
                    info.Properties[r.GetName(i)] = Db.Str(r, r.GetName(i));
            }, ct).ConfigureAwait(false);

            // ServerName becomes an empty string when the property read is null.
            info.ServerName = info.Properties["ServerName"] ?? "";
            // The version comes from ProductMajorVersion when it parses as an integer, otherwise
            // from the text before the first dot of ProductVersion, e.g. "13.0.5026.0" gives 13;
            // if neither parses, major stays 0.
            if (info.Properties.TryGetValue("ProductMajorVersion", out var pmajor) && int.TryParse(pmajor, out var m))
                major = m;
            else if (info.Properties.TryGetValue("ProductVersion", out var pv) && pv is not null
                     && int.TryParse(pv.Split('.')[0], out m))
                major = m;

            // The numeric EngineEdition is overwritten in place by a readable name; a code not
            // listed, or a null, takes the default arm and is kept as read, so "7" stays "7".
            if (info.Properties.TryGetValue("EngineEdition", out var engineEdition))
                info.Properties["EngineEdition"] = engineEdition switch
                {
                    "1" => "Personal/Desktop",
                    "2" => "Standard",
                    "3" => "Enterprise",
                    "4" => "Express",
                    "5" => "Azure SQL Database",
                    "6" => "Azure Synapse",
                    "8" => "Azure SQL Managed Instance",
                    "9" => "Azure SQL Edge",
                    "11" => "Azure Synapse serverless",
                    _ => engineEdition,
                };
            // AuthenticationMode is a derived key with no column of its own: "1" gives Windows,
            // and any other value, including null, gives Mixed.
            if (info.Properties.TryGetValue("IsIntegratedSecurityOnly", out var secOnly))
                info.Properties["AuthenticationMode"] = secOnly == "1" ? "Windows" : "Mixed";
            // @@VERSION is several lines of text for one inventory entry; the first line is enough for the header
            info.Properties["VersionString"] = info.Properties["VersionString"]?.Split('\n')[0].Trim();
        }).ConfigureAwait(false);

        // The memory columns are divided by 1024 in SQL with integer division, so the stored MB
        // value is truncated, e.g. 16777215 KB becomes 16383.
        await Section(info, "hardware information", async () =>
        {
            await Db.ReadAsync(conn, """
SELECT cpu_count, hyperthread_ratio, physical_memory_kb / 1024 AS physical_memory_mb, committed_target_kb / 1024 AS committed_target_mb,
       scheduler_count, max_workers_count, virtual_machine_type_desc, softnuma_configuration_desc, affinity_type_desc, sql_memory_model_desc
FROM sys.dm_os_sys_info
""", r =>
            {
                // Unlike the first section, keys here are PascalCase names chosen by hand rather
                // than the column names of the query.
                info.Properties["CpuCount"] = Db.Str(r, "cpu_count");
                info.Properties["HyperthreadRatio"] = Db.Str(r, "hyperthread_ratio");
                info.Properties["PhysicalMemoryMB"] = Db.Str(r, "physical_memory_mb");
                info.Properties["SchedulerCount"] = Db.Str(r, "scheduler_count");
                info.Properties["MaxWorkersCount"] = Db.Str(r, "max_workers_count");
                info.Properties["VirtualMachineType"] = Db.Str(r, "virtual_machine_type_desc");
                info.Properties["SoftNumaConfiguration"] = Db.Str(r, "softnuma_configuration_desc");
                info.Properties["AffinityType"] = Db.Str(r, "affinity_type_desc");
                info.Properties["SqlMemoryModel"] = Db.Str(r, "sql_memory_model_desc");
            }, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // Socket and NUMA counts are queried apart from the hardware columns, so a server lacking
        // these columns fails only this silent section and keeps the values read above.
        await Section(info, "socket information", async () =>
        {
            // SQL Server 2016 SP2 and later; earlier versions have no socket/NUMA counts
            await Db.ReadAsync(conn, "SELECT socket_count, cores_per_socket, numa_node_count FROM sys.dm_os_sys_info", r =>
            {
                info.Properties["SocketCount"] = Db.Str(r, "socket_count");
                info.Properties["CoresPerSocket"] = Db.Str(r, "cores_per_socket");
                info.Properties["NumaNodeCount"] = Db.Str(r, "numa_node_count");
            }, ct).ConfigureAwait(false);
        }, silent: true).ConfigureAwait(false);

        // Silent: if this view cannot be read, no warning is written and the Host keys are simply
        // absent from Properties.
        await Section(info, "host information", async () =>
        {
            await Db.ReadAsync(conn, "SELECT host_platform, host_distribution, host_release, host_service_pack_level, host_sku, os_language_version FROM sys.dm_os_host_info", r =>
            {
                info.Properties["HostPlatform"] = Db.Str(r, "host_platform");
                info.Properties["HostDistribution"] = Db.Str(r, "host_distribution");
                info.Properties["HostRelease"] = Db.Str(r, "host_release");
                info.Properties["HostServicePackLevel"] = Db.Str(r, "host_service_pack_level");
                info.Properties["HostSku"] = Db.Str(r, "host_sku");
                info.Properties["OsLanguageVersion"] = Db.Str(r, "os_language_version");
            }, ct).ConfigureAwait(false);
        }, silent: true).ConfigureAwait(false);

        // Only procedures in master flagged is_auto_executed are listed, in name order.
        await Section(info, "startup procedures", async () =>
        {
            var procs = new List<string>();
            await Db.ReadAsync(conn, "SELECT name FROM master.sys.procedures WHERE is_auto_executed = 1 ORDER BY name",
                r => procs.Add(Db.StrOrEmpty(r, "name")), ct).ConfigureAwait(false);
            // The names are joined with ", "; when the query succeeds with no rows the property is
            // an empty string, while a failed query leaves the key absent.
            info.Properties["StartupProcedures"] = string.Join(", ", procs);
        }, silent: true).ConfigureAwait(false);

        progress?.Report("Reading configuration");

        // The value columns are converted to bigint in the query so that all four can be read the
        // same way as longs.
        await Section(info, "sp_configure values", async () =>
        {
            await Db.ReadAsync(conn, """
SELECT name, CONVERT(bigint, value) AS value, CONVERT(bigint, value_in_use) AS value_in_use, CONVERT(bigint, minimum) AS minimum,
       CONVERT(bigint, maximum) AS maximum, description, is_advanced, is_dynamic
FROM sys.configurations ORDER BY name
""", r => info.Configurations.Add(new ServerConfigurationInfo
            {
                Name = Db.StrOrEmpty(r, "name"),
                Value = Db.Long(r, "value"),
                ValueInUse = Db.Long(r, "value_in_use"),
                Minimum = Db.Long(r, "minimum"),
                Maximum = Db.Long(r, "maximum"),
                Description = Db.Str(r, "description"),
                IsAdvanced = Db.Bool(r, "is_advanced"),
                IsDynamic = Db.Bool(r, "is_dynamic"),
            }), ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await Section(info, "trace flags", async () =>
        {
            // DBCC TRACESTATUS(-1) lists the globally enabled trace flags, and NO_INFOMSGS keeps
            // its informational message out; TraceFlag, Status and Global are the column names
            // that command returns.
            await Db.ReadAsync(conn, "DBCC TRACESTATUS(-1) WITH NO_INFOMSGS", r => info.TraceFlags.Add(new TraceFlagInfo
            {
                Flag = Db.Int(r, "TraceFlag"),
                IsEnabled = Db.Bool(r, "Status"),
                IsGlobal = Db.Bool(r, "Global"),
            }), ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        progress?.Report("Reading security");

        await Section(info, "logins", async () =>
        {
            // keyed by NAME (not principal_id): the role memberships below are matched by name
            var loginsByName = new Dictionary<string, LoginInfo>(StringComparer.OrdinalIgnoreCase);
            // has_access is 0 when a DENY (state 'D') of the COSQ permission exists for the
            // principal and 1 otherwise; logins whose names start with ## or NT SERVICE\ are left
            // out, and the left join leaves the policy and expiration flags null for logins
            // without a sys.sql_logins row.
            await Db.ReadAsync(conn, """
SELECT p.name, p.type_desc, p.is_disabled, p.default_database_name, p.default_language_name, l.is_policy_checked, l.is_expiration_checked,
       CASE WHEN EXISTS (SELECT 1 FROM sys.server_permissions sp WHERE sp.grantee_principal_id = p.principal_id AND sp.type = 'COSQ' AND sp.state = 'D') THEN 0 ELSE 1 END AS has_access
FROM sys.server_principals p
LEFT JOIN sys.sql_logins l ON l.principal_id = p.principal_id
WHERE p.type IN ('S', 'U', 'G', 'C', 'K', 'E', 'X') AND p.name NOT LIKE '##%' AND p.name NOT LIKE 'NT SERVICE\%'
ORDER BY p.name
""", r =>
            {
                var login = new LoginInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    Type = Db.StrOrEmpty(r, "type_desc"),
                    IsDisabled = Db.Bool(r, "is_disabled"),
                    DefaultDatabase = Db.Str(r, "default_database_name"),
                    DefaultLanguage = Db.Str(r, "default_language_name"),
                    IsPolicyChecked = Db.BoolOrNull(r, "is_policy_checked"),
                    IsExpirationChecked = Db.BoolOrNull(r, "is_expiration_checked"),
                    HasServerAccess = Db.Bool(r, "has_access"),
                };
                // The dictionary and the list hold the same object, so role names added later
                // through the dictionary show up on the login in Logins.
                loginsByName[login.Name] = login;
                info.Logins.Add(login);
            }, ct).ConfigureAwait(false);

            // server-level role: fixed i user-defined
            var rolesByName = new Dictionary<string, ServerRoleInfo>(StringComparer.OrdinalIgnoreCase);
            // Roles are read after logins and before memberships, because the membership query
            // below attaches each row to both dictionaries; owner is null when no principal
            // matches owning_principal_id.
            await Db.ReadAsync(conn, """
SELECT r.name, r.is_fixed_role, o.name AS owner
FROM sys.server_principals r LEFT JOIN sys.server_principals o ON o.principal_id = r.owning_principal_id
WHERE r.type = 'R' ORDER BY r.name
""", r =>
            {
                var role = new ServerRoleInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    IsFixedRole = Db.Bool(r, "is_fixed_role"),
                    Owner = Db.Str(r, "owner"),
                };
                rolesByName[role.Name] = role;
                info.ServerRoles.Add(role);
            }, ct).ConfigureAwait(false);

            // Members are filtered by the same name rules as logins, so an excluded login never
            // appears as a member either.
            await Db.ReadAsync(conn, """
SELECT r.name AS role_name, m.name AS member_name
FROM sys.server_role_members rm
JOIN sys.server_principals r ON r.principal_id = rm.role_principal_id
JOIN sys.server_principals m ON m.principal_id = rm.member_principal_id
WHERE m.name NOT LIKE '##%' AND m.name NOT LIKE 'NT SERVICE\%'
ORDER BY r.name, m.name
""", r =>
            {
                var roleName = Db.StrOrEmpty(r, "role_name");
                var member = Db.StrOrEmpty(r, "member_name");
                // A row for role sysadmin with member sa adds "sa" to that role's Members and
                // "sysadmin" to login sa's ServerRoles; a member that is not a login read above,
                // such as a nested role, is recorded only on the role side.
                if (rolesByName.TryGetValue(roleName, out var role))
                    role.Members.Add(member);
                if (loginsByName.TryGetValue(member, out var login))
                    login.ServerRoles.Add(roleName);
            }, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await Section(info, "server permissions", async () =>
        {
            // securable is 'SERVER' for class 100, the principal name for class 101, the endpoint
            // name for class 105, and otherwise major_id as text; Trim removes surrounding spaces
            // from the permission name.
            await Db.ReadAsync(conn, """
SELECT p.class_desc, p.permission_name, p.state_desc, gr.name AS grantee,
       CASE p.class WHEN 100 THEN 'SERVER' WHEN 101 THEN sp.name WHEN 105 THEN e.name ELSE CONVERT(nvarchar(20), p.major_id) END AS securable
FROM sys.server_permissions p
JOIN sys.server_principals gr ON gr.principal_id = p.grantee_principal_id
LEFT JOIN sys.server_principals sp ON p.class = 101 AND sp.principal_id = p.major_id
LEFT JOIN sys.endpoints e ON p.class = 105 AND e.endpoint_id = p.major_id
WHERE gr.name NOT LIKE '##%' AND gr.name NOT LIKE 'NT SERVICE\%'
""", r => info.ServerPermissions.Add(new ServerPermissionInfo
            {
                Class = Db.StrOrEmpty(r, "class_desc"),
                Permission = Db.StrOrEmpty(r, "permission_name").Trim(),
                State = Db.StrOrEmpty(r, "state_desc"),
                Grantee = Db.StrOrEmpty(r, "grantee"),
                Securable = Db.StrOrEmpty(r, "securable"),
            }), ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await Section(info, "credentials", async () =>
        {
            // Only the name, identity and target type of each credential are read.
            await Db.ReadAsync(conn, "SELECT name, credential_identity, target_type FROM sys.credentials ORDER BY name", r =>
                info.Credentials.Add(new CredentialInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    Identity = Db.Str(r, "credential_identity"),
                    TargetType = Db.Str(r, "target_type"),
                }), ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        progress?.Report("Reading linked servers and endpoints");

        await Section(info, "linked servers", async () =>
        {
            // Linked servers are keyed by name with case-insensitive comparison, since the
            // linked-login query below reports its server by name; server_id 0 is the local
            // server's own row and is filtered out in both queries.
            var byName = new Dictionary<string, LinkedServerInfo>(StringComparer.OrdinalIgnoreCase);
            await Db.ReadAsync(conn, """
SELECT s.name, s.product, s.provider, s.data_source, s.location, s.provider_string, s.catalog, s.is_rpc_out_enabled, s.is_data_access_enabled,
       s.is_collation_compatible, s.uses_remote_collation, s.collation_name, s.connect_timeout, s.query_timeout, s.is_remote_login_enabled,
       s.is_remote_proc_transaction_promotion_enabled
FROM sys.servers s WHERE s.server_id > 0 ORDER BY s.name
""", r =>
            {
                var linked = new LinkedServerInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    Product = Db.Str(r, "product"),
                    Provider = Db.Str(r, "provider"),
                    DataSource = Db.Str(r, "data_source"),
                    Location = Db.Str(r, "location"),
                    ProviderString = Db.Str(r, "provider_string"),
                    Catalog = Db.Str(r, "catalog"),
                    IsRpcOutEnabled = Db.Bool(r, "is_rpc_out_enabled"),
                    IsDataAccessEnabled = Db.Bool(r, "is_data_access_enabled"),
                    IsCollationCompatible = Db.Bool(r, "is_collation_compatible"),
                    UsesRemoteCollation = Db.Bool(r, "uses_remote_collation"),
                    CollationName = Db.Str(r, "collation_name"),
                    ConnectTimeout = Db.Int(r, "connect_timeout"),
                    QueryTimeout = Db.Int(r, "query_timeout"),
                    IsRemoteLoginEnabled = Db.Bool(r, "is_remote_login_enabled"),
                    IsRemoteProcTransactionPromotionEnabled = Db.Bool(r, "is_remote_proc_transaction_promotion_enabled"),
                };
                byName[linked.Name] = linked;
                info.LinkedServers.Add(linked);
            }, ct).ConfigureAwait(false);

            // local_login is null when no server principal matches local_principal_id; rows for a
            // server missing from the dictionary are dropped.
            await Db.ReadAsync(conn, """
SELECT s.name AS server_name, sp.name AS local_login, ll.uses_self_credential, ll.remote_name
FROM sys.linked_logins ll
JOIN sys.servers s ON s.server_id = ll.server_id
LEFT JOIN sys.server_principals sp ON sp.principal_id = ll.local_principal_id
WHERE s.server_id > 0
""", r =>
            {
                if (byName.TryGetValue(Db.StrOrEmpty(r, "server_name"), out var linked))
                    linked.Logins.Add(new LinkedLoginInfo
                    {
                        LocalLogin = Db.Str(r, "local_login"),
                        UsesSelfCredential = Db.Bool(r, "uses_self_credential"),
                        RemoteName = Db.Str(r, "remote_name"),
                    });
            }, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await Section(info, "endpoints", async () =>
        {
            // The left join to sys.tcp_endpoints leaves Port null for endpoints that have no TCP
            // row.
            await Db.ReadAsync(conn, """
SELECT e.name, e.protocol_desc, e.type_desc, e.state_desc, t.port, p.name AS owner, e.is_admin_endpoint
FROM sys.endpoints e
LEFT JOIN sys.tcp_endpoints t ON t.endpoint_id = e.endpoint_id
LEFT JOIN sys.server_principals p ON p.principal_id = e.principal_id
ORDER BY e.name
""", r => info.Endpoints.Add(new EndpointInfo
            {
                Name = Db.StrOrEmpty(r, "name"),
                Protocol = Db.Str(r, "protocol_desc"),
                Type = Db.Str(r, "type_desc"),
                State = Db.Str(r, "state_desc"),
                Port = Db.IntOrNull(r, "port"),
                Owner = Db.Str(r, "owner"),
                IsAdminEndpoint = Db.Bool(r, "is_admin_endpoint"),
            }), ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // Triggers are keyed by name so the event query below, which also reports the trigger by
        // name, can attach its rows.
        await Section(info, "server triggers", async () =>
        {
            var byName = new Dictionary<string, ServerTriggerInfo>(StringComparer.OrdinalIgnoreCase);
            await Db.ReadAsync(conn, """
SELECT t.name, t.is_disabled, t.type, m.definition
FROM sys.server_triggers t LEFT JOIN sys.server_sql_modules m ON m.object_id = t.object_id ORDER BY t.name
""", r =>
            {
                // type is compared after Trim so padding cannot hide 'TA'; Definition is null when
                // the left join finds no row in sys.server_sql_modules.
                var trigger = new ServerTriggerInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    IsDisabled = Db.Bool(r, "is_disabled"),
                    IsClr = Db.StrOrEmpty(r, "type").Trim() == "TA",
                    Definition = Db.Str(r, "definition"),
                };
                byName[trigger.Name] = trigger;
                info.ServerTriggers.Add(trigger);
            }, ct).ConfigureAwait(false);

            // Each row adds one event type to its trigger; a trigger with several events gets
            // several entries, in the order the query returns them.
            await Db.ReadAsync(conn, "SELECT t.name, e.type_desc FROM sys.server_trigger_events e JOIN sys.server_triggers t ON t.object_id = e.object_id", r =>
            {
                if (byName.TryGetValue(Db.StrOrEmpty(r, "name"), out var trigger))
                    trigger.Events.Add(Db.StrOrEmpty(r, "type_desc"));
            }, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await Section(info, "audits", async () =>
        {
            // The left join to sys.server_file_audits leaves the file columns null for audits with
            // no file row, which is why those fields are read with the nullable helpers.
            await Db.ReadAsync(conn, """
SELECT a.name, a.type_desc, a.is_state_enabled, a.on_failure_desc, a.queue_delay, a.predicate,
       f.log_file_path, f.max_file_size, f.max_rollover_files, f.max_files, f.reserve_disk_space
FROM sys.server_audits a LEFT JOIN sys.server_file_audits f ON f.audit_id = a.audit_id ORDER BY a.name
""", r => info.Audits.Add(new AuditInfo
            {
                Name = Db.StrOrEmpty(r, "name"),
                Type = Db.Str(r, "type_desc"),
                IsEnabled = Db.Bool(r, "is_state_enabled"),
                OnFailure = Db.Str(r, "on_failure_desc"),
                QueueDelayMs = Db.Int(r, "queue_delay"),
                Predicate = Db.Str(r, "predicate"),
                FilePath = Db.Str(r, "log_file_path"),
                MaxFileSizeMb = Db.LongOrNull(r, "max_file_size"),
                MaxRolloverFiles = Db.IntOrNull(r, "max_rollover_files"),
                MaxFiles = Db.IntOrNull(r, "max_files"),
                ReserveDiskSpace = Db.Bool(r, "reserve_disk_space"),
            }), ct).ConfigureAwait(false);

            var specs = new Dictionary<string, AuditSpecificationInfo>(StringComparer.OrdinalIgnoreCase);
            // The audit is joined by audit_guid, so AuditName is null when no server audit carries
            // the specification's guid.
            await Db.ReadAsync(conn, """
SELECT s.name, a.name AS audit_name, s.is_state_enabled
FROM sys.server_audit_specifications s LEFT JOIN sys.server_audits a ON a.audit_guid = s.audit_guid ORDER BY s.name
""", r =>
            {
                var spec = new AuditSpecificationInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    AuditName = Db.Str(r, "audit_name"),
                    IsEnabled = Db.Bool(r, "is_state_enabled"),
                };
                specs[spec.Name] = spec;
                info.AuditSpecifications.Add(spec);
            }, ct).ConfigureAwait(false);

            // server audit specification actions; with an audited principal as "ACTION BY principal"
            await Db.ReadAsync(conn, """
SELECT s.name AS spec_name, d.audit_action_name, d.class_desc, d.audited_result, pr.name AS principal_name
FROM sys.server_audit_specification_details d
JOIN sys.server_audit_specifications s ON s.server_specification_id = d.server_specification_id
LEFT JOIN sys.server_principals pr ON pr.principal_id = d.audited_principal_id
""", r =>
            {
                // Action rows whose specification was not read above are skipped.
                if (!specs.TryGetValue(Db.StrOrEmpty(r, "spec_name"), out var spec))
                    return;
                var action = Db.StrOrEmpty(r, "audit_action_name").Trim();
                var who = Db.Str(r, "principal_name");
                // Action SCHEMA_OBJECT_ACCESS_GROUP with principal dbo becomes
                // "SCHEMA_OBJECT_ACCESS_GROUP BY dbo"; without a principal the action name stands
                // alone.
                spec.Actions.Add(who is null ? action : $"{action} BY {who}");
            }, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        progress?.Report("Reading databases");

        await Section(info, "databases", async () =>
        {
            // is_accelerated_database_recovery_on only from SQL Server 2019
            var adrColumn = major >= 15 ? "d.is_accelerated_database_recovery_on" : "CONVERT(bit, 0)";
            // Databases are keyed by name because the file query reports each file's database
            // through DB_NAME.
            var byName = new Dictionary<string, DatabaseSummaryInfo>(StringComparer.OrdinalIgnoreCase);
            // adrColumn is spliced into the query, so below major 15 the column is the constant
            // bit 0 and IsAcceleratedDatabaseRecoveryOn reads as false; the owner name is resolved
            // with SUSER_SNAME.
            await Db.ReadAsync(conn, $"""
SELECT d.name, SUSER_SNAME(d.owner_sid) AS owner, d.collation_name, d.compatibility_level, d.recovery_model_desc, d.state_desc, d.user_access_desc,
       d.is_read_only, d.is_auto_close_on, d.is_auto_shrink_on, d.is_auto_create_stats_on, d.is_auto_update_stats_on, d.is_auto_update_stats_async_on,
       d.snapshot_isolation_state_desc, d.is_read_committed_snapshot_on, d.page_verify_option_desc, d.is_broker_enabled, d.is_trustworthy_on,
       d.is_db_chaining_on, d.is_encrypted, d.containment_desc, d.is_query_store_on, d.delayed_durability_desc, d.target_recovery_time_in_seconds,
       d.is_fulltext_enabled, d.is_cdc_enabled, d.is_published, d.is_subscribed, d.is_ansi_nulls_on, d.is_ansi_padding_on, d.is_ansi_warnings_on,
       d.is_arithabort_on, d.is_quoted_identifier_on, d.is_recursive_triggers_on, d.is_parameterization_forced,
       d.is_memory_optimized_elevate_to_snapshot_on, {adrColumn} AS is_adr_on
FROM sys.databases d ORDER BY d.name
""", r =>
            {
                var db = new DatabaseSummaryInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    Owner = Db.Str(r, "owner"),
                    Collation = Db.Str(r, "collation_name"),
                    CompatibilityLevel = Db.Int(r, "compatibility_level"),
                    RecoveryModel = Db.Str(r, "recovery_model_desc"),
                    State = Db.Str(r, "state_desc"),
                    UserAccess = Db.Str(r, "user_access_desc"),
                    IsReadOnly = Db.Bool(r, "is_read_only"),
                    IsAutoCloseOn = Db.Bool(r, "is_auto_close_on"),
                    IsAutoShrinkOn = Db.Bool(r, "is_auto_shrink_on"),
                    IsAutoCreateStatsOn = Db.Bool(r, "is_auto_create_stats_on"),
                    IsAutoUpdateStatsOn = Db.Bool(r, "is_auto_update_stats_on"),
                    IsAutoUpdateStatsAsyncOn = Db.Bool(r, "is_auto_update_stats_async_on"),
                    SnapshotIsolationState = Db.Str(r, "snapshot_isolation_state_desc"),
                    IsReadCommittedSnapshotOn = Db.Bool(r, "is_read_committed_snapshot_on"),
                    PageVerifyOption = Db.Str(r, "page_verify_option_desc"),
                    IsBrokerEnabled = Db.Bool(r, "is_broker_enabled"),
                    IsTrustworthyOn = Db.Bool(r, "is_trustworthy_on"),
                    IsDbChainingOn = Db.Bool(r, "is_db_chaining_on"),
                    IsEncrypted = Db.Bool(r, "is_encrypted"),
                    Containment = Db.Str(r, "containment_desc"),
                    IsQueryStoreOn = Db.Bool(r, "is_query_store_on"),
                    DelayedDurability = Db.Str(r, "delayed_durability_desc"),
                    TargetRecoveryTimeSeconds = Db.Int(r, "target_recovery_time_in_seconds"),
                    IsFullTextEnabled = Db.Bool(r, "is_fulltext_enabled"),
                    IsCdcEnabled = Db.Bool(r, "is_cdc_enabled"),
                    IsPublished = Db.Bool(r, "is_published"),
                    IsSubscribed = Db.Bool(r, "is_subscribed"),
                    IsAnsiNullsOn = Db.Bool(r, "is_ansi_nulls_on"),
                    IsAnsiPaddingOn = Db.Bool(r, "is_ansi_padding_on"),
                    IsAnsiWarningsOn = Db.Bool(r, "is_ansi_warnings_on"),
                    IsArithabortOn = Db.Bool(r, "is_arithabort_on"),
                    IsQuotedIdentifierOn = Db.Bool(r, "is_quoted_identifier_on"),
                    IsRecursiveTriggersOn = Db.Bool(r, "is_recursive_triggers_on"),
                    IsParameterizationForced = Db.Bool(r, "is_parameterization_forced"),
                    IsMemoryOptimizedElevateToSnapshotOn = Db.Bool(r, "is_memory_optimized_elevate_to_snapshot_on"),
                    IsAcceleratedDatabaseRecoveryOn = Db.Bool(r, "is_adr_on"),
                };
                // As with logins, the dictionary and Databases hold the same object, so files and
                // scoped configurations added later appear on the listed database.
                byName[db.Name] = db;
                info.Databases.Add(db);
            }, ct).ConfigureAwait(false);

            // size and max_size count 8 KB pages and are converted to bigint before multiplying;
            // 1280 pages give 1280 * 8 / 1024 = 10 MB, and a max_size of -1 or 268435456 is
            // reported as -1.
            await Db.ReadAsync(conn, """
SELECT DB_NAME(mf.database_id) AS db, mf.name, mf.type_desc, mf.data_space_id, mf.physical_name,
       CONVERT(bigint, mf.size) * 8 / 1024 AS size_mb,
       CASE WHEN mf.max_size IN (-1, 268435456) THEN -1 ELSE CONVERT(bigint, mf.max_size) * 8 / 1024 END AS max_size_mb,
       mf.is_percent_growth, mf.growth
FROM sys.master_files mf ORDER BY mf.database_id, mf.file_id
""", r =>
            {
                // Files whose database name does not match a database read above are skipped.
                if (!byName.TryGetValue(Db.StrOrEmpty(r, "db"), out var db))
                    return;
                // growth 0 becomes "none", a percent growth of 10 becomes "10%", and a page growth
                // of 8192 becomes 8192 * 8 / 1024 = "64 MB"; data_space_id 0 gives a null
                // FileGroup, 1 gives "PRIMARY", and 3 gives "data_space 3".
                var growth = Db.Long(r, "growth");
                db.Files.Add(new DatabaseFileInfo
                {
                    LogicalName = Db.StrOrEmpty(r, "name"),
                    Type = Db.Str(r, "type_desc"),
                    FileGroup = Db.Int(r, "data_space_id") switch { 0 => null, 1 => "PRIMARY", var g => $"data_space {g}" },
                    PhysicalName = Db.Str(r, "physical_name"),
                    SizeMb = Db.Long(r, "size_mb"),
                    MaxSizeMb = Db.Long(r, "max_size_mb"),
                    Growth = growth == 0 ? "none" : Db.Bool(r, "is_percent_growth") ? $"{growth}%" : $"{growth * 8 / 1024} MB",
                });
            }, ct).ConfigureAwait(false);

            // sys.database_scoped_configurations is per database: read separately for each online user database
            if (major >= 13)
                foreach (var db in info.Databases.Where(d => d.State == "ONLINE" && !d.IsSystemDatabase))
                {
                    // The try sits inside the loop, so one database that cannot be read records
                    // its own warning and the loop moves on to the next; only databases that are
                    // ONLINE and whose IsSystemDatabase is false are visited, and only when major
                    // is at least 13.
                    try
                    {
                        // The name is bracketed with every ] doubled, so a database named a]b
                        // becomes [a]]b] and forms a valid three-part name.
                        var qualified = $"[{db.Name.Replace("]", "]]")}]";
                        await Db.ReadAsync(conn, $"""
SELECT name, CONVERT(nvarchar(200), value) AS value, CONVERT(nvarchar(200), value_for_secondary) AS secondary
FROM {qualified}.sys.database_scoped_configurations ORDER BY name
""", r =>
                        {
                            // Each setting becomes one line of text, e.g. MAXDOP with value 0 and
                            // secondary 4 gives "MAXDOP = 0 (secondary 4)", and the suffix is left
                            // off when the secondary value is null.
                            var secondary = Db.Str(r, "secondary");
                            db.ScopedConfigurations.Add(Db.Str(r, "name") + " = " + Db.Str(r, "value") + (secondary is null ? "" : $" (secondary {secondary})"));
                        }, ct).ConfigureAwait(false);
                    }
                    catch (SqlException ex)
                    {
                        // Errors other than SqlException are not caught here and end the whole
                        // databases section through Section.
                        info.Warnings.Add($"Scoped configurations of database '{db.Name}' could not be read: {ex.Message}");
                    }
                }
        }).ConfigureAwait(false);

        await Section(info, "backup devices", async () =>
        {
            // Backup devices are read in name order, each with its name, type and physical name.
            await Db.ReadAsync(conn, "SELECT name, type_desc, physical_name FROM sys.backup_devices ORDER BY name", r =>
                info.BackupDevices.Add(new BackupDeviceInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    Type = Db.Str(r, "type_desc"),
                    PhysicalName = Db.Str(r, "physical_name"),
                }), ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        progress?.Report("Reading SQL Server Agent");
        // The Agent helper is not wrapped in Section at this level; it handles its own failures
        // and decides whether its later parts run.
        await ExtractAgentAsync(conn, info, ct).ConfigureAwait(false);

        progress?.Report("Reading Database Mail");
        await ExtractMailAsync(conn, info, ct).ConfigureAwait(false);

        progress?.Report("Reading Resource Governor");
        // major is passed on because the Resource Governor queries depend on whether external
        // pools exist.
        await ExtractResourceGovernorAsync(conn, info, major, ct).ConfigureAwait(false);

        progress?.Report("Reading Extended Events");
        await ExtractExtendedEventsAsync(conn, info, ct).ConfigureAwait(false);

        // The timestamp is taken after every section has run, so it marks the end of extraction,
        // not its start.
        info.ExtractedAtUtc = DateTime.UtcNow;
        return info;
    }

    /// <summary>
    /// The job query and the step and schedule queries share one try, which acts as a gate: if any
    /// of them throws SqlException or InvalidOperationException, AgentAvailable ends false, even if
    /// the job list was already read, and alerts, operators, proxies and properties are never
    /// attempted; once past the gate, those four run as separate sections.
    /// </summary>
    private static async Task ExtractAgentAsync(SqlConnection conn, ServerInfo info, CancellationToken ct)
    {
        try
        {
            // Jobs are keyed by job_id because sysjobsteps and sysjobschedules reference jobs only
            // by that id.
            var jobsById = new Dictionary<Guid, AgentJobInfo>();
            await Db.ReadAsync(conn, """
SELECT j.job_id, j.name, j.enabled, j.description, c.name AS category, SUSER_SNAME(j.owner_sid) AS owner, j.start_step_id,
       o.name AS notify_email_operator, j.notify_level_email, j.notify_level_eventlog, j.delete_level
FROM msdb.dbo.sysjobs j
LEFT JOIN msdb.dbo.syscategories c ON c.category_id = j.category_id
LEFT JOIN msdb.dbo.sysoperators o ON o.id = j.notify_email_operator_id
ORDER BY j.name
""", r =>
            {
                var job = new AgentJobInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    IsEnabled = Db.Bool(r, "enabled"),
                    Description = Db.Str(r, "description"),
                    Category = Db.Str(r, "category"),
                    Owner = Db.Str(r, "owner"),
                    StartStepId = Db.Int(r, "start_step_id"),
                    NotifyEmailOperator = Db.Str(r, "notify_email_operator"),
                    NotifyLevelEmail = NotifyLevel(Db.Int(r, "notify_level_email")),
                    NotifyLevelEventLog = NotifyLevel(Db.Int(r, "notify_level_eventlog")),
                    DeleteLevel = NotifyLevel(Db.Int(r, "delete_level")),
                };
                // job_id is cast straight from the row value to Guid, matching the
                // uniqueidentifier column.
                jobsById[(Guid)r["job_id"]] = job;
                info.AgentJobs.Add(job);
            }, ct).ConfigureAwait(false);
            // AgentAvailable is set only after the job list was read successfully; the catch below
            // sets it back to false if steps or schedules fail.
            info.AgentAvailable = true;

            await Db.ReadAsync(conn, """
SELECT s.job_id, s.step_id, s.step_name, s.subsystem, s.command, s.database_name, s.on_success_action, s.on_success_step_id,
       s.on_fail_action, s.on_fail_step_id, s.retry_attempts, s.retry_interval, p.name AS proxy_name, s.output_file_name
FROM msdb.dbo.sysjobsteps s LEFT JOIN msdb.dbo.sysproxies p ON p.proxy_id = s.proxy_id
ORDER BY s.job_id, s.step_id
""", r =>
            {
                // Steps of an unknown job are skipped; the ORDER BY on job_id and step_id keeps
                // each job's Steps list in step order.
                if (!jobsById.TryGetValue((Guid)r["job_id"], out var job))
                    return;
                job.Steps.Add(new AgentJobStepInfo
                {
                    StepId = Db.Int(r, "step_id"),
                    Name = Db.StrOrEmpty(r, "step_name"),
                    Subsystem = Db.Str(r, "subsystem"),
                    Command = Db.Str(r, "command"),
                    DatabaseName = Db.Str(r, "database_name"),
                    OnSuccessAction = StepAction(Db.Int(r, "on_success_action")),
                    OnSuccessStepId = Db.Int(r, "on_success_step_id"),
                    OnFailAction = StepAction(Db.Int(r, "on_fail_action")),
                    OnFailStepId = Db.Int(r, "on_fail_step_id"),
                    RetryAttempts = Db.Int(r, "retry_attempts"),
                    RetryIntervalMinutes = Db.Int(r, "retry_interval"),
                    ProxyName = Db.Str(r, "proxy_name"),
                    OutputFileName = Db.Str(r, "output_file_name"),
                });
            }, ct).ConfigureAwait(false);

            // A schedule shared by several jobs yields one row per job and is added to each; dates
            // and times are kept as the integers msdb stores.
            await Db.ReadAsync(conn, """
SELECT js.job_id, sc.name, sc.enabled, sc.freq_type, sc.freq_interval, sc.freq_subday_type, sc.freq_subday_interval, sc.freq_relative_interval,
       sc.freq_recurrence_factor, sc.active_start_date, sc.active_end_date, sc.active_start_time, sc.active_end_time
FROM msdb.dbo.sysjobschedules js JOIN msdb.dbo.sysschedules sc ON sc.schedule_id = js.schedule_id
ORDER BY sc.name
""", r =>
            {
                // Schedule rows for a job that was not read above are skipped.
                if (!jobsById.TryGetValue((Guid)r["job_id"], out var job))
                    return;
                job.Schedules.Add(new AgentJobScheduleInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    IsEnabled = Db.Bool(r, "enabled"),
                    FrequencyType = Db.Int(r, "freq_type"),
                    FrequencyInterval = Db.Int(r, "freq_interval"),
                    SubdayType = Db.Int(r, "freq_subday_type"),
                    SubdayInterval = Db.Int(r, "freq_subday_interval"),
                    RelativeInterval = Db.Int(r, "freq_relative_interval"),
                    RecurrenceFactor = Db.Int(r, "freq_recurrence_factor"),
                    ActiveStartDate = Db.Int(r, "active_start_date"),
                    ActiveEndDate = Db.Int(r, "active_end_date"),
                    ActiveStartTime = Db.Int(r, "active_start_time"),
                    ActiveEndTime = Db.Int(r, "active_end_time"),
                });
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException)
        {
            // Agent not running or not available (Express, missing permission): the other Agent sections are skipped
            info.AgentAvailable = false;
            // The message is prefixed here directly, since this failure bypasses Section.
            info.Warnings.Add("SQL Server Agent jobs could not be read: " + ex.Message);
            // Returning here is what skips the remaining Agent sections.
            return;
        }

        await Section(info, "agent alerts", async () =>
        {
            // Alerts are keyed by name because the notification query below reports each alert by
            // name.
            var byName = new Dictionary<string, AgentAlertInfo>(StringComparer.OrdinalIgnoreCase);
            await Db.ReadAsync(conn, """
SELECT a.name, a.enabled, a.message_id, a.severity, a.database_name, a.event_description_keyword, a.performance_condition, j.name AS job_name,
       a.delay_between_responses, a.include_event_description, c.name AS category
FROM msdb.dbo.sysalerts a
LEFT JOIN msdb.dbo.sysjobs j ON j.job_id = a.job_id
LEFT JOIN msdb.dbo.syscategories c ON c.category_id = a.category_id
ORDER BY a.name
""", r =>
            {
                var alert = new AgentAlertInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    IsEnabled = Db.Bool(r, "enabled"),
                    MessageId = Db.Int(r, "message_id"),
                    Severity = Db.Int(r, "severity"),
                    DatabaseName = Db.Str(r, "database_name"),
                    EventDescriptionKeyword = Db.Str(r, "event_description_keyword"),
                    PerformanceCondition = Db.Str(r, "performance_condition"),
                    JobName = Db.Str(r, "job_name"),
                    DelayBetweenResponsesSeconds = Db.Int(r, "delay_between_responses"),
                    IncludeEventDescription = Db.Int(r, "include_event_description") != 0,
                    Category = Db.Str(r, "category"),
                };
                byName[alert.Name] = alert;
                info.AgentAlerts.Add(alert);
            }, ct).ConfigureAwait(false);

            await Db.ReadAsync(conn, """
SELECT a.name AS alert_name, o.name AS operator_name, n.notification_method
FROM msdb.dbo.sysnotifications n
JOIN msdb.dbo.sysalerts a ON a.id = n.alert_id
JOIN msdb.dbo.sysoperators o ON o.id = n.operator_id
""", r =>
            {
                // Notifications whose alert was not read above are skipped.
                if (!byName.TryGetValue(Db.StrOrEmpty(r, "alert_name"), out var alert))
                    return;
                // notification_method is a bit mask: 1 adds email, 2 adds pager, 4 adds net send,
                // so 3 for operator ops gives "ops (email/pager)" and 0 gives "ops ()".
                var method = Db.Int(r, "notification_method");
                var via = new List<string>();
                if ((method & 1) != 0) via.Add("email");
                if ((method & 2) != 0) via.Add("pager");
                if ((method & 4) != 0) via.Add("net send");
                alert.NotifiedOperators.Add($"{Db.Str(r, "operator_name")} ({string.Join("/", via)})");
            }, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await Section(info, "agent operators", async () =>
        {
            await Db.ReadAsync(conn, """
SELECT o.name, o.enabled, o.email_address, o.pager_address, o.weekday_pager_start_time, o.weekday_pager_end_time, o.pager_days, c.name AS category
FROM msdb.dbo.sysoperators o LEFT JOIN msdb.dbo.syscategories c ON c.category_id = o.category_id ORDER BY o.name
""", r => info.AgentOperators.Add(new AgentOperatorInfo
            {
                Name = Db.StrOrEmpty(r, "name"),
                IsEnabled = Db.Bool(r, "enabled"),
                EmailAddress = Db.Str(r, "email_address"),
                PagerAddress = Db.Str(r, "pager_address"),
                WeekdayPagerStartTime = Db.Int(r, "weekday_pager_start_time"),
                WeekdayPagerEndTime = Db.Int(r, "weekday_pager_end_time"),
                PagerDays = Db.Int(r, "pager_days"),
                Category = Db.Str(r, "category"),
            }), ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await Section(info, "agent proxies", async () =>
        {
            // Proxies are keyed by proxy_id, which the subsystem and login queries below use to
            // refer to them.
            var byId = new Dictionary<int, AgentProxyInfo>();
            await Db.ReadAsync(conn, """
SELECT p.proxy_id, p.name, p.enabled, p.description, c.name AS credential_name
FROM msdb.dbo.sysproxies p LEFT JOIN sys.credentials c ON c.credential_id = p.credential_id ORDER BY p.name
""", r =>
            {
                var proxy = new AgentProxyInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    IsEnabled = Db.Bool(r, "enabled"),
                    Description = Db.Str(r, "description"),
                    CredentialName = Db.Str(r, "credential_name"),
                };
                byId[Db.Int(r, "proxy_id")] = proxy;
                info.AgentProxies.Add(proxy);
            }, ct).ConfigureAwait(false);

            // Each subsystem row adds one name to its proxy; rows for unknown proxy ids are
            // dropped.
            await Db.ReadAsync(conn, "SELECT ps.proxy_id, s.subsystem FROM msdb.dbo.sysproxysubsystem ps JOIN msdb.dbo.syssubsystems s ON s.subsystem_id = ps.subsystem_id", r =>
            {
                if (byId.TryGetValue(Db.Int(r, "proxy_id"), out var proxy))
                    proxy.Subsystems.Add(Db.StrOrEmpty(r, "subsystem"));
            }, ct).ConfigureAwait(false);

            // When the login's sid matches no server principal, the name falls back to the flags
            // value as text, e.g. "flags=2".
            await Db.ReadAsync(conn, """
SELECT pl.proxy_id, COALESCE(sp.name, 'flags=' + CONVERT(varchar(10), pl.flags)) AS principal_name
FROM msdb.dbo.sysproxylogin pl LEFT JOIN sys.server_principals sp ON sp.sid = pl.sid
""", r =>
            {
                if (byId.TryGetValue(Db.Int(r, "proxy_id"), out var proxy))
                    proxy.Principals.Add(Db.StrOrEmpty(r, "principal_name"));
            }, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        await Section(info, "agent properties", async () =>
        {
            // Every column of the procedure's result is stored under its own name, except the four
            // named columns, which are never stored.
            await Db.ReadAsync(conn, "EXEC msdb.dbo.sp_get_sqlagent_properties", r =>
            {
                for (var i = 0; i < r.FieldCount; i++)
                {
                    var name = r.GetName(i);
                    if (name is "cmdexec_account" or "startup_account" or "msx_server_name" or "local_host_server")
                        continue;
                    info.AgentProperties[name] = Db.Str(r, name);
                }
            }, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Mail accounts, profiles, profile links, principal links and settings all run inside one
    /// section, so a failure in any query ends the rest of the mail reads with a single warning.
    /// </summary>
    private static async Task ExtractMailAsync(SqlConnection conn, ServerInfo info, CancellationToken ct)
    {
        await Section(info, "Database Mail", async () =>
        {
            // The left join to sysmail_server yields one account entry per mail server row, and an
            // account with no server row gets null server fields.
            await Db.ReadAsync(conn, """
SELECT a.name, a.description, a.email_address, a.display_name, a.replyto_address, s.servername, s.servertype, s.port, s.enable_ssl,
       s.use_default_credentials, s.username
FROM msdb.dbo.sysmail_account a LEFT JOIN msdb.dbo.sysmail_server s ON s.account_id = a.account_id ORDER BY a.name
""", r => info.MailAccounts.Add(new MailAccountInfo
            {
                Name = Db.StrOrEmpty(r, "name"),
                Description = Db.Str(r, "description"),
                EmailAddress = Db.Str(r, "email_address"),
                DisplayName = Db.Str(r, "display_name"),
                ReplyTo = Db.Str(r, "replyto_address"),
                ServerName = Db.Str(r, "servername"),
                ServerType = Db.Str(r, "servertype"),
                Port = Db.Int(r, "port"),
                UseSsl = Db.Bool(r, "enable_ssl"),
                UseDefaultCredentials = Db.Bool(r, "use_default_credentials"),
                UserName = Db.Str(r, "username"),
            }), ct).ConfigureAwait(false);

            // Profiles are keyed by name because the two link queries below report profiles by
            // name.
            var profiles = new Dictionary<string, MailProfileInfo>(StringComparer.OrdinalIgnoreCase);
            await Db.ReadAsync(conn, "SELECT name, description FROM msdb.dbo.sysmail_profile ORDER BY name", r =>
            {
                var profile = new MailProfileInfo { Name = Db.StrOrEmpty(r, "name"), Description = Db.Str(r, "description") };
                profiles[profile.Name] = profile;
                info.MailProfiles.Add(profile);
            }, ct).ConfigureAwait(false);

            // Accounts are ordered by profile_id and sequence_number, so each profile's Accounts
            // list follows its sequence numbers.
            await Db.ReadAsync(conn, """
SELECT p.name AS profile_name, a.name AS account_name
FROM msdb.dbo.sysmail_profileaccount pa
JOIN msdb.dbo.sysmail_profile p ON p.profile_id = pa.profile_id
JOIN msdb.dbo.sysmail_account a ON a.account_id = pa.account_id
ORDER BY pa.profile_id, pa.sequence_number
""", r =>
            {
                if (profiles.TryGetValue(Db.StrOrEmpty(r, "profile_name"), out var profile))
                    profile.Accounts.Add(Db.StrOrEmpty(r, "account_name"));
            }, ct).ConfigureAwait(false);

            // principal_name is the msdb database principal matched by sid, else 'public' when the
            // sid is 0x00, else the sid as hex text from CONVERT style 1.
            await Db.ReadAsync(conn, """
SELECT p.name AS profile_name, pp.is_default,
       COALESCE(dp.name, CASE WHEN pp.principal_sid = 0x00 THEN 'public' END, CONVERT(nvarchar(100), pp.principal_sid, 1)) AS principal_name
FROM msdb.dbo.sysmail_principalprofile pp
JOIN msdb.dbo.sysmail_profile p ON p.profile_id = pp.profile_id
LEFT JOIN msdb.sys.database_principals dp ON dp.sid = pp.principal_sid
""", r =>
            {
                if (profiles.TryGetValue(Db.StrOrEmpty(r, "profile_name"), out var profile))
                    profile.Principals.Add(Db.Bool(r, "is_default") ? Db.Str(r, "principal_name") + " (default)" : Db.StrOrEmpty(r, "principal_name"));
            }, ct).ConfigureAwait(false);

            // Mail settings are stored by parameter name; a repeated name would keep the last
            // value.
            await Db.ReadAsync(conn, "SELECT paramname, paramvalue FROM msdb.dbo.sysmail_configuration", r =>
                info.MailSettings[Db.StrOrEmpty(r, "paramname")] = Db.Str(r, "paramvalue"), ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The configuration row, the pools and the workload groups are read in one section, and the
    /// reconfiguration flag in a second silent one, so that flag can fail on its own without a
    /// warning.
    /// </summary>
    private static async Task ExtractResourceGovernorAsync(SqlConnection conn, ServerInfo info, int major, CancellationToken ct)
    {
        await Section(info, "Resource Governor", async () =>
        {
            // The classifier is resolved in master as schema.name, and is null when
            // classifier_function_id is null.
            await Db.ReadAsync(conn, """
SELECT c.is_enabled, c.max_outstanding_io_per_volume,
       CASE WHEN c.classifier_function_id IS NULL THEN NULL ELSE OBJECT_SCHEMA_NAME(c.classifier_function_id, DB_ID('master')) + '.' + OBJECT_NAME(c.classifier_function_id, DB_ID('master')) END AS classifier
FROM sys.resource_governor_configuration c
""", r => info.ResourceGovernor = new ResourceGovernorInfo
            {
                IsEnabled = Db.Bool(r, "is_enabled"),
                MaxOutstandingIoPerVolume = Db.Int(r, "max_outstanding_io_per_volume"),
                ClassifierFunction = Db.Str(r, "classifier"),
            }, ct).ConfigureAwait(false);

            // Pool limits are read as integers in name order into ResourcePools.
            await Db.ReadAsync(conn, """
SELECT name, min_cpu_percent, max_cpu_percent, cap_cpu_percent, min_memory_percent, max_memory_percent, min_iops_per_volume, max_iops_per_volume
FROM sys.resource_governor_resource_pools ORDER BY name
""", r => info.ResourcePools.Add(new ResourcePoolInfo
            {
                Name = Db.StrOrEmpty(r, "name"),
                MinCpuPercent = Db.Int(r, "min_cpu_percent"),
                MaxCpuPercent = Db.Int(r, "max_cpu_percent"),
                CapCpuPercent = Db.Int(r, "cap_cpu_percent"),
                MinMemoryPercent = Db.Int(r, "min_memory_percent"),
                MaxMemoryPercent = Db.Int(r, "max_memory_percent"),
                MinIopsPerVolume = Db.Int(r, "min_iops_per_volume"),
                MaxIopsPerVolume = Db.Int(r, "max_iops_per_volume"),
            }), ct).ConfigureAwait(false);

            var external = major >= 13;   // external resource pools (~R Services) only from SQL Server 2016
            // External pools go into the same ResourcePools list marked IsExternal, and fields the
            // query does not read keep their defaults.
            if (external)
                await Db.ReadAsync(conn, "SELECT name, max_cpu_percent, max_memory_percent, max_processes FROM sys.resource_governor_external_resource_pools ORDER BY name", r =>
                    info.ResourcePools.Add(new ResourcePoolInfo
                    {
                        Name = Db.StrOrEmpty(r, "name"),
                        IsExternal = true,
                        MaxCpuPercent = Db.Int(r, "max_cpu_percent"),
                        MaxMemoryPercent = Db.Int(r, "max_memory_percent"),
                        MaxProcesses = Db.IntOrNull(r, "max_processes"),
                    }), ct).ConfigureAwait(false);

            // The join and the selected column are chosen together, so the query never names the
            // external pool view on versions without it; there external_pool_name is the constant
            // NULL.
            var join = external ? "LEFT JOIN sys.resource_governor_external_resource_pools ep ON ep.external_pool_id = g.external_pool_id" : "";
            var externalName = external ? "ep.name" : "NULL";
            // The join text is spliced in before ORDER BY; the inner join to resource pools drops
            // any group whose pool_id has no pool row.
            await Db.ReadAsync(conn, $"""
SELECT g.name, p.name AS pool_name, {externalName} AS external_pool_name, g.importance, g.request_max_memory_grant_percent, g.request_max_cpu_time_sec,
       g.request_memory_grant_timeout_sec, g.max_dop, g.group_max_requests
FROM sys.resource_governor_workload_groups g
JOIN sys.resource_governor_resource_pools p ON p.pool_id = g.pool_id
{join}
ORDER BY g.name
""", r => info.WorkloadGroups.Add(new WorkloadGroupInfo
            {
                Name = Db.StrOrEmpty(r, "name"),
                PoolName = Db.Str(r, "pool_name"),
                ExternalPoolName = Db.Str(r, "external_pool_name"),
                Importance = Db.Str(r, "importance"),
                RequestMaxMemoryGrantPercent = Db.Int(r, "request_max_memory_grant_percent"),
                RequestMaxCpuTimeSec = Db.Int(r, "request_max_cpu_time_sec"),
                RequestMemoryGrantTimeoutSec = Db.Int(r, "request_memory_grant_timeout_sec"),
                MaxDop = Db.Int(r, "max_dop"),
                GroupMaxRequests = Db.Int(r, "group_max_requests"),
            }), ct).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // The pending flag is read in its own silent section, so a server without this DMV loses
        // only this flag.
        await Section(info, "Resource Governor state", async () =>
        {
            // is_reconfiguration_pending is converted to int in the query so it is read as an int
            // and compared with 0.
            var pending = await Db.ScalarAsync<int>(conn, "SELECT CONVERT(int, is_reconfiguration_pending) FROM sys.dm_resource_governor_configuration", ct).ConfigureAwait(false);
            // The flag is applied only if the configuration row was read above; otherwise it is
            // discarded.
            if (info.ResourceGovernor is not null) info.ResourceGovernor.IsReconfigurationPending = pending != 0;
        }, silent: true).ConfigureAwait(false);
    }

    private static async Task ExtractExtendedEventsAsync(SqlConnection conn, ServerInfo info, CancellationToken ct)
    {
        await Section(info, "Extended Events sessions", async () =>
        {
            // Sessions are keyed by event_session_id, which the event and target queries use to
            // refer to them.
            var byId = new Dictionary<int, ExtendedEventSessionInfo>();
            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Running sessions are read first and only SqlException is tolerated, so a failure
            // here leaves the set empty and every session reported as not running.
            try
            {
                await Db.ReadAsync(conn, "SELECT name FROM sys.dm_xe_sessions", r => running.Add(Db.StrOrEmpty(r, "name")), ct).ConfigureAwait(false);
            }
            catch (SqlException)
            {
                // the running state cannot be read: no session is reported as running
            }

            // Session definitions come from sys.server_event_sessions, so sessions that are
            // defined but stopped are listed as well.
            await Db.ReadAsync(conn, """
SELECT event_session_id, name, startup_state, event_retention_mode_desc, max_memory, max_dispatch_latency, max_event_size,
       memory_partition_mode_desc, track_causality
FROM sys.server_event_sessions ORDER BY name
""", r =>
            {
                // IsRunning is true when the session name appears in the running set, compared
                // case-insensitively; StartupState is written as ON or OFF.
                var session = new ExtendedEventSessionInfo
                {
                    Name = Db.StrOrEmpty(r, "name"),
                    StartupState = Db.Bool(r, "startup_state") ? "ON" : "OFF",
                    IsRunning = running.Contains(Db.StrOrEmpty(r, "name")),
                    EventRetentionMode = Db.Str(r, "event_retention_mode_desc"),
                    MaxMemoryKb = Db.Int(r, "max_memory"),
                    MaxDispatchLatencySeconds = Db.Int(r, "max_dispatch_latency"),
                    MaxEventSizeKb = Db.Int(r, "max_event_size"),
                    MemoryPartitionMode = Db.Str(r, "memory_partition_mode_desc"),
                    TrackCausality = Db.Bool(r, "track_causality"),
                };
                byId[Db.Int(r, "event_session_id")] = session;
                info.ExtendedEventSessions.Add(session);
            }, ct).ConfigureAwait(false);

            // Each event is stored as package and name joined by a dot, e.g.
            // "sqlserver.sql_batch_completed".
            await Db.ReadAsync(conn, "SELECT event_session_id, package + '.' + name AS ev FROM sys.server_event_session_events ORDER BY event_session_id, name", r =>
            {
                if (byId.TryGetValue(Db.Int(r, "event_session_id"), out var session))
                    session.Events.Add(Db.StrOrEmpty(r, "ev"));
            }, ct).ConfigureAwait(false);

            // Targets use the same package.name form, e.g. "package0.event_file"; rows for unknown
            // session ids are dropped.
            await Db.ReadAsync(conn, "SELECT event_session_id, package + '.' + name AS tg FROM sys.server_event_session_targets ORDER BY event_session_id, name", r =>
            {
                if (byId.TryGetValue(Db.Int(r, "event_session_id"), out var session))
                    session.Targets.Add(Db.StrOrEmpty(r, "tg"));
            }, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one section of the extraction. <see cref="SqlException"/> and <see cref="InvalidOperationException"/> (missing
    /// permission, unavailable feature) are written to <see cref="ServerInfo.Warnings"/> and the extraction goes on;
    /// for <paramref name="silent"/> sections (narrower availability) the error is not written.
    /// </summary>
    private static async Task Section(ServerInfo info, string name, Func<Task> action, bool silent = false)
    {
        // Exceptions of other types, including cancellation, are not caught here and propagate out
        // of ExtractAsync.
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            // The first letter of the section name is uppercased for the message, so "agent
            // alerts" gives "Agent alerts could not be read: " followed by the exception message.
            if (!silent)
                info.Warnings.Add($"{char.ToUpperInvariant(name[0])}{name[1..]} could not be read: {ex.Message}");
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException is handled exactly like SqlException, with the same
            // message form and the same silent rule.
            if (!silent)
                info.Warnings.Add($"{char.ToUpperInvariant(name[0])}{name[1..]} could not be read: {ex.Message}");
        }
    }

    // -- msdb code values as text (unknown values stay numbers) --

    private static string NotifyLevel(int level) => level switch
    {
        0 => "Never",
        1 => "OnSuccess",
        2 => "OnFailure",
        3 => "Always",
        _ => level.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Codes 1 to 4 become names, and any other code stays as its number, so 5 gives "5".
    /// </summary>
    private static string StepAction(int action) => action switch
    {
        1 => "QuitWithSuccess",
        2 => "QuitWithFailure",
        3 => "GoToNextStep",
        4 => "GoToStep",
        _ => action.ToString(CultureInfo.InvariantCulture),
    };
}
