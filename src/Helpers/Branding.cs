/*
 * Holds the public site address and builds a donation link that follows the current UI culture.
 */
using System.Windows;
using WPFLocalizeExtension.Engine;

namespace RapidEE.Helpers;

public static class Branding
{
    public const string WebsiteUrl = "https://envtool.example";

    public static string DonationUrl
    {
        get
        {
            // Only Russian gets its own path segment; any other language, such as German "de",
            // falls back to "en".
            string segment = LocalizeDictionary.Instance.Culture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";
            return $"https://envtool.example/{segment}/donation/";
        }
    }
}
