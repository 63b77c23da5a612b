/*
 * ActivityString.Resolve returns Text as is for NonLocalizedText and looks it up through the
 * localization manager for LocalizedText, so (LocalizedText, lobby) gives In the lobby with the
 * example's dictionary; DynamicActivityData adds optional overrides and a connect string.
 */
namespace Calviren.Platform;

public enum ActivityStringType { NonLocalizedText, LocalizedText }

public enum ActivityResult { Completed }

public interface ILocalizationManager
{
    string GetLocalizedText(string key);
}

public interface IActivityDefinition
{
    string TitleKey { get; }
    string DetailsKey { get; }
}

public readonly record struct ActivityString(ActivityStringType Type, string Text)
{
    public string Resolve(ILocalizationManager localizationManager) =>
        Type == ActivityStringType.LocalizedText ? localizationManager.GetLocalizedText(Text) : Text;
}

public record struct DynamicActivityData(ActivityString? OverrideTitle, ActivityString? OverrideDetails, string ConnectString);
