/*
 * Lists six authentication options as plain values, starting with Windows at zero.
 */
namespace SqlCompare.App.Models;

public enum AuthenticationMode
{
    Windows,
    SqlServer,
    EntraInteractive,
    EntraPassword,
    EntraIntegrated,
    EntraDefault
}
