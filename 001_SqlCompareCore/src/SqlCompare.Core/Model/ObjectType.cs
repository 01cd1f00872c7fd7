/*
 * Lists the object kinds a comparison can cover, from database objects to server and agent
 * settings, plus per-table row data. Members take implicit values by position, so inserting one
 * shifts the numbers of all that follow.
 */
namespace SqlCompare.Core.Model;

public enum ObjectType
{
    Schema, Table, View, Procedure, Function, Trigger, Sequence, Synonym,
    UserDefinedType, User, Role, Permission, ExtendedProperty,
    ServerProperty, Configuration, TraceFlag, Login, ServerRole, ServerPermission,
    Credential, LinkedServer, Endpoint, ServerTrigger, Audit, AuditSpecification,
    Database, BackupDevice,
    AgentProperty, AgentJob, AgentAlert, AgentOperator, AgentProxy,
    MailAccount, MailProfile, MailSetting,
    ResourceGovernor, ResourcePool, WorkloadGroup,
    ExtendedEventSession,
    /// <summary>Per-table row data.</summary>
    TableData
}

public enum UserDefinedTypeKind { Alias, Table, Clr }

/// <summary>
/// The Clr-prefixed members are the CLR-implemented counterparts of procedures and of scalar and
/// table functions.
/// </summary>
public enum ModuleKind
{
    View,
    Procedure,
    ScalarFunction,
    InlineTableFunction,
    TableFunction,
    AggregateFunction,
    ClrProcedure,
    ClrScalarFunction,
    ClrTableFunction
}
