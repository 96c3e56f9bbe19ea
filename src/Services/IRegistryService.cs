using RapidEE.Models;

namespace RapidEE.Services;

/// <summary>
/// Where a tree loads its variables from and saves them to.
/// </summary>
public interface IRegistryService
{
    List<EnvironmentVariable> Load(ExclusionService exclusions);

    void Save(IEnumerable<EnvironmentVariable> variables);

    IReadOnlyDictionary<string, string> LoadUserShellFolders();
}
