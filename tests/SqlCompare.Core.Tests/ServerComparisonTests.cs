/*
 * Runs ServerComparer over the two ServerFixture instances and checks the differences it reports
 * for configuration, security, Agent, databases and Resource Governor. The same comparison result
 * then drives ServerObjectDescriber and ServerScriptGenerator. The generator tests assert both the
 * exact statements and their order in the script. Every test builds fresh fixture objects, so no
 * state is shared between tests.
 */
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;
using SqlCompare.Core.Scripting;

namespace SqlCompare.Core.Tests;

public class ServerComparisonTests
{
    /// <summary>
    /// Builds a new source and target on each call; a null options value is passed straight to the
    /// ServerComparer constructor.
    /// </summary>
    private static ComparisonResult Compare(ComparisonOptions? options = null) =>
        new ServerComparer(options).Compare(ServerFixture.Source(), ServerFixture.Target());

    /// <summary>
    /// Assert.Single fails both when no difference matches the type and name and when more than one
    /// does.
    /// </summary>
    private static ObjectDifference Find(ComparisonResult result, ObjectType type, string name) =>
        Assert.Single(result.Differences, d => d.Type == type && d.Name == name);

    [Fact]
    public void Compare_reports_configuration_security_agent_databases_and_pools()
    {
        // With default options, master is left out (asserted further down), while the options test
        // finds it once IncludeSystemDatabases is set.
        var result = Compare();

        Assert.Equal(ComparisonKind.Server, result.Kind);
        Assert.Equal(DifferenceKind.Different, Find(result, ObjectType.Configuration, "max degree of parallelism").Kind);
        Assert.Equal(DifferenceKind.OnlyInSource, Find(result, ObjectType.Login, "app").Kind);
        Assert.Equal(DifferenceKind.OnlyInTarget, Find(result, ObjectType.Login, "old").Kind);
        // ops exists on both sides, so its sysadmin membership, present only in the source,
        // appears as a detail rather than as a whole-login difference.
        Assert.Contains(Find(result, ObjectType.Login, "ops").Details, d => d.Path == "ServerRole [sysadmin]" && d.Kind == DifferenceKind.OnlyInSource);
        Assert.Equal(DifferenceKind.OnlyInSource, Find(result, ObjectType.ServerRole, "auditors").Kind);
        Assert.Equal(DifferenceKind.OnlyInSource, Find(result, ObjectType.LinkedServer, "REPORTS").Kind);
        Assert.Equal(DifferenceKind.OnlyInSource, Find(result, ObjectType.Credential, "backup").Kind);

        // The fixture builds the same Backup job on both sides except for its schedule, so exactly
        // one detail is expected.
        var schedule = Assert.Single(Find(result, ObjectType.AgentJob, "Backup").Details);
        Assert.Equal("Schedule [nightly].Recurrence", schedule.Path);
        // The source schedule (FrequencyType 4, interval 1, ActiveStartTime 20000) is expected to
        // render as the daily text, and the target's weekly schedule as the longer text below.
        Assert.Equal("every 1 day(s) at 02:00:00", schedule.SourceValue);
        Assert.Equal("weekly on Monday, Friday every 1 week(s) every 30 minute(s) between 00:00:00 and 23:59:59", schedule.TargetValue);

        // Both Shop databases have compatibility level 160, so RecoveryModel (FULL vs SIMPLE) is
        // the only detail.
        Assert.Equal("RecoveryModel", Assert.Single(Find(result, ObjectType.Database, "Shop").Details).Path);
        Assert.DoesNotContain(result.Differences, d => d.Name == "master");
        // The pool is stored as "ml" with IsExternal set, but it is reported under the name with
        // the " (external)" suffix.
        Assert.Equal(DifferenceKind.OnlyInSource, Find(result, ObjectType.ResourcePool, "ml (external)").Kind);
        // The default pool has the same limits on both sides, so it appears among the identical
        // objects as a (type, name) tuple.
        Assert.Contains(result.IdenticalObjects, i => i == (ObjectType.ResourcePool, "default"));
    }

    [Fact]
    public void Ignore_options_leave_out_hardware_paths_version_value_in_use_and_system_databases()
    {
        // The first run ignores nothing and includes system databases; the second sets all four
        // ignore flags and leaves system databases at their default.
        var all = Compare(new ComparisonOptions { IncludeSystemDatabases = true });
        var ignoring = Compare(new ComparisonOptions { IgnoreServerHardware = true, IgnoreServerPaths = true, IgnoreServerVersion = true, IgnoreConfigurationValueInUse = true });

        foreach (var name in new[] { "ProductVersion", "CpuCount", "InstanceDefaultDataPath" })
        {
            Find(all, ObjectType.ServerProperty, name);
            Assert.DoesNotContain(ignoring.Differences, d => d.Name == name);
        }
        // The server names differ (PROD vs TEST), yet no ServerName difference is expected even
        // without ignore flags.
        Assert.DoesNotContain(all.Differences, d => d.Name == "ServerName");
        // Both sides have Value 1, and ValueInUse is 0 vs 1, so the single detail is ValueInUse.
        Assert.Equal("ValueInUse", Assert.Single(Find(all, ObjectType.Configuration, "backup compression default").Details).Path);
        Assert.DoesNotContain(ignoring.Differences, d => d.Name == "backup compression default");
        Find(all, ObjectType.Database, "master");
    }

    [Fact]
    public void Describe_finds_each_reported_object_on_its_sides()
    {
        var source = ServerFixture.Source();
        var target = ServerFixture.Target();
        var result = new ServerComparer(new ComparisonOptions { IncludeSystemDatabases = true }).Compare(source, target);

        foreach (var d in result.Differences)
        {
            var s = ServerObjectDescriber.Describe(source, d.Type, d.Name);
            var t = ServerObjectDescriber.Describe(target, d.Type, d.Name);
            // Describe must return null exactly when the object is absent on that side: the source
            // has no text for OnlyInTarget objects, and the target has none for OnlyInSource
            // objects.
            Assert.True((s != null) == (d.Kind != DifferenceKind.OnlyInTarget), $"source text of {d}");
            Assert.True((t != null) == (d.Kind != DifferenceKind.OnlyInSource), $"target text of {d}");
        }

        var pool = ServerObjectDescriber.Describe(source, ObjectType.ResourcePool, "ml (external)");
        Assert.Contains("MaxProcesses: 4", pool);
        Assert.Contains("every 1 day(s) at 02:00:00", ServerObjectDescriber.Describe(source, ObjectType.AgentJob, "Backup"));
    }

    [Fact]
    public void Generate_configures_only_the_selection_and_marks_secrets()
    {
        var source = ServerFixture.Source();
        var target = ServerFixture.Target();
        var result = new ServerComparer().Compare(source, target);
        // Keys come from SyncScriptGenerator.SelectionKey; unselected differences (login old, role
        // auditors, credential backup, backup compression) must stay out of the script, as checked
        // at the end.
        var selection = new[] { (ObjectType.Configuration, "max degree of parallelism"), (ObjectType.Login, "app"), (ObjectType.Login, "ops"),
                (ObjectType.LinkedServer, "REPORTS"), (ObjectType.ResourcePool, "ml (external)"), (ObjectType.AgentJob, "Backup") }
            .Select(s => SyncScriptGenerator.SelectionKey(s.Item1, s.Item2)).ToHashSet();

        var script = new ServerScriptGenerator().Generate(source, target, result, selection);

        Assert.Contains("EXEC sys.sp_configure N'show advanced options', 1;", script);
        Assert.Contains("EXEC sys.sp_configure N'max degree of parallelism', 4;", script);
        // The password is not part of the model, so a placeholder is written and a manual-entry
        // note is added.
        Assert.Contains("CREATE LOGIN [app] WITH PASSWORD = N'<password>'", script);
        Assert.Contains("ALTER SERVER ROLE [dbcreator] ADD MEMBER [app];", script);
        Assert.Contains("ALTER SERVER ROLE [sysadmin] ADD MEMBER [ops];", script);
        Assert.Contains("CREATE EXTERNAL RESOURCE POOL [ml] WITH (MAX_CPU_PERCENT = 50, MAX_MEMORY_PERCENT = 20, MAX_PROCESSES = 4);", script);
        Assert.Contains("sp_addlinkedserver", script);
        Assert.Contains("@rmtpassword = N'<password>'", script);
        Assert.Contains("@freq_type = 4", script);
        Assert.Contains("Login app: the password must be entered manually.", script);
        Assert.Contains("Linked server REPORTS: the password for remote login rpt must be entered manually.", script);

        Assert.DoesNotContain("[old]", script);
        Assert.DoesNotContain("auditors", script);
        Assert.DoesNotContain("CREDENTIAL", script);
        Assert.DoesNotContain("backup compression", script);
    }

    [Fact]
    public void Generate_with_drops_writes_valid_statements_in_an_order_SQL_Server_accepts()
    {
        var source = ServerFixture.Source();
        var target = ServerFixture.Target();
        // No selection is passed, so the whole result is scripted, with drops enabled.
        var script = new ServerScriptGenerator(new ScriptOptions { IncludeDrops = true }).Generate(source, target, new ServerComparer().Compare(source, target));
        // Finds text by ordinal position, fails if it is absent, and returns the index so the
        // order checks below can compare positions.
        int At(string text)
        {
            var index = script.IndexOf(text, StringComparison.Ordinal);
            Assert.True(index >= 0, text);
            return index;
        }

        // Audit specification actions are expected to be joined by a comma, a newline and four
        // spaces.
        At("ADD (FAILED_LOGIN_GROUP),\n    ADD (SUCCESSFUL_LOGIN_GROUP)");
        // The fixture's OnFailure value "SHUTDOWN SERVER INSTANCE" is expected in the ON_FAILURE =
        // SHUTDOWN form.
        At("ON_FAILURE = SHUTDOWN)");
        At("@server = N'REPORTS', @srvproduct = N'SQL Server';");
        // For a linked server with product "SQL Server", no @provider argument is written, even
        // though the model has a provider.
        Assert.DoesNotContain("@provider", script);
        // A membership can only be added after its role exists.
        Assert.True(At("CREATE SERVER ROLE [monitoring]") < At("ALTER SERVER ROLE [monitoring] ADD MEMBER [app_rw]"));
        // The alert names job Backup as its job, so the job must be added first.
        Assert.True(At("sp_add_job @job_name = N'Backup'") < At("sp_add_alert @name = N'Severity 17'"));
        // The workload group reports uses OldPool, so the group is dropped before the pool.
        Assert.True(At("DROP WORKLOAD GROUP [reports]") < At("DROP RESOURCE POOL [OldPool]"));
        // The target's DENY is revoked before the source's GRANT is applied.
        Assert.True(At("REVOKE VIEW SERVER STATE TO [ops]") < At("GRANT VIEW SERVER STATE TO [ops]"));
        Assert.True(At("sysmail_delete_principalprofile_sp @profile_name = N'alerts', @principal_name = N'public';") < At("sysmail_add_principalprofile_sp @profile_name = N'alerts', @principal_name = N'public'"));
        At("ALTER RESOURCE GOVERNOR DISABLE;");
        // The source has Resource Governor disabled and the target has it enabled; no RECONFIGURE
        // may follow the DISABLE statement.
        Assert.DoesNotContain("RECONFIGURE;", script[At("ALTER RESOURCE GOVERNOR DISABLE;")..]);
    }
}
