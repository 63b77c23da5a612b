/*
 * Runs the sample end to end: reads an optional Steam id and connect string from args and builds
 * the example managers. It then initializes the Epic social manager, signs the primary user in,
 * sets and stops an activity and signs out. It exits 0, or 1 when a PlatformErrorException is
 * thrown.
 */
using Calviren.Platform;
using Calviren.Platform.EOS.Social;
using SocialExample;

// The game's part: dotnet run --project examples/SocialExample -- [steam id] [connect string]
ulong steamID = args.Length > 0 ? ulong.Parse(args[0]) : 76561197960287930;
string connectString = args.Length > 1 ? args[1] : "lobby=1";

var localization = new DictionaryLocalizationManager(new() { ["lobby"] = "In the lobby" });
var saveFolder = new FolderFileSystemManager(Path.Combine(Path.GetTempPath(), "calviren-example"));
// using var disposes the manager when the top-level code ends, on either return.
using var socialManager = new EpicSocialManager(new SteamPlatformManager(steamID), localization, new ExampleEpicPlatformSettings(), saveFolder);
socialManager.OnUserEvent += (sender, eventType) => Console.WriteLine($"User event: {eventType}");
socialManager.OnGameInviteAccepted += (sender, payload) => Console.WriteLine($"Game invite accepted: {payload}");

try
{
    await socialManager.Initialize();
    Console.WriteLine($"Game invites received: {socialManager.SupportsFeature(SocialManagerFeature.GameInvitesReceived)}");
    Console.WriteLine($"Overlay invites: {socialManager.SupportsFeature(SocialManagerFeature.OverlayInvites)}");

    await socialManager.SignInPrimary(allowUI: true);
    var socialData = socialManager.SignedInUser.GetSocialData<EpicSocialData>();
    Console.WriteLine($"Epic account {socialData.UserInfoData.UserId}, product user {socialData.ProductUserID}");

    var lobby = new ActivityString(ActivityStringType.LocalizedText, "lobby");
    // The details override is a LocalizedText string, so ActivityString.Resolve with this
    // dictionary turns lobby into In the lobby.
    await socialManager.SetActivity(new ExampleActivity("Example Game", null), new DynamicActivityData(null, lobby, connectString));

    await socialManager.StopCurrentActivity(ActivityResult.Completed);
    await socialManager.SignOut();
    return 0;
}
catch (PlatformErrorException e)
{
    Console.WriteLine($"Platform error: {e.Error.Code}");
    return 1;
}
