// Stand-in for Gemstone.Configuration (the Gemstone library is not served here), written from
// ICCPConfigLoader's calls alone: settings defined in code, read from and saved to an INI file.
// Settings kept in SQLite are not part of this stand-in.
using System.ComponentModel;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Gemstone.Configuration;

public enum ConfigurationOperation
{
    Disabled,
    ReadWrite
}

/// <summary>
/// A class that defines its settings, each with a default and a description, under a category.
/// </summary>
public interface IDefineSettings
{
    static abstract void DefineSettings(Settings settings, string settingsCategory);
}

public static class INIConfigurationExtensions
{
    public enum INIGenerationOption
    {
        /// <summary>Every setting is written with its description; a value at its default is left empty.</summary>
        FullDescriptionEmptyValues
    }

    /// <summary>
    /// Adds the INI file of the given settings, when they use one, to the configuration builder.
    /// </summary>
    public static IConfigurationBuilder ConfigureGemstoneDefaults(this IConfigurationBuilder builder, Settings settings)
    {
        if (settings.INIFile != ConfigurationOperation.Disabled)
            builder.AddIniFile(settings.INIFilePath, optional: true, reloadOnChange: false);

        return builder;
    }
}

/// <summary>
/// Settings grouped in categories. A category's dynamic section defines a setting when it is given a
/// (default, description) tuple, and gives back the setting's value in its default's type.
/// </summary>
public class Settings
{
    public const string INIFileName = "settings.ini";

    private readonly OrderedDictionary<string, SettingsSection> m_sections = new(StringComparer.OrdinalIgnoreCase);
    private IConfiguration? m_configuration;

    public ConfigurationOperation SQLite { get; set; }

    public ConfigurationOperation INIFile { get; set; }

    /// <summary>
    /// Folder of the INI file.
    /// </summary>
    public string ConfiguredINIPath { get; set; } = string.Empty;

    public INIConfigurationExtensions.INIGenerationOption INIGenerationOption { get; set; }

    public string INIFilePath => Path.Combine(ConfiguredINIPath, INIFileName);

    public dynamic this[string category]
    {
        get
        {
            if (!m_sections.TryGetValue(category, out SettingsSection? section))
                m_sections[category] = section = new SettingsSection(this, category);

            return section;
        }
    }

    public void Bind(IConfigurationBuilder builder) => m_configuration = builder.Build();

    internal string? GetConfiguredValue(string category, string name) => m_configuration?[$"{category}:{name}"];

    /// <summary>
    /// Writes every defined setting to the INI file under its category, its description as a comment.
    /// A value at its default is written empty and a value the file set is kept. Without forceSave an
    /// existing file is left as it is.
    /// </summary>
    public void Save(bool forceSave)
    {
        if (INIFile != ConfigurationOperation.ReadWrite || (!forceSave && File.Exists(INIFilePath)))
            return;

        StringBuilder ini = new();

        foreach ((string category, SettingsSection section) in m_sections)
        {
            ini.AppendLine($"[{category}]");

            foreach ((string name, (object defaultValue, string description)) in section.Definitions)
            {
                string value = GetConfiguredValue(category, name) ?? string.Empty;

                if (value == TypeDescriptor.GetConverter(defaultValue).ConvertToInvariantString(defaultValue))
                    value = string.Empty;

                ini.AppendLine($"; {description}");
                ini.AppendLine($"{name}={value}");
                ini.AppendLine();
            }
        }

        Directory.CreateDirectory(ConfiguredINIPath);
        File.WriteAllText(INIFilePath, ini.ToString());
    }

    private sealed class SettingsSection(Settings settings, string category) : DynamicObject
    {
        public readonly OrderedDictionary<string, (object Default, string Description)> Definitions = new(StringComparer.OrdinalIgnoreCase);

        public override bool TrySetMember(SetMemberBinder binder, object? value)
        {
            if (value is not ITuple { Length: 2 } definition || definition[0] is not { } defaultValue || definition[1] is not string description)
                return false;

            Definitions[binder.Name] = (defaultValue, description);
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object? result) => TryGetValue(binder.Name, out result);

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object? result) => TryGetValue((string)indexes[0], out result);

        // An empty or missing value means the default.
        private bool TryGetValue(string name, out object? result)
        {
            result = null;

            if (!Definitions.TryGetValue(name, out (object Default, string Description) setting))
                return false;

            string? value = settings.GetConfiguredValue(category, name);
            result = string.IsNullOrEmpty(value) ? setting.Default : TypeDescriptor.GetConverter(setting.Default).ConvertFromInvariantString(value);
            return true;
        }
    }
}
