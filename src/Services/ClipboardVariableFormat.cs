using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using RapidEE.Models;

namespace RapidEE.Services;

/// <summary>
/// Copies a whole variable (name, values and type) in a clipboard format of the program's own, so
/// it can be pasted into the other tree or another instance. Plain text NAME=value1;value2 goes
/// along for other programs.
/// </summary>
public static class ClipboardVariableFormat
{
    private const string FormatName = "RapidEE.EnvironmentVariable";

    public sealed record VariableData(string Name, IReadOnlyList<string> Values, VariableType Type);

    /// <summary>
    /// The JSON goes in as a stream, which the clipboard carries as raw bytes between processes.
    /// copy: true keeps it after this instance exits.
    /// </summary>
    public static void CopyVariable(string name, List<string> values, VariableType type)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new VariableData(name, values, type));
        var data = new DataObject();
        data.SetData(FormatName, new MemoryStream(json));
        data.SetText($"{name}={string.Join(";", values)}");
        Clipboard.SetDataObject(data, copy: true);
    }

    public static bool ContainsVariable() => Clipboard.ContainsData(FormatName);

    /// <summary>
    /// Null when the clipboard holds no variable, or data in this format that cannot be read.
    /// </summary>
    public static VariableData? TryGetVariable()
    {
        try
        {
            if (Clipboard.GetData(FormatName) is not MemoryStream stream)
            {
                return null;
            }
            var data = JsonSerializer.Deserialize<VariableData>(stream.ToArray());
            return data is { Name.Length: > 0, Values: not null } && Enum.IsDefined(data.Type) ? data : null;
        }
        catch (Exception exception) when (exception is JsonException or ExternalException or NotSupportedException)
        {
            return null;
        }
    }
}
