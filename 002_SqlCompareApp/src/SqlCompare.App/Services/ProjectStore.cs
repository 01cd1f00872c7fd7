/*
 * Reads and writes project files as JSON using JsonDefaults. Passwords are encrypted through
 * CredentialProtector on save and decrypted on load, and both calls record the path in FilePath.
 */
using System.IO;
using System.Text.Json;
using SqlCompare.App.Models;

namespace SqlCompare.App.Services;

public static class ProjectStore
{
    public const string Extension = ".sqlcmp";
    public const string Filter = "RalteVia Compare projects (*.sqlcmp)|*.sqlcmp|All files (*.*)|*.*";

    public static Project Load(string path)
    {
        var json = File.ReadAllText(path);
        // A file holding the JSON literal null deserialises to null and is rejected here.
        var project = JsonSerializer.Deserialize<Project>(json, JsonDefaults.Options)
            ?? throw new InvalidDataException("The project file is empty.");

        project.FilePath = path;
        foreach (var connection in new[] { project.Source, project.Target })
        {
            if (connection.SavePassword && connection.ProtectedPassword is not null)
            {
                // Unprotect returns null when the value cannot be decrypted, so the password ends
                // up empty rather than failing the load.
                connection.Password = CredentialProtector.Unprotect(connection.ProtectedPassword);
            }
        }
        return project;
    }

    public static void Save(Project project, string path)
    {
        foreach (var connection in new[] { project.Source, project.Target })
        {
            // This mutates the project passed in; with SavePassword off the protected value is
            // cleared, so no password reaches the file.
            connection.ProtectedPassword = connection.SavePassword
                ? CredentialProtector.Protect(connection.Password)
                : null;
        }

        // Path.GetDirectoryName must not return null, so path needs a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(project, JsonDefaults.Options));
        project.FilePath = path;
    }
}
