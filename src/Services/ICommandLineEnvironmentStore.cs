using Microsoft.Win32;

namespace RapidEE.Services;

/// <summary>
/// The one environment key a command-line action reads and writes.
/// </summary>
public interface ICommandLineEnvironmentStore : IDisposable
{
    string GetValue(string name);

    RegistryValueKind? GetValueKind(string name);

    IReadOnlyList<(string Name, string Value, RegistryValueKind Kind)> GetValues();

    void SetValue(string name, string value, RegistryValueKind kind);

    void DeleteValue(string name);
}
