/*
 * Supplies the settings file path: the one passed in, or settings.json in a subfolder of local
 * application data.
 */
using System;
using System.IO;

namespace RapidEE.Services;

public sealed class SettingsPathProvider
{
    public SettingsPathProvider(string? settingsPath = null)
    {
        SettingsPath = settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RapidEE",
            "settings.json");
    }

    public string SettingsPath { get; }
}
