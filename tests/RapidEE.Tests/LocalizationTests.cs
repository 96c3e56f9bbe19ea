/*
 * Checks LocalizationHelper text lookup and language switching. It also checks that the neutral
 * and Russian resource sets hold exactly the keys the source passes as literals. Tests that switch
 * language restore English afterwards, because the culture is process-wide.
 */
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using RapidEE.Helpers;
using RapidEE.Resources;

namespace RapidEE.Tests;

public class LocalizationTests
{
    [Fact]
    public void GetStringFormatsTheEnglishTextAndFallsBackToTheKey()
    {
        LocalizationHelper.SetLanguage("English");

        // The arguments fill the text's placeholders in order.
        Assert.Equal("Delete the value \"C:\\x\" from the variable PATH?",
            LocalizationHelper.GetString("ConfirmDeleteValue", @"C:\x", "PATH"));
        // An unknown key returns the key itself.
        Assert.Equal("NoSuchKey", LocalizationHelper.GetString("NoSuchKey"));
    }

    [Fact]
    public void SetLanguageSwitchesTextsCultureAndDonationLinkAndRaisesCultureChangedOnce()
    {
        var raised = 0;
        EventHandler handler = (_, _) => raised++;
        LocalizationHelper.SetLanguage("English");
        LocalizationManager.CultureChanged += handler;
        try
        {
            // Setting the same language twice raises CultureChanged only for the first call.
            LocalizationHelper.SetLanguage("Russian");
            LocalizationHelper.SetLanguage("Russian");

            Assert.Equal(1, raised);
            Assert.Equal("Да", LocalizationHelper.GetString("DialogYes"));
            Assert.EndsWith("/ru/donation/", Branding.DonationUrl);

            // An unknown language name falls back to the English texts and the English donation
            // path.
            LocalizationHelper.SetLanguage("Klingon");
            Assert.Equal("Yes", LocalizationHelper.GetString("DialogYes"));
            Assert.EndsWith("/en/donation/", Branding.DonationUrl);
        }
        finally
        {
            LocalizationManager.CultureChanged -= handler;
            LocalizationHelper.SetLanguage("English");
        }
    }

    [Fact]
    public void BothLanguagesHoldEveryKeyTheCodeUses()
    {
        var source = Path.Combine(RepositoryRoot(), "src");
        // Collects every alphanumeric literal key passed to GetString or L anywhere in the source,
        // skipping files under obj.
        var used = Directory.EnumerateFiles(source, "*.cs", SearchOption.AllDirectories)
            .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"(?:GetString|\bL)\(""([A-Za-z0-9]+)""").Select(m => m.Groups[1].Value))
            .ToHashSet();

        // Equal sorted lists mean that no key is missing or unused in either language.
        Assert.Equal(used.Order(), Keys(CultureInfo.InvariantCulture).Order());
        Assert.Equal(used.Order(), Keys(CultureInfo.GetCultureInfo("ru")).Order());
    }

    private static IEnumerable<string> Keys(CultureInfo culture) =>
        Strings.ResourceManager.GetResourceSet(culture, createIfNotExists: true, tryParents: false)!
            .Cast<System.Collections.DictionaryEntry>()
            .Select(entry => (string)entry.Key);

    private static string RepositoryRoot()
    {
        // Walks up from the test output folder until it reaches a folder that contains
        // src/RapidEE.csproj.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "src", "RapidEE.csproj")))
            directory = directory.Parent!;
        return directory.FullName;
    }
}
