/*
 * Option records that pair a stored value with shown text; each ToString returns that text, so a
 * list that displays the record directly shows it instead of the default record printout.
 */
namespace Selrilix.App.ViewModels;

public record ProviderOption(string Value, string DisplayName)
{
    public override string ToString() => DisplayName;
}

public record SettingsSection(string Key, string Icon, string Title)
{
    public override string ToString() => Title;
}

public record WhisperModelOption(string FileName, string DisplayName)
{
    public override string ToString() => DisplayName;
}

public record PluginCreationAgentOption(string Tag, string Label)
{
    public override string ToString() => Label;
}
