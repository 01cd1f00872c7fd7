using SqlCompare.Core.Model;

namespace SqlCompare.Core.Scripting;

/// <summary>Direction of a generated extended-property operation.</summary>
public enum ExtendedPropertyAction { Add, Update, Drop }
