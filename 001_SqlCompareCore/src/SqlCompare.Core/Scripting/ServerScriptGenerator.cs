/*
 * Builds one T-SQL script that moves a target SQL Server instance toward a source instance, using
 * the differences a comparison found between the two. Generate walks the differences one object
 * group at a time, in a fixed order that respects dependencies, and each difference becomes either
 * a commented batch or a manual-step note. Each statement takes its values from the source model,
 * except revokes, which read the target. Target-only objects are dropped only when the options
 * allow drops. Render then wraps the batches, separated by GO, under a header that lists every
 * collected manual step.
 */
using System.Text;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Scripting;

/// <summary>
/// Generates a script that brings the target SQL Server instance in sync with the source
/// instance. Covers server level objects and per database configuration.
/// </summary>
public sealed class ServerScriptGenerator
{
    /// <summary>
    /// Only IncludeDrops is read from these options. It decides whether differences that exist only
    /// on the target produce DROP, REVOKE, delete or member-removal statements. When it is off,
    /// those differences are skipped without any note.
    /// </summary>
    private readonly ScriptOptions _o;

    public ServerScriptGenerator(ScriptOptions? options = null)
    {
        // A null argument falls back to default options, so _o is never null when Generate reads
        // it.
        _o = options ?? new ScriptOptions();
    }

    /// <summary>
    /// Throughout the class, Q is used wherever a name appears as an identifier in the script,
    /// while L is used wherever a value is passed as a string literal to a procedure parameter;
    /// both defer to ObjectScripter.
    /// </summary>
    private static string Q(string s) => ObjectScripter.Q(s);
    private static string L(string s) => ObjectScripter.L(s);
    private static string B(bool b) => b ? "1" : "0";

    /// <summary>
    /// Returns the complete script text. A non-null selection limits the work to the differences
    /// whose SelectionKey it contains, so an empty set yields a script with no batches. Statements
    /// are read from the source model and, for revokes and membership removals, from the target
    /// model.
    /// </summary>
    public string Generate(ServerInfo source, ServerInfo target, ComparisonResult result, ISet<string>? selection = null)
    {
        // Holds the batches in the order they are emitted, which is the order they run in. Later
        // sections rely on earlier ones; for example, logins and roles come before memberships,
        // and jobs come before the alerts that name them.
        var batches = new List<string>();
        // Collects manual-step notes from every section. The same note may be added more than
        // once, and Render removes the duplicates.
        var todos = new List<string>();

        // Of is a lazy query over result.Differences, so every section that calls it scans the
        // full list again. It keeps only the requested object type that also passes the optional
        // selection filter.
        IEnumerable<ObjectDifference> Of(ObjectType type) => result.Differences
            .Where(d => d.Type == type && (selection == null || selection.Contains(SyncScriptGenerator.SelectionKey(d))));

        // Each batch is a single "-- comment" line followed by the SQL, with trailing whitespace
        // and newlines trimmed so that the GO Render appends sits on the very next line. For
        // example, Add("Drop login x", "DROP LOGIN x;\n") stores "-- Drop login x\nDROP LOGIN x;".
        void Add(string comment, string sql) => batches.Add("-- " + comment + "\n" + sql.TrimEnd());
        void Todo(string text) => todos.Add(text);

        // --- Server configuration (sp_configure) ---------------------------------

        var configChanges = Of(ObjectType.Configuration)
            .Where(d => d.Kind != DifferenceKind.OnlyInTarget)
            .Select(d => source.Configurations.First(c => c.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // configChanges skips target-only settings, because the source has no value to apply for
        // them. For every other setting it takes the value from source.Configurations, and First
        // throws if the source holds no setting of that name. When nothing remains, no
        // configuration batch is written at all.
        if (configChanges.Count > 0)
        {
            var cfgSb = new StringBuilder();
            // Advanced settings can only be set while 'show advanced options' is on, so it is
            // switched on once for the whole batch if any changed setting is advanced. It is not
            // switched back off afterwards.
            if (configChanges.Any(c => c.IsAdvanced))
                cfgSb.AppendLine("EXEC sys.sp_configure N'show advanced options', 1;\nRECONFIGURE;");
            // Settings are ordered by name so the output is stable. A single quote in a name is
            // doubled to keep the literal intact, and the value is written unquoted, exactly as
            // the model holds it.
            foreach (var c in configChanges.OrderBy(c => c.Name))
                cfgSb.AppendLine($"EXEC sys.sp_configure N'{c.Name.Replace("'", "''")}', {c.Value};");
            // One RECONFIGURE applies every sp_configure call above it.
            cfgSb.AppendLine("RECONFIGURE;");
            // The restart note is written when at least one setting is not dynamic, because
            // RECONFIGURE alone does not apply such a setting.
            if (configChanges.Any(c => !c.IsDynamic))
                cfgSb.AppendLine("-- NOTE: at least one of these settings requires a SQL Server restart to take effect.");
            Add("Server configuration (sp_configure)", cfgSb.ToString());
        }

        // --- Trace flags ----------------------------------------------------------

        foreach (var d in Of(ObjectType.TraceFlag))
        {
            // A trace flag difference carries the flag number as text. int.Parse with the
            // invariant culture throws if the name is not a plain integer.
            var flag = int.Parse(d.Name, System.Globalization.CultureInfo.InvariantCulture);
            var tf = source.TraceFlags.FirstOrDefault(t => t.Flag == flag);
            // For a flag enabled only on the target, the flag is turned off globally (the -1
            // argument) when drops are allowed. A note in the script points out that a -T startup
            // parameter would turn it on again at restart.
            if (d.Kind == DifferenceKind.OnlyInTarget)
            {
                if (_o.IncludeDrops)
                    Add($"Trace flag {flag} is not enabled on the source",
                        $"DBCC TRACEOFF ({flag}, -1);\n-- Also remove -T{flag} from the startup parameters if present.");
                continue;
            }
            // TRACEON is written only when the source has the flag enabled. A flag that the source
            // holds as disabled, or that is missing from the source list, produces nothing here.
            if (tf is { IsEnabled: true })
                Add($"Enable trace flag {flag}", $"DBCC TRACEON ({flag}, -1);\n-- Add -T{flag} to the SQL Server startup parameters to make this permanent.");
        }

        // --- Logins ---------------------------------------------------------------

        // Memberships of logins are added after the server roles are created.
        var memberships = new List<(string Comment, string Sql)>();
        // Logins are handled by difference kind. Role memberships are not written here but queued
        // in memberships, so that they run after the server role section has created any roles
        // they need.
        foreach (var d in Of(ObjectType.Login))
        {
            // The case-insensitive lookup returns null for a target-only login. The OnlyInSource
            // and Different branches check for null and write nothing in that case.
            var login = source.Logins.FirstOrDefault(l => l.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInSource:
                    if (login != null)
                    {
                        Add($"Create login {Q(login.Name)}", ScriptCreateLogin(login, Todo));
                        // The public role is skipped, because every login belongs to it
                        // implicitly. Each other source role becomes a queued ALTER SERVER ROLE
                        // ... ADD MEMBER.
                        foreach (var role in login.ServerRoles.Where(r => r != "public"))
                            memberships.Add(($"Add {Q(login.Name)} to server role {Q(role)}",
                                $"ALTER SERVER ROLE {Q(role)} ADD MEMBER {Q(login.Name)};"));
                    }
                    break;
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Drop login {Q(d.Name)}", $"DROP LOGIN {Q(d.Name)};");
                    break;
                case DifferenceKind.Different:
                    if (login != null)
                    {
                        // Each differing property path maps to one ALTER LOGIN statement built
                        // from the source value. Paths that have no mapping fall into the default
                        // branch.
                        foreach (var detail in d.Details)
                        {
                            switch (detail.Path)
                            {
                                case "IsDisabled":
                                    Add($"{(login.IsDisabled ? "Disable" : "Enable")} login {Q(login.Name)}",
                                        $"ALTER LOGIN {Q(login.Name)} {(login.IsDisabled ? "DISABLE" : "ENABLE")};");
                                    break;
                                case "DefaultDatabase":
                                    Add($"Default database of {Q(login.Name)}",
                                        $"ALTER LOGIN {Q(login.Name)} WITH DEFAULT_DATABASE = {Q(login.DefaultDatabase ?? "master")};");
                                    break;
                                case "DefaultLanguage":
                                    Add($"Default language of {Q(login.Name)}",
                                        $"ALTER LOGIN {Q(login.Name)} WITH DEFAULT_LANGUAGE = {Q(login.DefaultLanguage ?? "us_english")};");
                                    break;
                                // The when guard means a null source value does not match this
                                // case. The path then reaches the default branch, and since it
                                // does not start with "ServerRole [" it ends up as a manual-step
                                // note. IsExpirationChecked below behaves the same way.
                                case "IsPolicyChecked" when login.IsPolicyChecked != null:
                                    Add($"Password policy of {Q(login.Name)}",
                                        $"ALTER LOGIN {Q(login.Name)} WITH CHECK_POLICY = {(login.IsPolicyChecked.Value ? "ON" : "OFF")};");
                                    break;
                                case "IsExpirationChecked" when login.IsExpirationChecked != null:
                                    Add($"Password expiration of {Q(login.Name)}",
                                        $"ALTER LOGIN {Q(login.Name)} WITH CHECK_EXPIRATION = {(login.IsExpirationChecked.Value ? "ON" : "OFF")};");
                                    break;
                                // Server access is scripted as GRANT or DENY CONNECT SQL,
                                // depending on the source's HasServerAccess.
                                case "HasServerAccess":
                                    Add($"Server access of {Q(login.Name)}",
                                        login.HasServerAccess
                                            ? $"GRANT CONNECT SQL TO {Q(login.Name)};"
                                            : $"DENY CONNECT SQL TO {Q(login.Name)};");
                                    break;
                                default:
                                    if (detail.Path.StartsWith("ServerRole [", StringComparison.Ordinal))
                                    {
                                        // The role name is the text between "ServerRole [" and the
                                        // final character. For "ServerRole [sysadmin]", the slice
                                        // runs from index 12 up to the closing bracket and gives
                                        // "sysadmin".
                                        var role = detail.Path["ServerRole [".Length..^1];
                                        // A membership found only on the source is queued to run
                                        // after the roles. Any other detail kind is treated as a
                                        // membership to remove. The removal is written
                                        // immediately, and only when drops are allowed.
                                        if (detail.Kind == DifferenceKind.OnlyInSource)
                                            memberships.Add(($"Add {Q(login.Name)} to server role {Q(role)}",
                                                $"ALTER SERVER ROLE {Q(role)} ADD MEMBER {Q(login.Name)};"));
                                        else if (_o.IncludeDrops)
                                            Add($"Remove {Q(login.Name)} from server role {Q(role)}",
                                                $"ALTER SERVER ROLE {Q(role)} DROP MEMBER {Q(login.Name)};");
                                    }
                                    else
                                    {
                                        // Any property without a mapping becomes a note that
                                        // carries both the source value and the target value.
                                        Todo($"Login {login.Name}: property {detail.Path} differs ({detail.SourceValue} vs {detail.TargetValue}).");
                                    }
                                    break;
                            }
                        }
                    }
                    break;
            }
        }

        // --- Server roles and their members --------------------------------------

        foreach (var d in Of(ObjectType.ServerRole))
        {
            // The role is looked up on both sides. Dropping a role needs the target's IsFixedRole
            // flag, and a differing role needs both member lists to compute additions and
            // removals.
            var sourceRole = source.ServerRoles.FirstOrDefault(r => r.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            var targetRole = target.ServerRoles.FirstOrDefault(r => r.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInSource:
                    if (sourceRole != null)
                    {
                        // The role is created with an AUTHORIZATION clause only when the source
                        // records an owner. Its members are added in the same batch, straight
                        // after the CREATE.
                        var roleSb = new StringBuilder($"CREATE SERVER ROLE {Q(sourceRole.Name)}{(sourceRole.Owner != null ? $" AUTHORIZATION {Q(sourceRole.Owner)}" : "")};");
                        foreach (var member in sourceRole.Members)
                            roleSb.Append($"\nALTER SERVER ROLE {Q(sourceRole.Name)} ADD MEMBER {Q(member)};");
                        Add($"Create server role {Q(sourceRole.Name)}", roleSb.ToString());
                    }
                    break;
                case DifferenceKind.OnlyInTarget:
                    // A fixed role is never dropped, even when drops are allowed.
                    if (_o.IncludeDrops && targetRole != null && !targetRole.IsFixedRole)
                        Add($"Drop server role {Q(targetRole.Name)}", $"DROP SERVER ROLE {Q(targetRole.Name)};");
                    break;
                case DifferenceKind.Different:
                    if (sourceRole != null && targetRole != null)
                    {
                        // Member lists are compared case-insensitively in both directions. With
                        // source {a, b} and target {B, c}, the code adds a to the role and, when
                        // drops are allowed, removes c; b matches B and is left alone.
                        foreach (var member in sourceRole.Members.Where(m => !targetRole.Members.Contains(m, StringComparer.OrdinalIgnoreCase)))
                            Add($"Add {Q(member)} to server role {Q(sourceRole.Name)}",
                                $"ALTER SERVER ROLE {Q(sourceRole.Name)} ADD MEMBER {Q(member)};");
                        if (_o.IncludeDrops)
                            foreach (var member in targetRole.Members.Where(m => !sourceRole.Members.Contains(m, StringComparer.OrdinalIgnoreCase)))
                                Add($"Remove {Q(member)} from server role {Q(sourceRole.Name)}",
                                    $"ALTER SERVER ROLE {Q(sourceRole.Name)} DROP MEMBER {Q(member)};");
                    }
                    break;
            }
        }
        // The queued login memberships are written only now, after the role section. A new login
        // placed in a newly created role therefore runs after both the CREATE LOGIN and the CREATE
        // SERVER ROLE.
        foreach (var (comment, sql) in memberships)
            Add(comment, sql);

        // --- Server level permissions ---------------------------------------------

        // Revokes first: a revoke of a target-only DENY would also remove a new GRANT.
        foreach (var d in Of(ObjectType.ServerPermission).OrderByDescending(d => d.Kind == DifferenceKind.OnlyInTarget))
        {
            // A target-only permission is read from the target, because the revoke needs the
            // target's class, state and grantee. Every other kind is read from the source. The
            // lookup matches the permission's Key against the difference name.
            var perm = (d.Kind == DifferenceKind.OnlyInTarget ? target : source).ServerPermissions
                .FirstOrDefault(p => p.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            // A permission that cannot be found on the chosen side is skipped without a note.
            if (perm == null)
                continue;
            // Server-wide permissions take no ON clause. Logins and endpoints use their T-SQL
            // class names. Any other class is passed through as written, so class X with securable
            // y becomes " ON X::" followed by the quoted y.
            var on = perm.Class switch
            {
                "SERVER" => "",
                "SERVER_PRINCIPAL" => $" ON LOGIN::{Q(perm.Securable)}",
                "ENDPOINT" => $" ON ENDPOINT::{Q(perm.Securable)}",
                _ => $" ON {perm.Class}::{Q(perm.Securable)}"
            };
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInSource:
                    // The source state picks the statement. A DENY stays a DENY,
                    // GRANT_WITH_GRANT_OPTION adds WITH GRANT OPTION, and any other state is
                    // written as a plain GRANT.
                    var sql = perm.State switch
                    {
                        "DENY" => $"DENY {perm.Permission}{on} TO {Q(perm.Grantee)};",
                        "GRANT_WITH_GRANT_OPTION" => $"GRANT {perm.Permission}{on} TO {Q(perm.Grantee)} WITH GRANT OPTION;",
                        _ => $"GRANT {perm.Permission}{on} TO {Q(perm.Grantee)};"
                    };
                    Add($"Server permission for {Q(perm.Grantee)}", sql);
                    break;
                // Every kind other than OnlyInSource arrives here, so a differing permission is
                // only revoked. The revoke uses TO when the entry being removed was a DENY and
                // FROM otherwise, and it is written only when drops are allowed.
                default:
                    if (_o.IncludeDrops)
                        Add($"Revoke server permission from {Q(perm.Grantee)}",
                            $"REVOKE {perm.Permission}{on} {(perm.State == "DENY" ? "TO" : "FROM")} {Q(perm.Grantee)};");
                    break;
            }
        }

        // --- Credentials ------------------------------------------------------------

        foreach (var d in Of(ObjectType.Credential))
        {
            // The credential is looked up on the source by name, without regard to case. A
            // target-only credential leaves it null.
            var cred = source.Credentials.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Drop credential {Q(d.Name)}", $"DROP CREDENTIAL {Q(d.Name)};");
                    break;
                default:
                    // This continue leaves the switch and moves on to the next difference. A
                    // credential that is missing from the source therefore gets neither a note nor
                    // a statement.
                    if (cred == null)
                        continue;
                    // Secrets are not part of the model, so both CREATE and ALTER carry the
                    // placeholder N'<secret>', and a note asks for the real secret to be entered.
                    Todo($"Credential {cred.Name}: the secret must be entered manually.");
                    var verb = d.Kind == DifferenceKind.Different ? "ALTER" : "CREATE";
                    Add($"{verb} credential {Q(cred.Name)}", $"{verb} CREDENTIAL {Q(cred.Name)} WITH IDENTITY = {L(cred.Identity)}, SECRET = N'<secret>';");
                    break;
            }
        }

        // --- Linked servers -----------------------------------------------------------

        foreach (var d in Of(ObjectType.LinkedServer))
        {
            // A linked server is dropped, has its options changed, or is created or re-created,
            // depending on the kind and on which detail paths differ.
            var ls = source.LinkedServers.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Drop linked server {Q(d.Name)}", $"EXEC master.dbo.sp_dropserver @server = {L(d.Name)}, @droplogins = 'droplogins';");
                    break;
                default:
                    if (ls == null)
                        continue;
                    // Options alone can be changed in place; anything structural needs a re-creation.
                    if (d.Kind == DifferenceKind.Different
                        && d.Details.All(x => x.Path is "IsRpcOutEnabled" or "IsDataAccessEnabled" or "UsesRemoteCollation" or "IsCollationCompatible"
                            or "CollationName" or "ConnectTimeout" or "QueryTimeout" or "IsRemoteProcTransactionPromotionEnabled"))
                    {
                        // Only the option paths that differ are passed as the filter. A changed
                        // query timeout alone therefore produces a single sp_serveroption call.
                        Add($"Options of linked server {Q(ls.Name)}", LinkedServerOptions(ls, d.Details.Select(x => x.Path).ToHashSet()));
                        break;
                    }
                    // A differing server is dropped and re-created in the same batch, so every
                    // remote login mapping is scripted again below. A source-only server skips the
                    // drop.
                    var sb = new StringBuilder();
                    if (d.Kind == DifferenceKind.Different)
                        sb.AppendLine($"EXEC master.dbo.sp_dropserver @server = {L(ls.Name)}, @droplogins = 'droplogins';");
                    // A null product name is written as an empty literal.
                    sb.Append($"EXEC master.dbo.sp_addlinkedserver @server = {L(ls.Name)}, @srvproduct = {L(ls.Product ?? "")}");
                    // For the product "SQL Server" SQL Server takes no provider or other property (Msg 15428).
                    if (!string.Equals(ls.Product, "SQL Server", StringComparison.OrdinalIgnoreCase))
                    {
                        if (ls.Provider != null) sb.Append($", @provider = {L(ls.Provider)}");
                        if (ls.DataSource != null) sb.Append($", @datasrc = {L(ls.DataSource)}");
                        if (ls.Location != null) sb.Append($", @location = {L(ls.Location)}");
                        if (ls.ProviderString != null) sb.Append($", @provstr = {L(ls.ProviderString)}");
                        if (ls.Catalog != null) sb.Append($", @catalog = {L(ls.Catalog)}");
                    }
                    sb.AppendLine(";");
                    // After creation, every option is written (the filter is null), so the new
                    // server matches the source settings in full.
                    sb.AppendLine(LinkedServerOptions(ls, null));
                    foreach (var login in ls.Logins)
                    {
                        // Each login mapping is recreated. A null local login is written as NULL,
                        // and @useself takes the source's self-credential flag.
                        sb.Append($"EXEC master.dbo.sp_addlinkedsrvlogin @rmtsrvname = {L(ls.Name)}, @useself = {(login.UsesSelfCredential ? "N'True'" : "N'False'")}, @locallogin = {(login.LocalLogin != null ? L(login.LocalLogin) : "NULL")}");
                        // Remote passwords are not part of the model. A mapping that uses its own
                        // remote user gets N'<password>' and a note asking for the real password.
                        if (!login.UsesSelfCredential && login.RemoteName != null)
                        {
                            sb.Append($", @rmtuser = {L(login.RemoteName)}, @rmtpassword = N'<password>'");
                            Todo($"Linked server {ls.Name}: the password for remote login {login.RemoteName} must be entered manually.");
                        }
                        sb.AppendLine(";");
                    }
                    // The header says "Re-create" when a drop came first and "Create" otherwise.
                    Add($"{(d.Kind == DifferenceKind.Different ? "Re-create" : "Create")} linked server {Q(ls.Name)}", sb.ToString());
                    break;
            }
        }

        // --- Server triggers ---------------------------------------------------------

        foreach (var d in Of(ObjectType.ServerTrigger))
        {
            // Server triggers are scripted from their stored definition text, and the source's
            // enabled state is restored straight after.
            var trigger = source.ServerTriggers.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Drop server trigger {Q(d.Name)}", $"DROP TRIGGER {Q(d.Name)} ON ALL SERVER;");
                    break;
                default:
                    if (trigger == null)
                        continue;
                    // A source trigger without definition text cannot be scripted, so it becomes a
                    // note only, and no statement is written for it.
                    if (trigger.Definition == null)
                    {
                        Todo($"Server trigger {trigger.Name} is CLR or encrypted and must be scripted manually.");
                        break;
                    }
                    // For a changed trigger, ObjectScripter turns the stored text into a CREATE OR
                    // ALTER form. A new trigger uses its definition as stored, with only trailing
                    // whitespace trimmed.
                    var ddl = d.Kind == DifferenceKind.Different ? ObjectScripter.ToCreateOrAlter(trigger.Definition) : trigger.Definition.TrimEnd();
                    // The GO inside the batch ends the trigger definition, because CREATE TRIGGER
                    // must be the only statement in its batch. Only then does ENABLE or DISABLE
                    // run; Render adds another GO after the whole batch.
                    Add($"{(d.Kind == DifferenceKind.Different ? "Alter" : "Create")} server trigger {Q(trigger.Name)}",
                        $"{ddl}\nGO\n{(trigger.IsDisabled ? "DISABLE" : "ENABLE")} TRIGGER {Q(trigger.Name)} ON ALL SERVER;");
                    break;
            }
        }

        // --- Endpoints, audits, storage, databases --------------------------------------

        foreach (var d in Of(ObjectType.Endpoint))
            Todo($"Endpoint {d.Name} ({d.Kind}) must be scripted manually.");

        // Server audits are turned off before they are dropped or altered. Each new or changed
        // audit ends with the source's enabled state.
        foreach (var d in Of(ObjectType.Audit))
        {
            var audit = source.Audits.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Drop server audit {Q(d.Name)}",
                            $"ALTER SERVER AUDIT {Q(d.Name)} WITH (STATE = OFF);\nDROP SERVER AUDIT {Q(d.Name)};");
                    break;
                default:
                    if (audit == null)
                        continue;
                    var auditVerb = d.Kind == DifferenceKind.Different ? "ALTER" : "CREATE";
                    var asb = new StringBuilder();
                    // A changed audit is turned off before the ALTER, and the final statement of
                    // the batch sets its state again.
                    if (d.Kind == DifferenceKind.Different)
                        asb.AppendLine($"ALTER SERVER AUDIT {Q(audit.Name)} WITH (STATE = OFF);");
                    asb.Append($"{auditVerb} SERVER AUDIT {Q(audit.Name)} TO ");
                    // Only a FILE audit that has a path gets the FILE clause. A FILE audit without
                    // a path falls into the else branch and is written as APPLICATION_LOG.
                    if (audit.Type == "FILE" && audit.FilePath != null)
                    {
                        asb.Append($"FILE (FILEPATH = {L(audit.FilePath)}");
                        // A null, zero or negative maximum size is written as MAXSIZE = UNLIMITED.
                        // For example, 256 becomes "MAXSIZE = 256 MB".
                        if (audit.MaxFileSizeMb is > 0)
                            asb.Append($", MAXSIZE = {audit.MaxFileSizeMb} MB");
                        else
                            asb.Append(", MAXSIZE = UNLIMITED");
                        // MAX_ROLLOVER_FILES takes precedence over MAX_FILES, and only one of the
                        // two is written. A rollover value of int.MaxValue or -1 is written as
                        // UNLIMITED.
                        if (audit.MaxRolloverFiles != null)
                            asb.Append(audit.MaxRolloverFiles is int.MaxValue or -1
                                ? ", MAX_ROLLOVER_FILES = UNLIMITED"
                                : $", MAX_ROLLOVER_FILES = {audit.MaxRolloverFiles}");
                        else if (audit.MaxFiles != null)
                            asb.Append($", MAX_FILES = {audit.MaxFiles}");
                        asb.Append($", RESERVE_DISK_SPACE = {(audit.ReserveDiskSpace ? "ON" : "OFF")})");
                    }
                    else
                    {
                        // Either spelling of the security log, with a space or an underscore, maps
                        // to SECURITY_LOG. Any other type maps to APPLICATION_LOG.
                        asb.Append(audit.Type is "SECURITY LOG" or "SECURITY_LOG" ? "SECURITY_LOG" : "APPLICATION_LOG");
                    }
                    // ON_FAILURE maps "SHUTDOWN SERVER INSTANCE" to SHUTDOWN. Other values have
                    // their spaces turned into underscores, so "FAIL OPERATION" becomes
                    // FAIL_OPERATION, and a null value becomes CONTINUE.
                    asb.Append($" WITH (QUEUE_DELAY = {audit.QueueDelayMs}, ON_FAILURE = {(audit.OnFailure == "SHUTDOWN SERVER INSTANCE" ? "SHUTDOWN" : (audit.OnFailure ?? "CONTINUE").Replace(' ', '_'))})");
                    // The predicate is appended exactly as stored, as the audit's WHERE clause.
                    if (audit.Predicate != null)
                        asb.Append($" WHERE {audit.Predicate}");
                    asb.AppendLine(";");
                    asb.Append($"ALTER SERVER AUDIT {Q(audit.Name)} WITH (STATE = {(audit.IsEnabled ? "ON" : "OFF")});");
                    Add($"{auditVerb} server audit {Q(audit.Name)}", asb.ToString());
                    break;
            }
        }

        // Server audit specifications are never altered in place. A changed specification is
        // turned off, dropped and created again from the source.
        foreach (var d in Of(ObjectType.AuditSpecification))
        {
            var spec = source.AuditSpecifications.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            if (d.Kind == DifferenceKind.OnlyInTarget)
            {
                if (_o.IncludeDrops)
                    Add($"Drop server audit specification {Q(d.Name)}",
                        $"ALTER SERVER AUDIT SPECIFICATION {Q(d.Name)} WITH (STATE = OFF);\nDROP SERVER AUDIT SPECIFICATION {Q(d.Name)};");
                continue;
            }
            if (spec == null)
                continue;

            var specSb = new StringBuilder();
            if (d.Kind == DifferenceKind.Different)
                specSb.AppendLine($"ALTER SERVER AUDIT SPECIFICATION {Q(spec.Name)} WITH (STATE = OFF);\nDROP SERVER AUDIT SPECIFICATION {Q(spec.Name)};");
            // A null audit name is written as an empty quoted identifier.
            specSb.Append($"CREATE SERVER AUDIT SPECIFICATION {Q(spec.Name)} FOR SERVER AUDIT {Q(spec.AuditName ?? "")}");
            // added counts the actions written so far. It lets the commas go between the ADD
            // clauses, with none before the first.
            var added = 0;
            foreach (var action in spec.Actions)
            {
                // An action containing " BY " is taken as object-level. It is left out of the
                // statement and reported as a note instead.
                if (action.Contains(" BY ", StringComparison.Ordinal))
                {
                    // Object-level actions must be added per object, which requires the object name.
                    Todo($"Audit specification {spec.Name}: object-level action '{action}' must be added manually.");
                    continue;
                }
                // With actions A and B, the text gets "\n    ADD (A)" and then ",\n    ADD (B)".
                // If every action is object-level, the CREATE has no ADD clause at all.
                specSb.Append($"{(added++ > 0 ? "," : "")}\n    ADD ({action})");
            }
            specSb.AppendLine();
            specSb.Append($"WITH (STATE = {(spec.IsEnabled ? "ON" : "OFF")});");
            // The header always says "Create", even when the batch drops the specification first.
            Add($"Create server audit specification {Q(spec.Name)}", specSb.ToString());
        }

        foreach (var d in Of(ObjectType.BackupDevice))
        {
            var dev = source.BackupDevices.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            // A changed backup device is always dropped and added again. A target-only device is
            // only dropped, and only when drops are allowed.
            if (d.Kind == DifferenceKind.Different || (d.Kind == DifferenceKind.OnlyInTarget && _o.IncludeDrops))
                Add($"Drop backup device {Q(d.Name)}", $"EXEC master.dbo.sp_dropdevice @logicalname = {L(d.Name)};");
            // The device type is lowercased, and a null type is written as disk.
            if (d.Kind != DifferenceKind.OnlyInTarget && dev != null)
                Add($"Add backup device {Q(dev.Name)}", $"EXEC master.dbo.sp_addumpdevice @devtype = {L((dev.Type ?? "DISK").ToLowerInvariant())}, @logicalname = {L(dev.Name)}, @physicalname = {L(dev.PhysicalName)};");
        }

        // Only databases whose options differ are scripted. First throws if the source does not
        // list the database.
        foreach (var d in Of(ObjectType.Database).Where(d => d.Kind == DifferenceKind.Different))
        {
            var db = source.Databases.First(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            var dbSb = new StringBuilder();
            var dbName = Q(db.Name);
            foreach (var detail in d.Details)
            {
                // Each known option path maps to one statement built from the source value; any
                // other path gives null. The Owner case needs a non-null source owner, so a null
                // owner also gives null, fails the File and Scoped checks and becomes a note.
                string? statement = detail.Path switch
                {
                    "Owner" when db.Owner != null => $"ALTER AUTHORIZATION ON DATABASE::{dbName} TO {Q(db.Owner)};",
                    "CompatibilityLevel" => $"ALTER DATABASE {dbName} SET COMPATIBILITY_LEVEL = {db.CompatibilityLevel};",
                    "RecoveryModel" => $"ALTER DATABASE {dbName} SET RECOVERY {db.RecoveryModel};",
                    "IsReadOnly" => $"ALTER DATABASE {dbName} SET {(db.IsReadOnly ? "READ_ONLY" : "READ_WRITE")} WITH ROLLBACK IMMEDIATE;",
                    "UserAccess" => $"ALTER DATABASE {dbName} SET {db.UserAccess} WITH ROLLBACK IMMEDIATE;",
                    "IsAutoCloseOn" => $"ALTER DATABASE {dbName} SET AUTO_CLOSE {OnOff(db.IsAutoCloseOn)};",
                    "IsAutoShrinkOn" => $"ALTER DATABASE {dbName} SET AUTO_SHRINK {OnOff(db.IsAutoShrinkOn)};",
                    "IsAutoCreateStatsOn" => $"ALTER DATABASE {dbName} SET AUTO_CREATE_STATISTICS {OnOff(db.IsAutoCreateStatsOn)};",
                    "IsAutoUpdateStatsOn" => $"ALTER DATABASE {dbName} SET AUTO_UPDATE_STATISTICS {OnOff(db.IsAutoUpdateStatsOn)};",
                    "IsAutoUpdateStatsAsyncOn" => $"ALTER DATABASE {dbName} SET AUTO_UPDATE_STATISTICS_ASYNC {OnOff(db.IsAutoUpdateStatsAsyncOn)};",
                    "SnapshotIsolationState" => $"ALTER DATABASE {dbName} SET ALLOW_SNAPSHOT_ISOLATION {(db.SnapshotIsolationState == "ON" ? "ON" : "OFF")};",
                    "IsReadCommittedSnapshotOn" => $"ALTER DATABASE {dbName} SET READ_COMMITTED_SNAPSHOT {OnOff(db.IsReadCommittedSnapshotOn)} WITH ROLLBACK IMMEDIATE;",
                    "PageVerifyOption" => $"ALTER DATABASE {dbName} SET PAGE_VERIFY {db.PageVerifyOption};",
                    "IsBrokerEnabled" => $"ALTER DATABASE {dbName} SET {(db.IsBrokerEnabled ? "ENABLE_BROKER" : "DISABLE_BROKER")} WITH ROLLBACK IMMEDIATE;",
                    "IsTrustworthyOn" => $"ALTER DATABASE {dbName} SET TRUSTWORTHY {OnOff(db.IsTrustworthyOn)};",
                    "IsDbChainingOn" => $"ALTER DATABASE {dbName} SET DB_CHAINING {OnOff(db.IsDbChainingOn)};",
                    "Containment" => $"ALTER DATABASE {dbName} SET CONTAINMENT = {db.Containment};",
                    "IsQueryStoreOn" => $"ALTER DATABASE {dbName} SET QUERY_STORE = {OnOff(db.IsQueryStoreOn)};",
                    "DelayedDurability" => $"ALTER DATABASE {dbName} SET DELAYED_DURABILITY = {db.DelayedDurability};",
                    "TargetRecoveryTimeSeconds" => $"ALTER DATABASE {dbName} SET TARGET_RECOVERY_TIME = {db.TargetRecoveryTimeSeconds} SECONDS;",
                    "IsAnsiNullsOn" => $"ALTER DATABASE {dbName} SET ANSI_NULLS {OnOff(db.IsAnsiNullsOn)};",
                    "IsAnsiPaddingOn" => $"ALTER DATABASE {dbName} SET ANSI_PADDING {OnOff(db.IsAnsiPaddingOn)};",
                    "IsAnsiWarningsOn" => $"ALTER DATABASE {dbName} SET ANSI_WARNINGS {OnOff(db.IsAnsiWarningsOn)};",
                    "IsArithabortOn" => $"ALTER DATABASE {dbName} SET ARITHABORT {OnOff(db.IsArithabortOn)};",
                    "IsQuotedIdentifierOn" => $"ALTER DATABASE {dbName} SET QUOTED_IDENTIFIER {OnOff(db.IsQuotedIdentifierOn)};",
                    "IsRecursiveTriggersOn" => $"ALTER DATABASE {dbName} SET RECURSIVE_TRIGGERS {OnOff(db.IsRecursiveTriggersOn)};",
                    "IsParameterizationForced" => $"ALTER DATABASE {dbName} SET PARAMETERIZATION {(db.IsParameterizationForced ? "FORCED" : "SIMPLE")};",
                    "IsMemoryOptimizedElevateToSnapshotOn" => $"ALTER DATABASE {dbName} SET MEMORY_OPTIMIZED_ELEVATE_TO_SNAPSHOT = {OnOff(db.IsMemoryOptimizedElevateToSnapshotOn)};",
                    "IsAcceleratedDatabaseRecoveryOn" => $"ALTER DATABASE {dbName} SET ACCELERATED_DATABASE_RECOVERY = {OnOff(db.IsAcceleratedDatabaseRecoveryOn)};",
                    "IsFullTextEnabled" => $"EXEC {dbName}.dbo.sp_fulltext_database @action = '{(db.IsFullTextEnabled ? "enable" : "disable")}';",
                    _ => null
                };
                // Mapped statements go straight into the batch. Null results are then checked for
                // file paths, then for scoped configuration paths, and anything else becomes a
                // note.
                if (statement != null)
                {
                    dbSb.AppendLine(statement);
                }
                else if (detail.Path.StartsWith("File [", StringComparison.Ordinal))
                {
                    // For "File [data1].SizeMb", close is 11, logical is "data1" (the text from
                    // index 6 up to the bracket), and property is "SizeMb" once the leading dot is
                    // trimmed.
                    var close = detail.Path.IndexOf(']');
                    var logical = detail.Path[6..close];
                    var file = db.Files.FirstOrDefault(f => f.LogicalName.Equals(logical, StringComparison.OrdinalIgnoreCase));
                    var property = detail.Path[(close + 1)..].TrimStart('.');
                    // Files that exist on only one side, or that cannot be found in the source
                    // model, are not added or removed. They become notes.
                    if (file == null || detail.Kind != DifferenceKind.Different)
                        Todo($"Database {db.Name}: file {logical} ({detail.Kind}) must be handled manually.");
                    else if (property == "Growth")
                        dbSb.AppendLine($"ALTER DATABASE {dbName} MODIFY FILE (NAME = {L(file.LogicalName)}, FILEGROWTH = {(file.Growth ?? "0").Replace(" MB", "MB").Replace("none", "0")});");
                    else if (property == "MaxSizeMb")
                        dbSb.AppendLine($"ALTER DATABASE {dbName} MODIFY FILE (NAME = {L(file.LogicalName)}, MAXSIZE = {(file.MaxSizeMb >= 0 ? file.MaxSizeMb + "MB" : "UNLIMITED")});");
                    else if (property == "SizeMb")
                        dbSb.AppendLine($"ALTER DATABASE {dbName} MODIFY FILE (NAME = {L(file.LogicalName)}, SIZE = {file.SizeMb}MB);");
                    else
                        Todo($"Database {db.Name}: file {logical} property {property} differs ({detail.SourceValue} vs {detail.TargetValue}).");
                }
                else if (detail.Path.StartsWith("Scoped configuration [", StringComparison.Ordinal))
                {
                    // The setting text is everything inside "Scoped configuration [...]". Only
                    // settings found on the source alone are written, and other kinds are dropped
                    // without a note.
                    var setting = detail.Path["Scoped configuration [".Length..^1];
                    if (detail.Kind == DifferenceKind.OnlyInSource)
                    {
                        // The text is split at " = ", so "MAXDOP = 4" gives the name MAXDOP and
                        // the value 4. Without a separator, the whole text becomes the name and
                        // the value is empty. A " (secondary" suffix is cut from the value.
                        var separator = setting.IndexOf(" = ", StringComparison.Ordinal);
                        var (settingName, settingValue) = separator >= 0
                            ? (setting[..separator], setting[(separator + 3)..])
                            : (setting, "");
                        var secondary = settingValue.IndexOf(" (secondary", StringComparison.Ordinal);
                        if (secondary >= 0)
                            settingValue = settingValue[..secondary];
                        // The scoped configuration is written commented out, because it has to run
                        // inside the database itself and every batch here runs in master.
                        dbSb.AppendLine($"-- Run in database {dbName}:\n-- ALTER DATABASE SCOPED CONFIGURATION SET {settingName} = {settingValue};");
                    }
                }
                else
                {
                    Todo($"Database {db.Name}: property {detail.Path} differs ({detail.SourceValue} vs {detail.TargetValue}) and is not scripted.");
                }
            }
            // A database whose differences all became notes gets no batch.
            if (dbSb.Length > 0)
                Add($"Options of database {dbName}", dbSb.ToString());
        }

        // Databases present on only one side are never created or dropped. Each one becomes a
        // note.
        foreach (var d in Of(ObjectType.Database).Where(d => d.Kind != DifferenceKind.Different))
        {
            Todo($"Database {d.Name} exists only on the {(d.Kind == DifferenceKind.OnlyInTarget ? "target" : "source")}; databases are not created or dropped by this script.");
        }

        // This flag records whether any pool or group statement was written, which decides the
        // final RECONFIGURE.
        var resourceGovernorChanged = false;
        // Target-only workload groups go before the pools they use.
        if (_o.IncludeDrops)
            foreach (var d in Of(ObjectType.WorkloadGroup).Where(d => d.Kind == DifferenceKind.OnlyInTarget))
            {
                // These drops run before the pool section, so a pool is no longer used by a
                // target-only group by the time it is dropped.
                Add($"Drop workload group {Q(d.Name)}", $"DROP WORKLOAD GROUP {Q(d.Name)};");
                resourceGovernorChanged = true;
            }
        foreach (var d in Of(ObjectType.ResourcePool))
        {
            // External pools carry the suffix " (external)" in their difference name. "ml
            // (external)" gives the pool name "ml", the EXTERNAL RESOURCE POOL keyword, and a
            // source lookup limited to pools with IsExternal set.
            var poolName = d.Name.EndsWith(" (external)", StringComparison.Ordinal)
                ? d.Name[..^" (external)".Length]
                : d.Name;
            var pool = source.ResourcePools.FirstOrDefault(x => x.Name.Equals(poolName, StringComparison.OrdinalIgnoreCase) && x.IsExternal == d.Name.EndsWith(" (external)", StringComparison.Ordinal));
            var keyword = d.Name.EndsWith(" (external)", StringComparison.Ordinal) ? "EXTERNAL RESOURCE POOL" : "RESOURCE POOL";
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                    {
                        Add($"Drop {keyword.ToLowerInvariant()} {Q(poolName)}", $"DROP {keyword} {Q(poolName)};");
                        resourceGovernorChanged = true;
                    }
                    break;
                default:
                    if (pool == null)
                        continue;
                    var verb = d.Kind == DifferenceKind.Different ? "ALTER" : "CREATE";
                    // External pools get CPU and memory limits, plus MAX_PROCESSES when the source
                    // has a value. Internal pools get the full set of minimum, maximum and cap
                    // values for CPU, memory and IOPS.
                    var options = pool.IsExternal
                        ? $"MAX_CPU_PERCENT = {pool.MaxCpuPercent}, MAX_MEMORY_PERCENT = {pool.MaxMemoryPercent}" + (pool.MaxProcesses != null ? $", MAX_PROCESSES = {pool.MaxProcesses}" : "")
                        : $"MIN_CPU_PERCENT = {pool.MinCpuPercent}, MAX_CPU_PERCENT = {pool.MaxCpuPercent}, CAP_CPU_PERCENT = {pool.CapCpuPercent}, " +
                          $"MIN_MEMORY_PERCENT = {pool.MinMemoryPercent}, MAX_MEMORY_PERCENT = {pool.MaxMemoryPercent}, " +
                          $"MIN_IOPS_PER_VOLUME = {pool.MinIopsPerVolume}, MAX_IOPS_PER_VOLUME = {pool.MaxIopsPerVolume}";
                    Add($"{verb} {keyword.ToLowerInvariant()} {Q(pool.Name)}", $"{verb} {keyword} {Q(pool.Name)} WITH ({options});");
                    resourceGovernorChanged = true;
                    break;
            }
        }

        foreach (var d in Of(ObjectType.WorkloadGroup))
        {
            // Target-only groups were dropped earlier, before the pools, so only source-only and
            // changed groups are handled here.
            var group = source.WorkloadGroups.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    // Dropped before the pools, above.
                    break;
                default:
                    if (group == null)
                        continue;
                    var verb = d.Kind == DifferenceKind.Different ? "ALTER" : "CREATE";
                    // A null importance is written as MEDIUM. Every other limit is written as the
                    // source's number.
                    var options = $"IMPORTANCE = {group.Importance ?? "MEDIUM"}, REQUEST_MAX_MEMORY_GRANT_PERCENT = {group.RequestMaxMemoryGrantPercent}, " +
                        $"REQUEST_MAX_CPU_TIME_SEC = {group.RequestMaxCpuTimeSec}, REQUEST_MEMORY_GRANT_TIMEOUT_SEC = {group.RequestMemoryGrantTimeoutSec}, " +
                        $"MAX_DOP = {group.MaxDop}, GROUP_MAX_REQUESTS = {group.GroupMaxRequests}";
                    // A USING clause is written only when the source group names a pool, with
                    // EXTERNAL added when it also names an external pool. Without a pool there is
                    // no USING clause.
                    var pool = group.PoolName != null ? $" USING {Q(group.PoolName)}" + (group.ExternalPoolName != null ? $", EXTERNAL {Q(group.ExternalPoolName)}" : "") : "";
                    Add($"{verb} workload group {Q(group.Name)}", $"{verb} WORKLOAD GROUP {Q(group.Name)} WITH ({options}){pool};");
                    resourceGovernorChanged = true;
                    break;
            }
        }

        foreach (var d in Of(ObjectType.ResourceGovernor))
        {
            // Resource Governor settings are compared as a single difference and applied from the
            // source. Nothing is written when the source has no governor data.
            if (source.ResourceGovernor == null)
                continue;
            var governor = source.ResourceGovernor;
            // A null classifier function is written as NULL; otherwise ObjectScripter builds the
            // qualified name.
            if (d.Details.Any(x => x.Path == "ClassifierFunction"))
                Add("Resource Governor classifier function", $"ALTER RESOURCE GOVERNOR WITH (CLASSIFIER_FUNCTION = {(governor.ClassifierFunction != null ? ObjectScripter.QualifiedName(governor.ClassifierFunction) : "NULL")});");
            if (d.Details.Any(x => x.Path == "MaxOutstandingIoPerVolume"))
                Add("Resource Governor max outstanding I/O per volume", $"ALTER RESOURCE GOVERNOR WITH (MAX_OUTSTANDING_IO_PER_VOLUME = {governor.MaxOutstandingIoPerVolume});");
            // Enabling is scripted as RECONFIGURE, which turns the governor on, and disabling as
            // DISABLE.
            if (d.Details.Any(x => x.Path == "IsEnabled"))
                Add(governor.IsEnabled ? "Enable Resource Governor" : "Disable Resource Governor",
                    governor.IsEnabled ? "ALTER RESOURCE GOVERNOR RECONFIGURE;" : "ALTER RESOURCE GOVERNOR DISABLE;");
            // An enabled source governor also sets the flag, even when only its settings changed.
            resourceGovernorChanged = resourceGovernorChanged || governor.IsEnabled;
        }
        // One RECONFIGURE after all pool, group and governor statements applies them together. It
        // is written only when the source governor is enabled.
        if (resourceGovernorChanged && source.ResourceGovernor is { IsEnabled: true })
            Add("Apply Resource Governor changes", "ALTER RESOURCE GOVERNOR RECONFIGURE;");

        // --- SQL Server Agent -----------------------------------------------------

        foreach (var d in Of(ObjectType.AgentProperty))
        {
            // Agent properties found only on the target are ignored, even when drops are allowed.
            if (d.Kind == DifferenceKind.OnlyInTarget)
                continue;
            // Differences are looked up by name in the source's AgentProperties. A property with
            // no source value is skipped.
            if (!source.AgentProperties.TryGetValue(d.Name, out var value))
                continue;
            // Only names in AgentPropertyParameters become sp_set_sqlagent_properties calls. A
            // whole-number value is written bare and anything else as a literal, so
            // jobhistory_max_rows with value "1000" gives @jobhistory_max_rows = 1000.
            if (AgentPropertyParameters.Contains(d.Name))
                Add($"SQL Server Agent property {d.Name}",
                    $"EXEC msdb.dbo.sp_set_sqlagent_properties @{d.Name} = {(long.TryParse(value, out var numeric) ? numeric.ToString(System.Globalization.CultureInfo.InvariantCulture) : L(value))};");
            else
                Todo($"SQL Server Agent property {d.Name} differs ({value}) and must be changed manually.");
        }

        // Operators are updated in place when they differ, or added when they are new. Every field
        // is passed from the source.
        foreach (var d in Of(ObjectType.AgentOperator))
        {
            var op = source.AgentOperators.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Delete operator {Q(d.Name)}", $"EXEC msdb.dbo.sp_delete_operator @name = {L(d.Name)};");
                    break;
                default:
                    if (op == null)
                        continue;
                    // The same parameter list serves both procedures; only the procedure name
                    // changes with the difference kind.
                    var opProc = d.Kind == DifferenceKind.Different ? "sp_update_operator" : "sp_add_operator";
                    Add($"{(d.Kind == DifferenceKind.Different ? "Update" : "Add")} operator {Q(op.Name)}",
                        $"EXEC msdb.dbo.{opProc} @name = {L(op.Name)}, @enabled = {B(op.IsEnabled)}, @email_address = {L(op.EmailAddress)}, " +
                        $"@pager_address = {L(op.PagerAddress)}, @weekday_pager_start_time = {op.WeekdayPagerStartTime}, @weekday_pager_end_time = {op.WeekdayPagerEndTime}, @pager_days = {op.PagerDays}" +
                        (op.Category != null ? $", @category_name = {L(op.Category)}" : "") + ";");
                    break;
            }
        }

        // Changed proxies are deleted and added again, so their subsystem grants and login grants
        // are scripted again from the source.
        foreach (var d in Of(ObjectType.AgentProxy))
        {
            var proxy = source.AgentProxies.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Delete proxy {Q(d.Name)}", $"EXEC msdb.dbo.sp_delete_proxy @proxy_name = {L(d.Name)};");
                    break;
                default:
                    if (proxy == null)
                        continue;
                    var proxySb = new StringBuilder();
                    if (d.Kind == DifferenceKind.Different)
                        proxySb.AppendLine($"EXEC msdb.dbo.sp_delete_proxy @proxy_name = {L(proxy.Name)};");
                    proxySb.AppendLine($"EXEC msdb.dbo.sp_add_proxy @proxy_name = {L(proxy.Name)}, @credential_name = {L(proxy.CredentialName)}, @enabled = {B(proxy.IsEnabled)}, @description = {L(proxy.Description)};");
                    foreach (var subsystem in proxy.Subsystems)
                        proxySb.AppendLine($"EXEC msdb.dbo.sp_grant_proxy_to_subsystem @proxy_name = {L(proxy.Name)}, @subsystem_name = {L(subsystem)};");
                    // Principal entries that start with "flags=" are skipped. Every other entry is
                    // granted to the proxy as a login name.
                    foreach (var login in proxy.Principals.Where(p => !p.StartsWith("flags=", StringComparison.Ordinal)))
                        proxySb.AppendLine($"EXEC msdb.dbo.sp_grant_login_to_proxy @proxy_name = {L(proxy.Name)}, @login_name = {L(login)};");
                    Add($"{(d.Kind == DifferenceKind.Different ? "Re-create" : "Add")} proxy {Q(proxy.Name)}", proxySb.ToString());
                    break;
            }
        }

        // A job that differs only in its enabled state is updated in place. Any other change
        // deletes the job and recreates it from the source.
        foreach (var d in Of(ObjectType.AgentJob))
        {
            var job = source.AgentJobs.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Delete job {Q(d.Name)}", $"EXEC msdb.dbo.sp_delete_job @job_name = {L(d.Name)}, @delete_unused_schedule = 1;");
                    break;
                default:
                    if (job == null)
                        continue;
                    // The enabled state can be changed in place, anything else needs a re-creation.
                    if (d.Kind == DifferenceKind.Different && d.Details.All(x => x.Path is "IsEnabled"))
                    {
                        Add($"{(job.IsEnabled ? "Enable" : "Disable")} job {Q(job.Name)}",
                            $"EXEC msdb.dbo.sp_update_job @job_name = {L(job.Name)}, @enabled = {B(job.IsEnabled)};");
                        break;
                    }
                    var jobSb = new StringBuilder();
                    // Deleting the job with @delete_unused_schedule = 1 also removes schedules
                    // that no other job uses, and the schedules are then added again below.
                    if (d.Kind == DifferenceKind.Different)
                    {
                        jobSb.AppendLine("-- The job is re-created; its history on the target is lost.");
                        jobSb.AppendLine($"EXEC msdb.dbo.sp_delete_job @job_name = {L(job.Name)}, @delete_unused_schedule = 1;");
                    }
                    // A null category is written as "[Uncategorized (Local)]". NotifyLevel turns
                    // the notification and delete levels into the procedure's numbers.
                    jobSb.Append($"EXEC msdb.dbo.sp_add_job @job_name = {L(job.Name)}, @enabled = {B(job.IsEnabled)}, @description = {L(job.Description)}, @category_name = {L(job.Category ?? "[Uncategorized (Local)]")}, " +
                        $"@notify_level_eventlog = {NotifyLevel(job.NotifyLevelEventLog)}, @notify_level_email = {NotifyLevel(job.NotifyLevelEmail)}, @delete_level = {NotifyLevel(job.DeleteLevel)}");
                    if (job.Owner != null) jobSb.Append($", @owner_login_name = {L(job.Owner)}");
                    if (job.NotifyEmailOperator != null) jobSb.Append($", @notify_email_operator_name = {L(job.NotifyEmailOperator)}");
                    jobSb.AppendLine(";");
                    // Steps are added in StepId order, and StepAction turns their success and
                    // failure actions into the procedure's numbers.
                    foreach (var step in job.Steps.OrderBy(s => s.StepId))
                    {
                        jobSb.Append($"EXEC msdb.dbo.sp_add_jobstep @job_name = {L(job.Name)}, @step_id = {step.StepId}, @step_name = {L(step.Name)}, @subsystem = {L(step.Subsystem ?? "TSQL")}, @command = {L(step.Command)}, " +
                            $"@on_success_action = {StepAction(step.OnSuccessAction)}, @on_success_step_id = {step.OnSuccessStepId}, @on_fail_action = {StepAction(step.OnFailAction)}, @on_fail_step_id = {step.OnFailStepId}, @retry_attempts = {step.RetryAttempts}, @retry_interval = {step.RetryIntervalMinutes}");
                        if (step.DatabaseName != null) jobSb.Append($", @database_name = {L(step.DatabaseName)}");
                        if (step.ProxyName != null) jobSb.Append($", @proxy_name = {L(step.ProxyName)}");
                        if (step.OutputFileName != null) jobSb.Append($", @output_file_name = {L(step.OutputFileName)}");
                        jobSb.AppendLine(";");
                    }
                    // The start step is set only after all the steps exist, so that the step id it
                    // refers to has already been created.
                    jobSb.AppendLine($"EXEC msdb.dbo.sp_update_job @job_name = {L(job.Name)}, @start_step_id = {job.StartStepId};");
                    foreach (var schedule in job.Schedules)
                    {
                        // Schedule frequency, interval, date and time values are written as the
                        // source's numbers, without conversion.
                        jobSb.AppendLine($"EXEC msdb.dbo.sp_add_jobschedule @job_name = {L(job.Name)}, @name = {L(schedule.Name)}, @enabled = {B(schedule.IsEnabled)}, " +
                            $"@freq_type = {schedule.FrequencyType}, @freq_interval = {schedule.FrequencyInterval}, @freq_subday_type = {schedule.SubdayType}, @freq_subday_interval = {schedule.SubdayInterval}, " +
                            $"@freq_relative_interval = {schedule.RelativeInterval}, @freq_recurrence_factor = {schedule.RecurrenceFactor}, @active_start_date = {schedule.ActiveStartDate}, " +
                            $"@active_end_date = {schedule.ActiveEndDate}, @active_start_time = {schedule.ActiveStartTime}, @active_end_time = {schedule.ActiveEndTime};");
                    }
                    // The job is attached to the local server. This is the last statement of the
                    // job batch.
                    jobSb.AppendLine($"EXEC msdb.dbo.sp_add_jobserver @job_name = {L(job.Name)}, @server_name = N'(local)';");
                    Add($"{(d.Kind == DifferenceKind.Different ? "Re-create" : "Create")} job {Q(job.Name)}", jobSb.ToString());
                    break;
            }
        }

        // Alerts after jobs: an alert names the job it runs.
        foreach (var d in Of(ObjectType.AgentAlert))
        {
            // Alerts run after jobs, and a changed alert is deleted and added again together with
            // its operator notifications.
            var alert = source.AgentAlerts.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Delete alert {Q(d.Name)}", $"EXEC msdb.dbo.sp_delete_alert @name = {L(d.Name)};");
                    break;
                default:
                    if (alert == null)
                        continue;
                    var alertSb = new StringBuilder();
                    if (d.Kind == DifferenceKind.Different)
                        alertSb.AppendLine($"EXEC msdb.dbo.sp_delete_alert @name = {L(alert.Name)};");
                    alertSb.Append($"EXEC msdb.dbo.sp_add_alert @name = {L(alert.Name)}, @message_id = {alert.MessageId}, @severity = {alert.Severity}, @enabled = {B(alert.IsEnabled)}, " +
                        $"@delay_between_responses = {alert.DelayBetweenResponsesSeconds}, @include_event_description_in = {(alert.IncludeEventDescription == false ? 0 : 1)}");
                    if (alert.DatabaseName != null) alertSb.Append($", @database_name = {L(alert.DatabaseName)}");
                    if (alert.EventDescriptionKeyword != null) alertSb.Append($", @event_description_keyword = {L(alert.EventDescriptionKeyword)}");
                    if (alert.PerformanceCondition != null) alertSb.Append($", @performance_condition = {L(alert.PerformanceCondition)}");
                    if (alert.JobName != null) alertSb.Append($", @job_name = {L(alert.JobName)}");
                    if (alert.Category != null) alertSb.Append($", @category_name = {L(alert.Category)}");
                    alertSb.AppendLine(";");
                    foreach (var notified in alert.NotifiedOperators)
                    {
                        // The operator text is split at its last " (". "ops (email, pager)" gives
                        // the operator ops and methods "email, pager", so the method is 1|2 = 3.
                        // Text without a suffix counts as email only (1), and a suffix with no
                        // known method is also written as 1.
                        var lastSpace = notified.LastIndexOf(" (", StringComparison.Ordinal);
                        var opName = lastSpace >= 0 ? notified[..lastSpace] : notified;
                        var methods = lastSpace >= 0 ? notified[(lastSpace + 2)..].TrimEnd(')') : "email";
                        var notificationMethod = (methods.Contains("email") ? 1 : 0) | (methods.Contains("pager") ? 2 : 0) | (methods.Contains("net send") ? 4 : 0);
                        alertSb.AppendLine($"EXEC msdb.dbo.sp_add_notification @alert_name = {L(alert.Name)}, @operator_name = {L(opName)}, @notification_method = {(notificationMethod == 0 ? 1 : notificationMethod)};");
                    }
                    Add($"{(d.Kind == DifferenceKind.Different ? "Re-create" : "Add")} alert {Q(alert.Name)}", alertSb.ToString());
                    break;
            }
        }

        foreach (var d in Of(ObjectType.MailAccount))
        {
            // Mail accounts are updated in place when they differ, or added when they are new.
            var acc = source.MailAccounts.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Delete mail account {Q(d.Name)}", $"EXEC msdb.dbo.sysmail_delete_account_sp @account_name = {L(d.Name)};");
                    break;
                default:
                    if (acc == null)
                        continue;
                    var accProc = d.Kind == DifferenceKind.Different ? "sysmail_update_account_sp" : "sysmail_add_account_sp";
                    // A password placeholder, together with a note, is used only when the account
                    // has a user name and does not use default credentials. In every other case
                    // the password is written as NULL.
                    var password = acc.UseDefaultCredentials || string.IsNullOrEmpty(acc.UserName) ? "NULL" : "N'<password>'";
                    if (password != "NULL")
                        Todo($"Mail account {acc.Name}: the SMTP password must be entered manually.");
                    Add($"{(d.Kind == DifferenceKind.Different ? "Update" : "Add")} mail account {Q(acc.Name)}",
                        $"EXEC msdb.dbo.{accProc} @account_name = {L(acc.Name)}, @description = {L(acc.Description)}, " +
                        $"@email_address = {L(acc.EmailAddress)}, @display_name = {L(acc.DisplayName)}, @replyto_address = {L(acc.ReplyTo)}, @mailserver_name = {L(acc.ServerName)}, @mailserver_type = {L(acc.ServerType ?? "SMTP")}, @port = {acc.Port}, " +
                        $"@username = {L(acc.UserName)}, @password = {password}, @use_default_credentials = {B(acc.UseDefaultCredentials)}, @enable_ssl = {B(acc.UseSsl)};");
                    break;
            }
        }

        foreach (var d in Of(ObjectType.MailProfile))
        {
            // A changed profile has its description updated. The target's current account links
            // and principal links are removed, and the source's links are then added back.
            var profile = source.MailProfiles.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            switch (d.Kind)
            {
                case DifferenceKind.OnlyInTarget:
                    if (_o.IncludeDrops)
                        Add($"Delete mail profile {Q(d.Name)}", $"EXEC msdb.dbo.sysmail_delete_profile_sp @profile_name = {L(d.Name)};");
                    break;
                default:
                    if (profile == null)
                        continue;
                    var profSb = new StringBuilder();
                    if (d.Kind == DifferenceKind.Different)
                    {
                        profSb.AppendLine($"EXEC msdb.dbo.sysmail_update_profile_sp @profile_name = {L(profile.Name)}, @description = {L(profile.Description)};");
                        // Account membership and principal associations of an existing profile are simplest reset by removing and re-adding.
                        var removed = target.MailProfiles.FirstOrDefault(x => x.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase))?.Accounts ?? [];
                        foreach (var acc in removed)
                            profSb.AppendLine($"EXEC msdb.dbo.sysmail_delete_profileaccount_sp @profile_name = {L(profile.Name)}, @account_name = {L(acc)};");
                        // The " (default)" marker is cut from a target principal name before it is
                        // removed.
                        foreach (var principal in target.MailProfiles.FirstOrDefault(x => x.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase))?.Principals ?? [])
                            profSb.AppendLine($"EXEC msdb.dbo.sysmail_delete_principalprofile_sp @profile_name = {L(profile.Name)}, @principal_name = {L(principal.EndsWith(" (default)", StringComparison.Ordinal) ? principal[..^" (default)".Length] : principal)};");
                    }
                    else
                        profSb.AppendLine($"EXEC msdb.dbo.sysmail_add_profile_sp @profile_name = {L(profile.Name)}, @description = {L(profile.Description)};");
                    // Accounts get sequence numbers 1, 2, 3 and so on, in the source's list order.
                    var sequence = 1;
                    foreach (var acc in profile.Accounts)
                        profSb.AppendLine($"EXEC msdb.dbo.sysmail_add_profileaccount_sp @profile_name = {L(profile.Name)}, @account_name = {L(acc)}, @sequence_number = {sequence++};");
                    foreach (var principal in profile.Principals)
                    {
                        // A " (default)" suffix marks the default profile for that principal. It
                        // is removed from the name and passed as @is_default = 1.
                        var isDefault = principal.EndsWith(" (default)", StringComparison.Ordinal);
                        var name = isDefault ? principal[..^" (default)".Length] : principal;
                        profSb.AppendLine($"EXEC msdb.dbo.sysmail_add_principalprofile_sp @profile_name = {L(profile.Name)}, @principal_name = {L(name)}, @is_default = {B(isDefault)};");
                    }
                    Add($"{(d.Kind == DifferenceKind.Different ? "Update" : "Add")} mail profile {Q(profile.Name)}", profSb.ToString());
                    break;
            }
        }

        // Mail settings found only on the target are ignored. Other settings are written as
        // literal parameter values, but only when the source has a value for them.
        foreach (var d in Of(ObjectType.MailSetting).Where(d => d.Kind != DifferenceKind.OnlyInTarget))
        {
            if (source.MailSettings.TryGetValue(d.Name, out var value))
                Add($"Database Mail setting {d.Name}",
                    $"EXEC msdb.dbo.sysmail_configure_sp @parameter_name = {L(d.Name)}, @parameter_value = {L(value)};");
        }

        // Extended Events sessions are dropped, or have their state changed, by script. Any other
        // change becomes a note.
        foreach (var d in Of(ObjectType.ExtendedEventSession))
        {
            if (d.Kind == DifferenceKind.OnlyInTarget)
            {
                if (_o.IncludeDrops)
                    Add($"Drop Extended Events session {Q(d.Name)}", $"DROP EVENT SESSION {Q(d.Name)} ON SERVER;");
                continue;
            }
            var xel = source.ExtendedEventSessions.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            if (xel != null)
            {
                // The definition can be changed in place only when nothing structural differs.
                if (d.Kind == DifferenceKind.Different && d.Details.All(x => x.Path is "IsRunning" or "StartupState"))
                {
                    var sbx = new StringBuilder();
                    if (d.Details.Any(x => x.Path == "StartupState"))
                        sbx.AppendLine($"ALTER EVENT SESSION {Q(xel.Name)} ON SERVER WITH (STARTUP_STATE = {xel.StartupState});");
                    if (d.Details.Any(x => x.Path == "IsRunning"))
                        sbx.AppendLine($"ALTER EVENT SESSION {Q(xel.Name)} ON SERVER STATE = {(xel.IsRunning ? "START" : "STOP")};");
                    Add($"State of Extended Events session {Q(xel.Name)}", sbx.ToString());
                    continue;
                }
                // Source-only sessions, and sessions with structural differences, are reported
                // with their events and targets listed, and no statement is written.
                Todo($"Extended Events session {xel.Name} ({d.Kind}) must be scripted manually (events: {string.Join(", ", xel.Events)}; targets: {string.Join(", ", xel.Targets)}).");
            }
        }

        // Server properties never produce a statement. Each differing property becomes a note.
        foreach (var d in Of(ObjectType.ServerProperty))
            Todo($"Server property {d.Name} differs and can not be changed by script.");

        return Render(source, target, batches, todos);
    }

    /// <summary>
    /// Writes sp_serveroption calls for a linked server. A null filter writes all eight options; a
    /// filter set writes only the options whose model path it contains.
    /// </summary>
    static string LinkedServerOptions(LinkedServerInfo ls, HashSet<string>? only)
    {
        var sb = new StringBuilder();
        void Opt(string path, string option, string value)
        {
            // Paths that are not in the filter are skipped, which keeps an in-place change down to
            // the options that differ.
            if (only != null && !only.Contains(path))
                return;
            sb.AppendLine($"EXEC master.dbo.sp_serveroption @server = {L(ls.Name)}, @optname = N'{option}', @optvalue = {value};");
        }
        Opt("IsRpcOutEnabled", "rpc out", ls.IsRpcOutEnabled ? "N'true'" : "N'false'");
        Opt("IsDataAccessEnabled", "data access", ls.IsDataAccessEnabled ? "N'true'" : "N'false'");
        Opt("IsCollationCompatible", "collation compatible", ls.IsCollationCompatible ? "N'true'" : "N'false'");
        Opt("UsesRemoteCollation", "use remote collation", ls.UsesRemoteCollation ? "N'true'" : "N'false'");
        Opt("CollationName", "collation name", ls.CollationName == null ? "NULL" : L(ls.CollationName));
        // The timeouts are written as string literals of their invariant-culture numbers. For
        // example, 30 becomes the literal for "30".
        Opt("ConnectTimeout", "connect timeout", L(ls.ConnectTimeout.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        Opt("QueryTimeout", "query timeout", L(ls.QueryTimeout.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        Opt("IsRemoteProcTransactionPromotionEnabled", "remote proc transaction promotion", ls.IsRemoteProcTransactionPromotionEnabled ? "N'true'" : "N'false'");
        return sb.ToString();
    }

    static string ScriptCreateLogin(LoginInfo l, Action<string> todo)
    {
        var sb = new StringBuilder();
        var suffix = new List<string>();
        // The default database and default language are written only when the source has them.
        // Logins from an external provider do not use these values.
        if (l.DefaultDatabase != null) suffix.Add("DEFAULT_DATABASE = " + Q(l.DefaultDatabase));
        if (l.DefaultLanguage != null) suffix.Add("DEFAULT_LANGUAGE = " + Q(l.DefaultLanguage));
        switch (l.Type)
        {
            case "WINDOWS_LOGIN":
            case "WINDOWS_GROUP":
                sb.Append($"CREATE LOGIN {Q(l.Name)} FROM WINDOWS");
                if (suffix.Count > 0) sb.Append($" WITH {string.Join(", ", suffix)}");
                break;
            case "SQL_LOGIN":
                // A SQL login gets a password placeholder, which goes first in the WITH list, and
                // a note. CHECK_POLICY is ON unless the source is explicitly false, and
                // CHECK_EXPIRATION is OFF unless the source is explicitly true.
                todo($"Login {l.Name}: the password must be entered manually.");
                suffix.Insert(0, "PASSWORD = N'<password>'");
                suffix.Add("CHECK_POLICY = " + (l.IsPolicyChecked == false ? "OFF" : "ON"));
                suffix.Add("CHECK_EXPIRATION = " + (l.IsExpirationChecked == true ? "ON" : "OFF"));
                sb.Append($"CREATE LOGIN {Q(l.Name)} WITH {string.Join(", ", suffix)}");
                break;
            case "EXTERNAL_LOGIN":
            case "EXTERNAL_GROUP":
                sb.Append($"CREATE LOGIN {Q(l.Name)} FROM EXTERNAL PROVIDER");
                break;
            default:
                // For an unknown type, a comment line and a note are returned instead of a
                // statement. The disable and deny lines below are not added in that case.
                todo($"Login {l.Name} of type {l.Type} must be created manually.");
                return $"-- TODO: create login {Q(l.Name)} ({l.Type}) manually";
        }
        sb.Append(';');
        // The disabled state and a denied server access are set in the same batch, straight after
        // the login is created.
        if (l.IsDisabled) sb.Append($"\nALTER LOGIN {Q(l.Name)} DISABLE;");
        if (!l.HasServerAccess) sb.Append($"\nDENY CONNECT SQL TO {Q(l.Name)};");
        return sb.ToString();
    }

    static string OnOff(bool value) => value ? "ON" : "OFF";

    /// <summary>
    /// Turns the model's level names into the numbers the job procedures take. A null or unknown
    /// level gives 0.
    /// </summary>
    static int NotifyLevel(string? level) => level switch
    {
        "OnSuccess" => 1,
        "OnFailure" => 2,
        "Always" => 3,
        _ => 0
    };

    /// <summary>
    /// Turns the model's step action names into the numbers sp_add_jobstep takes. A null or unknown
    /// action gives 1.
    /// </summary>
    static int StepAction(string? action) => action switch
    {
        "QuitWithFailure" => 2,
        "GoToNextStep" => 3,
        "GoToStep" => 4,
        _ => 1 // QuitWithSuccess
    };

    static readonly HashSet<string> AgentPropertyParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        "auto_start", "sqlserver_restart", "jobhistory_max_rows", "jobhistory_max_rows_per_job", "errorlog_file", "errorlogging_level",
        "error_recipient", "monitor_autostart", "local_host_server", "job_shutdown_timeout", "cmdexec_account", "regular_connections", "host_login_name",
        "login_timeout", "idle_cpu_percent", "idle_cpu_duration", "oem_errorlog", "sysadmin_only", "email_profile", "email_save_in_sent_folder",
        "cpu_poller_enabled", "alert_replace_runtime_tokens", "use_databasemail", "databasemail_profile"
    };

    /// <summary>
    /// Writes a block comment header with both server names, the local generation time and the
    /// batch count. The count is of batches, not of single statements. The manual steps come next,
    /// with duplicates removed.
    /// </summary>
    static string Render(ServerInfo source, ServerInfo target, List<string> batches, List<string> todos)
    {
        var sb = new StringBuilder();
        sb.AppendLine("/*");
        sb.AppendLine("    RalteVia Compare server configuration script");
        sb.AppendLine($"    Source: {source.ServerName}");
        sb.AppendLine($"    Target: {target.ServerName}");
        sb.AppendLine($"    Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"    Statements: {batches.Count}");
        sb.AppendLine();
        sb.AppendLine("    Review every statement before running this script on a production server.");
        if (todos.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("    MANUAL STEPS:");
            foreach (var todo in todos.Distinct())
                sb.AppendLine("    - " + todo);
        }
        sb.AppendLine("*/");
        // When there are no batches, the script is just the header plus a line saying so, with no
        // USE statement.
        if (batches.Count == 0)
        {
            sb.AppendLine("-- No scriptable changes.");
            return sb.ToString();
        }
        // Every batch runs in master and is followed by GO, so each one is sent to the server as
        // its own batch.
        sb.AppendLine("USE [master];");
        sb.AppendLine("GO");
        foreach (var batch in batches)
        {
            sb.AppendLine(batch);
            sb.AppendLine("GO");
        }
        return sb.ToString();
    }
}
