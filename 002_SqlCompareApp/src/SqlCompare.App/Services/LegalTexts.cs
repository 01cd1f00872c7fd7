using System.IO;
using System.Reflection;

namespace SqlCompare.App.Services;

/// <summary>
/// The licence and the third-party notices ship as embedded texts, so the Help
/// menu can show the version the installation was built against rather than a
/// copy that can drift from the binary.
/// </summary>
public static class LegalTexts
{
    public const string EulaFileName = "EULA.md";
    public const string NoticesFileName = "THIRD-PARTY-NOTICES.txt";

    public static string Eula => Load(EulaFileName);
    public static string ThirdPartyNotices => Load(NoticesFileName);

    private static string Load(string fileName)
    {
        var assembly = typeof(LegalTexts).Assembly;
        // Resource names carry a namespace and folder prefix, so the match is on the suffix. If
        // several names share the ending, the first one wins.
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        if (resource is not null)
        {
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream is not null)
            {
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
        }

        // Fall back to a copy next to the executable.
        var onDisk = Path.Combine(AppContext.BaseDirectory, fileName);
        // A missing text never throws; the caller gets a placeholder message instead.
        return File.Exists(onDisk)
            ? File.ReadAllText(onDisk)
            : fileName + " is not available in this installation. See https://www.raltevia.com/sqlcompare.";
    }
}
