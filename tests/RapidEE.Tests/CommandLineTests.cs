/*
 * Drives CommandLineService.Process with two in-memory environment stores and counting callbacks.
 * Each test checks exit codes, which store was opened and with what access, the stored text and
 * registry kind, the broadcast and help counts, and the .reg backup output. xUnit builds a new
 * instance for each test, so stores and counters start empty every time.
 */
using System.Text;
using Microsoft.Win32;
using RapidEE.Models;
using RapidEE.Services;

namespace RapidEE.Tests;

public class CommandLineTests
{
    private readonly InMemoryStore _machine = new();
    private readonly InMemoryStore _user = new();
    /// <summary>
    /// Records every store request in order: true for the machine store, and whether write access
    /// was asked.
    /// </summary>
    private readonly List<(bool IsMachine, bool Writable)> _opened = [];
    private int _broadcasts;
    private int _helps;
    /// <summary>
    /// Set to false to make Open return null, as if neither environment key could be opened.
    /// </summary>
    private bool _storesOpen = true;

    /// <summary>
    /// Returns the exit code of one command line; broadcasts and help requests are only counted.
    /// </summary>
    private int Run(params string[] args) => CommandLineService.Process(args, Open, () => _broadcasts++, () => _helps++);

    private ICommandLineEnvironmentStore? Open(bool isMachine, bool writable)
    {
        _opened.Add((isMachine, writable));
        return _storesOpen ? (isMachine ? _machine : _user) : null;
    }

    [Fact]
    public void EditingSwitchesChangeTheStoredValueAndBroadcast()
    {
        // Set, append and insert at the front build A;B;C. The /i form shows that a slash prefix
        // is accepted like a dash.
        Assert.Equal(0, Run("-S", "-M", "P", "B"));
        Assert.Equal(0, Run("-A", "-M", "P", "C"));
        Assert.Equal(0, Run("/i", "-M", "P", "A"));
        Assert.Equal("A;B;C", _machine.GetValue("P"));

        // Two appends that differ only in case, followed by one remove, leave no copy of the path
        // behind.
        Assert.Equal(0, Run("-A", "-M", "P", @"c:\x"));
        Assert.Equal(0, Run("-A", "-M", "P", @"C:\X"));
        Assert.Equal(0, Run("-R", "-M", "P", @"C:\x"));
        Assert.Equal("A;B;C", _machine.GetValue("P"));

        // Seeded with an empty entry and a case variant of a. Append combined with -C gives a;b,
        // so both of those are gone.
        _machine.SetValue("Q", "a;;A;", RegistryValueKind.String);
        Assert.Equal(0, Run("-A", "-C", "-M", "Q", "b"));
        Assert.Equal("a;b", _machine.GetValue("Q"));

        // Delete removes the value entirely, so its kind reads as null; the trailing argument is
        // not used.
        Assert.Equal(0, Run("-D", "-M", "Q", "ignored"));
        Assert.Null(_machine.GetValueKind("Q"));
        // Eight successful edits, one broadcast each: three, three, one and one.
        Assert.Equal(8, _broadcasts);
    }

    [Fact]
    public void KindSwitchesWinOtherwiseAnExistingValueKeepsItsKindAndANewOneIsRegSz()
    {
        // Without -M the user store is used.
        _user.SetValue("OLD", "x", RegistryValueKind.ExpandString);

        // With no kind switch, an existing REG_EXPAND_SZ keeps its kind. -N forces REG_SZ, a new
        // name defaults to REG_SZ, and -E gives REG_EXPAND_SZ.
        Run("-S", "OLD", "y");
        Assert.Equal(RegistryValueKind.ExpandString, _user.GetValueKind("OLD"));
        Run("-S", "-N", "OLD", "y");
        Assert.Equal(RegistryValueKind.String, _user.GetValueKind("OLD"));
        Run("-S", "NEW", "y");
        Assert.Equal(RegistryValueKind.String, _user.GetValueKind("NEW"));
        Run("-S", "-E", "NEWER", "%NEW%");
        Assert.Equal(RegistryValueKind.ExpandString, _user.GetValueKind("NEWER"));
    }

    [Fact]
    public void MachineAndUserSwitchesPickTheStoreAndTheLastOneWins()
    {
        Run("-S", "-M", "A", "1");
        Run("-S", "-U", "B", "2");
        Run("-S", "C", "3");
        // When both switches are given the later one wins, so D lands in the machine store.
        Run("-S", "-U", "-M", "D", "4");

        // Edits always open their store writable.
        Assert.Equal([(true, true), (false, true), (false, true), (true, true)], _opened);
        Assert.Equal(["A", "D"], _machine.Values.Keys.Order());
        Assert.Equal(["B", "C"], _user.Values.Keys.Order());
    }

    [Fact]
    public void MissingNameOrStoreFailsHelpAndNoArgumentsDoNot()
    {
        // A missing variable name after the switches gives exit code 1.
        Assert.Equal(1, Run("-S", "-M"));
        _storesOpen = false;
        // An unavailable store also gives 1, with no broadcast and no write.
        Assert.Equal(1, Run("-S", "-M", "P", "v"));
        Assert.Equal(0, _broadcasts);
        Assert.Empty(_machine.Values);

        // Help returns 0 and calls the help callback once; an empty argument list returns -1.
        Assert.Equal(0, Run("-?"));
        Assert.Equal(1, _helps);
        Assert.Equal(-1, Run());
    }

    [Fact]
    public void BackupExportsTheScopesChosenToTheNamedFile()
    {
        _machine.SetValue("M", "m", RegistryValueKind.String);
        _user.SetValue("U", "u", RegistryValueKind.ExpandString);
        var exports = new List<(string File, List<EnvironmentVariable>? Machine, List<EnvironmentVariable>? User)>();
        // The exporter callback receives the file name and one list per scope, with null for a
        // scope that was not chosen.
        int Export(params string[] args) =>
            CommandLineService.Process(args, Open, () => _broadcasts++, () => _helps++, (f, m, u) => exports.Add((f, m, u)));

        // -B alone exports both scopes; -M or -U narrows it to one, and both switches together
        // give both again.
        Assert.Equal(0, Export("-B", "all.reg"));
        Assert.Equal(0, Export("-B", "-M", "machine.reg"));
        Assert.Equal(0, Export("-B", "-U", "user.reg"));
        Assert.Equal(0, Export("-B", "-M", "-U", "both.reg"));

        Assert.Equal(["all.reg", "machine.reg", "user.reg", "both.reg"], exports.Select(e => e.File));
        Assert.Equal([true, true, false, true], exports.Select(e => e.Machine is not null));
        Assert.Equal([true, false, true, true], exports.Select(e => e.User is not null));
        // The user value's REG_EXPAND_SZ kind arrives as VariableType.ExpandString.
        Assert.Equal(VariableType.ExpandString, exports[0].User!.Single().VariableType);
        // Backup only reads, so every store was opened without write access.
        Assert.All(_opened, open => Assert.False(open.Writable));

        _storesOpen = false;
        // With no store available the backup returns 1 and the exporter is never called.
        Assert.Equal(1, Export("-B", "none.reg"));
        Assert.Equal(4, exports.Count);
    }

    [Fact]
    public void BackupWritesARegFileThatRegeditReads()
    {
        _machine.SetValue("Quoted", @"C:\My ""App""", RegistryValueKind.String);
        _user.SetValue("Path", @"%SystemRoot%\bin", RegistryValueKind.ExpandString);
        var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.reg");
        try
        {
            // Without an exporter callback, Process writes the .reg file itself.
            Assert.Equal(0, Run("-B", file));

            var bytes = File.ReadAllBytes(file);
            // The file starts with the UTF-16 little-endian byte order mark, and its lines end
            // with CRLF.
            Assert.Equal([0xFF, 0xFE], bytes[..2]);
            var lines = Encoding.Unicode.GetString(bytes[2..]).Split("\r\n");
            Assert.Equal("Windows Registry Editor Version 5.00", lines[0]);
            Assert.Contains(@"[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment]", lines);
            Assert.Contains(@"[HKEY_CURRENT_USER\Environment]", lines);
            // In a REG_SZ line, backslashes are doubled and quotes are escaped with a backslash.
            Assert.Contains(@"""Quoted""=""C:\\My \""App\""""", lines);

            // REG_EXPAND_SZ is written as hex(2): comma-separated bytes of the UTF-16 text.
            // Decoding them back shows that the terminating null character is included.
            var hex = lines.Single(line => line.StartsWith("\"Path\"=hex(2):"))["\"Path\"=hex(2):".Length..];
            var value = Encoding.Unicode.GetString(hex.Split(',').Select(b => Convert.ToByte(b, 16)).ToArray());
            Assert.Equal("%SystemRoot%\\bin\0", value);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void BackupLeavesOutReadOnlyVariables()
    {
        var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.reg");
        try
        {
            // A null machine list produces no HKLM section. The read-only USERNAME is left out of
            // the user section while TEMP is written.
            BackupService.ExportToReg(file, null,
                [new EnvironmentVariable("USERNAME", VariableType.String, readOnly: true, ["me"]),
                 new EnvironmentVariable("TEMP", VariableType.String, values: ["t"])]);

            var text = File.ReadAllText(file);
            Assert.DoesNotContain("HKEY_LOCAL_MACHINE", text);
            Assert.DoesNotContain("USERNAME", text);
            Assert.Contains("\"TEMP\"=\"t\"", text);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
