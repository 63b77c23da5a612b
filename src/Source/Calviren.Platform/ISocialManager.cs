/*
 * Social manager contract: initialize, sign the primary user in with or without UI, set and stop
 * activities and open overlay invites. Events report sign-in changes and accepted invite payloads,
 * passing the manager as sender. SupportsFeature answers for received game invites and overlay
 * invites, and the owner disposes the manager, as Program does with using.
 */
using Cysharp.Threading.Tasks;

namespace Calviren.Platform;

public delegate void SocialUserEventHandler(ISocialManager sender, SocialUserEventType eventType);
public delegate void GameInviteHandler(ISocialManager sender, string payload);

public enum SocialUserEventType { SignedIn, SigningOut, SignedOut }

public enum SocialManagerFeature { GameInvitesReceived, OverlayInvites }

public enum SocialErrorCode { UserCancelledSignIn, AuthenticationFailed }

public interface ISocialManager : IDisposable
{
    event SocialUserEventHandler OnUserEvent;
    event GameInviteHandler OnGameInviteAccepted;

    bool Initialized { get; }
    ILocalUser SignedInUser { get; }

    UniTask Initialize(CancellationToken cancellationToken = default);
    bool SupportsFeature(SocialManagerFeature feature);
    UniTask SignInPrimary(bool allowUI, CancellationToken cancellationToken = default);
    UniTask SignOut(CancellationToken cancellationToken = default);
    UniTask SetActivity(IActivityDefinition activity, DynamicActivityData dynamicData, CancellationToken cancellationToken = default);
    UniTask StopCurrentActivity(ActivityResult result, CancellationToken cancellationToken = default);
    UniTask InviteFriendsWithOverlay(string connectString, CancellationToken cancellationToken = default);
}
