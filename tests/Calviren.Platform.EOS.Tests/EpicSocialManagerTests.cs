using Calviren.Platform.EOS.Common;
using Calviren.Platform.EOS.Social;
using Epic.OnlineServices;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.CustomInvites;
using Epic.OnlineServices.Platform;
using Epic.OnlineServices.Presence;
using SocialExample;
using UnityEngine;
using Xunit;

namespace Calviren.Platform.EOS.Tests;

// One class, so that its tests run one at a time: they share the stand-in service and Application.platform.
public class EpicSocialManagerTests
{
    private static readonly PlatformInterface _friendPlatform = EpicPlatformInterface.InitializeSDK(new ExampleEpicPlatformSettings());
    private static ulong _lastSteamID = 76561198000000000;

    private class Game
    {
        public readonly ulong SteamID;
        public readonly string Folder;
        public readonly SteamPlatformManager Platform;
        public readonly EpicSocialManager Social;
        public readonly List<SocialUserEventType> Events = new();
        public readonly List<string> Invites = new();

        public Game(ulong steamID = 0, string folder = null, bool issuesSessionTickets = true)
        {
            // Zero means a new player; passing an earlier Game's SteamID and Folder stands for the
            // same player starting the game again with its saved cache.
            SteamID = steamID == 0 ? Interlocked.Increment(ref _lastSteamID) : steamID;
            Folder = folder ?? Directory.CreateTempSubdirectory().FullName;
            Platform = new SteamPlatformManager(SteamID, issuesSessionTickets);
            var localization = new DictionaryLocalizationManager(new() { ["menu"] = "In the menu", ["lap"] = "Lap 2" });
            Social = new EpicSocialManager(Platform, localization, new ExampleEpicPlatformSettings(), new FolderFileSystemManager(Folder));
            // Events are kept in arrival order, so SignOutEndsTheLoginAndForgetsTheLink can
            // compare the whole sequence.
            Social.OnUserEvent += (sender, eventType) => Events.Add(eventType);
            Social.OnGameInviteAccepted += (sender, payload) => Invites.Add(payload);
            Social.Initialize();
        }

        /// <summary>
        /// Read afresh from the signed-in user on each access, so a refreshed login shows up as a
        /// different object, which ExpiringLoginIsRefreshed checks by reference.
        /// </summary>
        public EpicSocialData Data => Social.SignedInUser.GetSocialData<EpicSocialData>();
    }

    // ends in 10 s when no tick delivers the callbacks
    private static async Task SignIn(Game game, bool allowUI) =>
        await game.Social.SignInPrimary(allowUI, new CancellationTokenSource(10000).Token);

    private static async Task<Game> SignedIn(Game game = null)
    {
        await SignIn(game ??= new Game(), true);
        return game;
    }

    /// <summary>
    /// Polls at most 200 times, 25 ms apart (about 5 s), then asserts, so a condition that never
    /// holds fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }

    /// <summary>
    /// Without UI an account that needs the portal or linking must fail with AuthenticationFailed
    /// rather than opening anything.
    /// </summary>
    private static async Task AssertAuthenticationFails(Game game) =>
        Assert.True((await Assert.ThrowsAsync<PlatformErrorException>(() => SignIn(game, false))).Error.Is(SocialErrorCode.AuthenticationFailed));

    private static async Task Play(Game game, string detailsKey, string connectString) =>
        await game.Social.SetActivity(new ExampleActivity("Racing", detailsKey), new DynamicActivityData { ConnectString = connectString });

    /// <summary>
    /// Presence is read through _friendPlatform, as another user sees it; presence.Value throws if
    /// CopyPresence found nothing.
    /// </summary>
    private static string Presence(Game game)
    {
        var options = new CopyPresenceOptions { TargetUserId = game.Data.UserInfoData.UserId };
        _friendPlatform.GetPresenceInterface().CopyPresence(ref options, out Info? presence);
        return presence.Value.RichText;
    }

    // the payload the friend's game gets when the friend accepts the invite in the overlay
    private static async Task<string> AcceptedInvite(Game sender, Game friend)
    {
        // The accept only notifies the friend while it holds a Connect login, and the payload
        // reaches friend.Invites asynchronously, hence the polling; [^1] takes the latest payload.
        CustomInvitesInterface.SendInviteFromOverlay(sender.Data.ProductUserID, friend.Data.ProductUserID);
        CustomInvitesInterface.AcceptInviteInOverlay(friend.Data.ProductUserID, sender.Data.ProductUserID);
        await Until(() => friend.Invites.Count > 0);
        return friend.Invites[^1];
    }

    [Fact]
    public async Task InitializeTicksThePlatformAndDisposeEndsIt()
    {
        Game game = await SignedIn();
        game.Social.Dispose();

        Assert.False(game.Social.Initialized);
        Assert.Equal(Result.NotFound, ConnectInterface.AnnounceAuthExpiration(game.Data.ProductUserID));
    }

    [Fact]
    public void OverlayInvitesAreSupportedOnlyOnWindows()
    {
        Game game = new Game();
        // Leaves Application.platform at LinuxPlayer, the last value, so tests needing Windows set
        // it themselves.
        foreach (RuntimePlatform platform in Enum.GetValues<RuntimePlatform>())
        {
            Application.platform = platform;
            Assert.True(game.Social.SupportsFeature(SocialManagerFeature.GameInvitesReceived));
            Assert.Equal(platform is RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor, game.Social.SupportsFeature(SocialManagerFeature.OverlayInvites));
        }
    }

    [Fact]
    public async Task SteamUserSignsInWithoutUIOnceLinked()
    {
        Game game = new Game();
        // The first attempt without UI fails because the Steam account isn't linked yet; signing
        // in with UI links it.
        await AssertAuthenticationFails(game);
        await SignedIn(game);

        // Same Steam id and folder, so the cached link lets it sign in without UI and get equal
        // data.
        var again = new Game(game.SteamID, game.Folder);
        await SignIn(again, false);
        Assert.Equal(game.Data, again.Data);
    }

    [Fact]
    public async Task WithoutNetworkTokenThePortalSignsInThenPersistentAuth()
    {
        // With no session ticket there is no Steam token, so the portal signs in; a second Game
        // with a new id and folder then gets the same Epic account through PersistentAuth, so only
        // UserInfoData is compared.
        Game game = new Game(issuesSessionTickets: false);
        await AssertAuthenticationFails(game);
        await SignedIn(game);

        Game again = new Game(issuesSessionTickets: false);
        await SignIn(again, false);
        Assert.Equal(game.Data.UserInfoData, again.Data.UserInfoData);
    }

    [Fact]
    public async Task SignOutEndsTheLoginAndForgetsTheLink()
    {
        Game game = await SignedIn();
        // Built before signing out, while Data still holds the account id.
        var options = new CopyIdTokenOptions { AccountId = game.Data.UserInfoData.UserId };

        await game.Social.SignOut();

        Assert.Equal(new[] { SocialUserEventType.SignedIn, SocialUserEventType.SigningOut, SocialUserEventType.SignedOut }, game.Events);
        // The Epic login is gone, the cache no longer names the Steam id, and the social data is
        // detached from the platform user.
        Assert.Equal(Result.NotFound, _friendPlatform.GetAuthInterface().CopyIdToken(ref options, out _));
        Assert.DoesNotContain(game.SteamID.ToString(), File.ReadAllText(Path.Combine(game.Folder, "EOSCache.json")));
        Assert.Null(game.Platform.PrimaryUser.GetSocialData<EpicSocialData>());

        // signing out of the platform signs out of EOS too
        await SignedIn(game);
        game.Platform.SignOutPrimaryUser();
        await Until(() => game.Social.SignedInUser == null);
    }

    [Fact]
    public async Task SetActivityShowsPresenceAndOffersTheConnectString()
    {
        // Two signed-in players: game sets activity, friend receives its invites.
        Game game = await SignedIn(), friend = await SignedIn();

        // "lap" localizes to "Lap 2" and joins the activity name as "Racing - Lap 2"; the connect
        // string becomes the invite payload.
        await Play(game, "lap", "race=6");
        Assert.Equal("Racing - Lap 2", Presence(game));
        Assert.Equal("race=6", await AcceptedInvite(game, friend));

        var menu = new ActivityString(ActivityStringType.LocalizedText, "menu");
        // OverrideTitle replaces the whole presence text with the localized "menu" entry.
        await game.Social.SetActivity(new ExampleActivity("Racing", null), new DynamicActivityData { OverrideTitle = menu });
        Assert.Equal("In the menu", Presence(game));
    }

    [Fact]
    public async Task StopCurrentActivityClearsPresenceAndInvite()
    {
        Game game = await SignedIn(), friend = await SignedIn();
        await Play(game, null, "race=7");

        await game.Social.StopCurrentActivity(ActivityResult.Completed);

        // After stopping, both presence text and the invite payload are empty strings, not the old
        // values.
        Assert.Equal("", Presence(game));
        Assert.Equal("", await AcceptedInvite(game, friend));
    }

    [Fact]
    public async Task OverlayInvitesOfferTheConnectStringOnWindowsOnly()
    {
        Game game = await SignedIn(), friend = await SignedIn();

        Application.platform = RuntimePlatform.WindowsPlayer;
        await game.Social.InviteFriendsWithOverlay("party=8");
        Assert.Equal("party=8", await AcceptedInvite(game, friend));
        // A whitespace-only connect string is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(async () => await game.Social.InviteFriendsWithOverlay(" "));

        Application.platform = RuntimePlatform.LinuxPlayer;
        // Off Windows the overlay call throws NotSupportedException, matching SupportsFeature.
        await Assert.ThrowsAsync<NotSupportedException>(async () => await game.Social.InviteFriendsWithOverlay("party=8"));
    }

    [Fact]
    public async Task InviteSentWhileTheGameWasClosedIsAcceptedRightAfterSignIn()
    {
        Game game = await SignedIn(), friend = await SignedIn();
        await Play(game, null, "race=9");
        // Disposing the friend drops its Connect login, so the invite sent next stays held and
        // undelivered.
        friend.Social.Dispose();
        CustomInvitesInterface.SendInviteFromOverlay(game.Data.ProductUserID, friend.Data.ProductUserID);

        Game restarted = await SignedIn(new Game(friend.SteamID, friend.Folder));

        // No accept happens in the overlay: the held invite is delivered when the restarted game
        // logs in, and the manager is expected to raise OnGameInviteAccepted for it exactly once.
        Assert.Equal(new[] { "race=9" }, restarted.Invites);
    }

    [Fact]
    public async Task ExpiringLoginIsRefreshed()
    {
        Game game = await SignedIn();
        EpicSocialData data = game.Data;

        Assert.Equal(Result.Success, ConnectInterface.AnnounceAuthExpiration(data.ProductUserID));

        // signed in again, not out
        await Until(() => !ReferenceEquals(data, game.Data));
    }

    [Fact]
    public async Task CallsBeforeSignInAndAMissingIdAreRefused()
    {
        Game game = new Game();
        // SetActivity before any sign-in throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Play(game, null, "race=10"));

        // An empty DeploymentId makes SDK initialization fail with EpicNativeException.
        Assert.Throws<EpicNativeException>(() => EpicPlatformInterface.InitializeSDK(new ExampleEpicPlatformSettings(DeploymentId: "")));
    }
}
