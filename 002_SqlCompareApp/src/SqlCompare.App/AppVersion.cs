using System.Reflection;

namespace SqlCompare.App;

/// <summary>The program's version, "1.2.3", from the assembly.</summary>
public static class AppVersion
{
    public static string Current { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
}
