// Stand-in for the EOS SDK's Connect interface (see Common.cs).
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.Connect;

public record struct Credentials(ExternalCredentialType Type, Utf8String Token);
public record struct LoginOptions(Credentials Credentials);
public record struct LoginCallbackInfo(Result ResultCode, ProductUserId LocalUserId, EpicAccountId ContinuanceToken);
public record struct CreateUserOptions(EpicAccountId ContinuanceToken);
public record struct CreateUserCallbackInfo(Result ResultCode, ProductUserId LocalUserId);
public struct AddNotifyAuthExpirationOptions { }
public record struct AuthExpirationCallbackInfo(ProductUserId LocalUserId);

public sealed class ConnectInterface(PlatformInterface platform)
{
    public void Login(ref LoginOptions options, object clientData, OnCallback<LoginCallbackInfo> completionDelegate)
    {
        // The token text becomes the account id unchecked, whatever the credential type; the SDK
        // verifies the token and fails on a bad one.
        EpicAccountId account = new EpicAccountId(options.Credentials.Token);
        platform.Complete(completionDelegate, () =>
        {
            if (!Service.ProductUsers.TryGetValue(account, out ProductUserId user))
                return new LoginCallbackInfo(Result.InvalidUser, null, account);

            platform.LogIn(user);
            return new LoginCallbackInfo(Result.Success, user, null);
        });
    }

    public void CreateUser(ref CreateUserOptions options, object clientData, OnCallback<CreateUserCallbackInfo> completionDelegate)
    {
        EpicAccountId account = options.ContinuanceToken;
        platform.Complete(completionDelegate, () =>
        {
            // Any continuance token works here; the SDK rejects an invalid one.
            ProductUserId user = Service.ProductUsers[account] = new ProductUserId(Service.IdFrom("product-user:" + account));
            platform.LogIn(user);
            return new CreateUserCallbackInfo(Result.Success, user);
        });
    }

    public ulong AddNotifyAuthExpiration(ref AddNotifyAuthExpirationOptions options, object clientData, OnCallback<AuthExpirationCallbackInfo> notification) =>
        platform.AddNotify(notification);

    public void RemoveNotifyAuthExpiration(ulong inId) => platform.RemoveNotify(inId);

    // stand-in only: the service's clock says that a logged-in user's login is about to expire
    public static Result AnnounceAuthExpiration(ProductUserId user)
    {
        lock (Service.Lock)
        {
            if (!Service.ConnectLogins.TryGetValue(user, out PlatformInterface userPlatform))
                return Result.NotFound;

            userPlatform.Notify(new AuthExpirationCallbackInfo(user));
            return Result.Success;
        }
    }
}
