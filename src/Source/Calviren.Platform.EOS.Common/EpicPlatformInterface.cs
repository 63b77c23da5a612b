/*
 * Turns callback-based EOS calls into awaitable steps: starting and shutting down the SDK, logging
 * in through Auth then Connect, logging out, setting presence text and a custom invite, and
 * opening the friends overlay. Each asynchronous call goes through WaitForCallback, and any result
 * other than Success becomes an EpicNativeException. InitializeSDK's PlatformInterface is passed
 * to every other method. The Epic account id and product user id from LoginWithCredentials are
 * what Logout, SetPresence and the invite methods take.
 */
using Cysharp.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.CustomInvites;
using Epic.OnlineServices.Platform;
using Epic.OnlineServices.Presence;
using Epic.OnlineServices.UI;
using Epic.OnlineServices.UserInfo;
using static Calviren.Platform.EOS.Common.EpicInternalUtility;
using Connect = Epic.OnlineServices.Connect;

namespace Calviren.Platform.EOS.Common;

// Completion callbacks arrive from PlatformInterface.Tick().
public static class EpicPlatformInterface
{
    public static PlatformInterface InitializeSDK(IEpicPlatformSettings settings)
    {
        var initializeOptions = new InitializeOptions { ProductName = settings.ProductName, ProductVersion = settings.ProductVersion };
        // The SDK must be initialized before Create, and a failure here throws before any platform
        // exists.
        ThrowIfNotSuccess(PlatformInterface.Initialize(ref initializeOptions));

        var options = new Options
        {
            ProductId = settings.ProductId,
            SandboxId = settings.SandboxId,
            DeploymentId = settings.DeploymentId,
            ClientCredentials = new ClientCredentials { ClientId = settings.ClientId, ClientSecret = settings.ClientSecret }
        };
        // Create gives null rather than a Result on failure, so InvalidParameters serves as the
        // exception's code.
        return PlatformInterface.Create(ref options) ?? throw new EpicNativeException(Result.InvalidParameters);
    }

    public static void ShutdownSDK(PlatformInterface platformInterface)
    {
        // The platform is released before the SDK-wide Shutdown, the reverse of the order
        // InitializeSDK sets them up.
        platformInterface.Release();
        PlatformInterface.Shutdown();
    }

    public static async UniTask<(ProductUserId, UserInfoData)> LoginWithCredentials(PlatformInterface platformInterface, Credentials credentials, CancellationToken cancellationToken)
    {
        var auth = platformInterface.GetAuthInterface();
        var loginOptions = new LoginOptions { Credentials = credentials };
        var login = await WaitForCallback<LoginCallbackInfo>(
            done => auth.Login(ref loginOptions, null, (ref LoginCallbackInfo info) => done(info)), cancellationToken);
        ThrowIfNotSuccess(login.ResultCode);
        EpicAccountId accountID = login.LocalUserId;

        var idTokenOptions = new CopyIdTokenOptions { AccountId = accountID };
        // idToken.Value is read only after this Success check, and the token's JSON Web Token is
        // the credential for the Connect login below.
        ThrowIfNotSuccess(auth.CopyIdToken(ref idTokenOptions, out IdToken? idToken));

        var connect = platformInterface.GetConnectInterface();
        var connectOptions = new Connect.LoginOptions
        {
            Credentials = new Connect.Credentials { Type = ExternalCredentialType.EpicIdToken, Token = idToken.Value.JsonWebToken }
        };
        var connectLogin = await WaitForCallback<Connect.LoginCallbackInfo>(
            done => connect.Login(ref connectOptions, null, (ref Connect.LoginCallbackInfo info) => done(info)), cancellationToken);
        ProductUserId productUserID = connectLogin.LocalUserId;
        // InvalidUser means the Epic account has no product user yet: the login's continuance
        // token goes to CreateUser, whose id replaces the one from the login, so a first login
        // takes one more round trip.
        if (connectLogin.ResultCode == Result.InvalidUser)
        {
            var createUserOptions = new Connect.CreateUserOptions { ContinuanceToken = connectLogin.ContinuanceToken };
            var createUser = await WaitForCallback<Connect.CreateUserCallbackInfo>(
                done => connect.CreateUser(ref createUserOptions, null, (ref Connect.CreateUserCallbackInfo info) => done(info)), cancellationToken);
            ThrowIfNotSuccess(createUser.ResultCode);
            productUserID = createUser.LocalUserId;
        }
        else
        {
            ThrowIfNotSuccess(connectLogin.ResultCode);
        }

        // the manager reads only the account's id from its user info
        return (productUserID, new UserInfoData { UserId = accountID });
    }

    public static async UniTask Logout(PlatformInterface platformInterface, EpicAccountId accountID, CancellationToken cancellationToken)
    {
        var options = new LogoutOptions { LocalUserId = accountID };
        var logout = await WaitForCallback<LogoutCallbackInfo>(
            done => platformInterface.GetAuthInterface().Logout(ref options, null, (ref LogoutCallbackInfo info) => done(info)), cancellationToken);
        ThrowIfNotSuccess(logout.ResultCode);
    }

    public static async UniTask SetPresence(PlatformInterface platformInterface, EpicAccountId accountID, string richText, CancellationToken cancellationToken)
    {
        var presence = platformInterface.GetPresenceInterface();
        var createOptions = new CreatePresenceModificationOptions { LocalUserId = accountID };
        // The modification handle is released in the finally below on every path once it exists,
        // whether the SDK answered, failed or the wait was cancelled.
        ThrowIfNotSuccess(presence.CreatePresenceModification(ref createOptions, out PresenceModification modification));
        try
        {
            var richTextOptions = new PresenceModificationSetRawRichTextOptions { RichText = richText };
            ThrowIfNotSuccess(modification.SetRawRichText(ref richTextOptions));

            var setOptions = new SetPresenceOptions { LocalUserId = accountID, PresenceModificationHandle = modification };
            // The handle must stay alive until this callback, which is why Release waits in
            // finally rather than following SetRawRichText.
            var setPresence = await WaitForCallback<SetPresenceCallbackInfo>(
                done => presence.SetPresence(ref setOptions, null, (ref SetPresenceCallbackInfo info) => done(info)), cancellationToken);
            ThrowIfNotSuccess(setPresence.ResultCode);
        }
        finally
        {
            modification.Release();
        }
    }

    public static void SetCustomInvite(PlatformInterface platformInterface, ProductUserId productUserID, string payload)
    {
        var options = new SetCustomInviteOptions { LocalUserId = productUserID, Payload = payload };
        ThrowIfNotSuccess(platformInterface.GetCustomInvitesInterface().SetCustomInvite(ref options));
    }

    public static async UniTask InviteFriendsWithOverlay(PlatformInterface platformInterface, EpicAccountId accountID, ProductUserId productUserID, string connectString, CancellationToken cancellationToken)
    {
        // The payload is set first, and if that throws, the overlay is not shown.
        SetCustomInvite(platformInterface, productUserID, connectString);

        var options = new ShowFriendsOptions { LocalUserId = accountID };
        var showFriends = await WaitForCallback<ShowFriendsCallbackInfo>(
            done => platformInterface.GetUIInterface().ShowFriends(ref options, null, (ref ShowFriendsCallbackInfo info) => done(info)), cancellationToken);
        ThrowIfNotSuccess(showFriends.ResultCode);
    }

    /// <summary>
    /// start gets a delegate that completes the task with the callback info, and cancellation
    /// cancels the task instead. Cancelling only ends the wait: the SDK call keeps running and its
    /// late result is dropped by TrySetResult. An already-cancelled token cancels the task before
    /// start, yet start still runs.
    /// </summary>
    private static async UniTask<T> WaitForCallback<T>(Action<Action<T>> start, CancellationToken cancellationToken)
    {
        // Asynchronous continuations keep the awaiting code from running inside the SDK's
        // callback, and so inside the Tick that delivered it.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The registration is disposed once the await ends, so a later cancel does nothing.
        using (cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken)))
        {
            start(info => completion.TrySetResult(info));
            return await completion.Task;
        }
    }
}
