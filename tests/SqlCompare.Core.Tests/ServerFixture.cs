/*
 * Builds two in-memory ServerInfo graphs, and each call returns new objects. Both sides start from
 * Server and use Job, so the name property, Agent availability and most of the Backup job match,
 * and only the values set per side differ. Each difference here is matched by an assertion in
 * ServerComparisonTests, so a changed value can break expected text, counts or script order there.
 */
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Tests;

/// <summary>Two SQL Server instances, built in code, that differ in configuration, security, Agent, databases and Resource Governor.</summary>
internal static class ServerFixture
{
    public static ServerInfo Source()
    {
        var s = Server("PROD");
        // These three properties differ from the target, so each ignore option has a difference to
        // remove.
        s.Properties["ProductVersion"] = "16.0.4135.4";
        s.Properties["CpuCount"] = "16";
        s.Properties["InstanceDefaultDataPath"] = @"D:\Data\";
        s.Configurations.Add(new ServerConfigurationInfo { Name = "max degree of parallelism", Value = 4, ValueInUse = 4, IsAdvanced = true, IsDynamic = true });
        // Value matches the target but ValueInUse does not, which yields a ValueInUse-only
        // difference.
        s.Configurations.Add(new ServerConfigurationInfo { Name = "backup compression default", Value = 1, ValueInUse = 0, IsDynamic = true });
        s.Logins.Add(new LoginInfo { Name = "app", Type = "SQL_LOGIN", HasServerAccess = true, DefaultDatabase = "Shop", ServerRoles = { "dbcreator" } });
        s.Logins.Add(new LoginInfo { Name = "ops", Type = "WINDOWS_LOGIN", HasServerAccess = true, ServerRoles = { "sysadmin" } });
        s.ServerRoles.Add(new ServerRoleInfo { Name = "auditors", Owner = "sa", Members = { "ops" } });
        // The single linked login has a null LocalLogin and remote name rpt; the script test
        // expects a manual-password note naming rpt.
        var linked = new LinkedServerInfo { Name = "REPORTS", Product = "SQL Server", Provider = "MSOLEDBSQL", DataSource = "rpt01", IsRpcOutEnabled = true };
        linked.Logins.Add(new LinkedLoginInfo { LocalLogin = null, RemoteName = "rpt" });
        s.LinkedServers.Add(linked);
        s.Credentials.Add(new CredentialInfo { Name = "backup", Identity = "svc_backup" });
        // Expected to describe as "every 1 day(s) at 02:00:00", and its FrequencyType 4 appears in
        // the script as @freq_type = 4.
        s.AgentJobs.Add(Job(new AgentJobScheduleInfo { Name = "nightly", IsEnabled = true, FrequencyType = 4, FrequencyInterval = 1, SubdayType = 1, ActiveStartTime = 20000 }));
        s.Databases.Add(new DatabaseSummaryInfo { Name = "Shop", RecoveryModel = "FULL", CompatibilityLevel = 160 });
        // master differs from the target in recovery model, but it is reported only with
        // IncludeSystemDatabases.
        s.Databases.Add(new DatabaseSummaryInfo { Name = "master", RecoveryModel = "SIMPLE", CompatibilityLevel = 160 });
        s.ResourcePools.Add(new ResourcePoolInfo { Name = "default", MaxCpuPercent = 100, MaxMemoryPercent = 100 });
        s.ResourcePools.Add(new ResourcePoolInfo { Name = "ml", IsExternal = true, MaxCpuPercent = 50, MaxMemoryPercent = 20, MaxProcesses = 4 });
        s.ResourceGovernor = new ResourceGovernorInfo { IsEnabled = false };
        // app_rw belongs to monitoring, a role that exists only here, so the script must create
        // the role before adding the member.
        s.Logins.Add(new LoginInfo { Name = "app_rw", Type = "SQL_LOGIN", HasServerAccess = true, ServerRoles = { "monitoring" } });
        s.ServerRoles.Add(new ServerRoleInfo { Name = "monitoring", Members = { "app_rw" } });
        s.ServerPermissions.Add(new ServerPermissionInfo { Class = "SERVER", Permission = "VIEW SERVER STATE", State = "GRANT", Grantee = "ops" });
        s.Audits.Add(new AuditInfo { Name = "Compliance", Type = "FILE", FilePath = @"D:\Audit\", OnFailure = "SHUTDOWN SERVER INSTANCE", IsEnabled = true });
        s.AuditSpecifications.Add(new AuditSpecificationInfo { Name = "Logins", AuditName = "Compliance", IsEnabled = true, Actions = { "FAILED_LOGIN_GROUP", "SUCCESSFUL_LOGIN_GROUP" } });
        // The alert refers to the Backup job by name, which fixes the job-before-alert order in
        // the script.
        s.AgentAlerts.Add(new AgentAlertInfo { Name = "Severity 17", Severity = 17, IsEnabled = true, JobName = "Backup" });
        // The principal is stored as "public (default)", while the script statements name
        // principal public.
        s.MailProfiles.Add(new MailProfileInfo { Name = "alerts", Description = "Alerts", Principals = { "public (default)" } });
        return s;
    }

    public static ServerInfo Target()
    {
        var s = Server("TEST");
        s.Properties["ProductVersion"] = "16.0.1000.6";
        s.Properties["CpuCount"] = "4";
        s.Properties["InstanceDefaultDataPath"] = @"C:\Data\";
        s.Configurations.Add(new ServerConfigurationInfo { Name = "max degree of parallelism", Value = 0, ValueInUse = 0, IsAdvanced = true, IsDynamic = true });
        s.Configurations.Add(new ServerConfigurationInfo { Name = "backup compression default", Value = 1, ValueInUse = 1, IsDynamic = true });
        // ops here lacks sysadmin, which produces the ServerRole detail on the login.
        s.Logins.Add(new LoginInfo { Name = "ops", Type = "WINDOWS_LOGIN", HasServerAccess = true });
        s.Logins.Add(new LoginInfo { Name = "old", Type = "SQL_LOGIN", HasServerAccess = true });
        // FrequencyInterval 2 + 32 with the weekly settings is expected to read "weekly on Monday,
        // Friday … every 30 minute(s) between 00:00:00 and 23:59:59".
        s.AgentJobs.Add(Job(new AgentJobScheduleInfo { Name = "nightly", IsEnabled = true, FrequencyType = 8, FrequencyInterval = 2 + 32, RecurrenceFactor = 1, SubdayType = 4, SubdayInterval = 30, ActiveStartTime = 0, ActiveEndTime = 235959 }));
        s.Databases.Add(new DatabaseSummaryInfo { Name = "Shop", RecoveryModel = "SIMPLE", CompatibilityLevel = 160 });
        s.Databases.Add(new DatabaseSummaryInfo { Name = "master", RecoveryModel = "FULL", CompatibilityLevel = 160 });
        s.ResourcePools.Add(new ResourcePoolInfo { Name = "default", MaxCpuPercent = 100, MaxMemoryPercent = 100 });
        // OldPool and its workload group reports exist only here, so with drops enabled the group
        // and then the pool are dropped.
        s.ResourcePools.Add(new ResourcePoolInfo { Name = "OldPool", MaxCpuPercent = 30, MaxMemoryPercent = 30 });
        s.WorkloadGroups.Add(new WorkloadGroupInfo { Name = "reports", PoolName = "OldPool" });
        s.ResourceGovernor = new ResourceGovernorInfo { IsEnabled = true };
        // DENY here against GRANT in the source leads to a REVOKE followed by a GRANT.
        s.ServerPermissions.Add(new ServerPermissionInfo { Class = "SERVER", Permission = "VIEW SERVER STATE", State = "DENY", Grantee = "ops" });
        s.MailProfiles.Add(new MailProfileInfo { Name = "alerts", Principals = { "public (default)" } });
        return s;
    }

    /// <summary>
    /// Sets both ServerName and the ServerName property to the same name, and sets AgentAvailable
    /// on both sides.
    /// </summary>
    private static ServerInfo Server(string name)
    {
        var s = new ServerInfo { ServerName = name, AgentAvailable = true };
        s.Properties["ServerName"] = name;
        return s;
    }

    /// <summary>
    /// Builds the same one-step Backup job on both sides, so the passed schedule is the only source
    /// of difference.
    /// </summary>
    private static AgentJobInfo Job(AgentJobScheduleInfo schedule)
    {
        var job = new AgentJobInfo { Name = "Backup", IsEnabled = true, Owner = "sa", StartStepId = 1, NotifyLevelEmail = "Never", NotifyLevelEventLog = "OnFailure", DeleteLevel = "Never" };
        job.Steps.Add(new AgentJobStepInfo { StepId = 1, Name = "full", Subsystem = "TSQL", Command = "BACKUP DATABASE Shop TO DISK = 'x'", DatabaseName = "master", OnSuccessAction = "QuitWithSuccess", OnFailAction = "QuitWithFailure" });
        job.Schedules.Add(schedule);
        return job;
    }
}
