// Stand-in for the EOS SDK's Auth interface (see Common.cs).
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.Auth;

public enum LoginCredentialType { ExternalAuth, PersistentAuth, AccountPortal }

public record struct Credentials(LoginCredentialType Type, ExternalCredentialType ExternalType, Utf8String Token);
public record struct LoginOptions(Credentials Credentials);
public record struct LoginCallbackInfo(Result ResultCode, EpicAccountId LocalUserId);
public record struct CopyIdTokenOptions(EpicAccountId AccountId);
public record struct IdToken(Utf8String JsonWebToken);
public record struct LogoutOptions(EpicAccountId LocalUserId);
public record struct LogoutCallbackInfo(Result ResultCode);

public sealed class AuthInterface(PlatformInterface platform)
{
    // PersistentAuth finds the account that signed in through the portal
    public void Login(ref LoginOptions options, object clientData, OnCallback<LoginCallbackInfo> completionDelegate)
    {
        Credentials credentials = options.Credentials;
        bool external = credentials.Type == LoginCredentialType.ExternalAuth;
        platform.Complete(completionDelegate, () =>
        {
            if (credentials.Type == LoginCredentialType.AccountPortal)
                Service.PortalAccount ??= new EpicAccountId(Service.IdFrom("account-portal"));

            // Any non-empty external token is accepted and named by its type and text, whereas the
            // EOS service has the external platform check the token.
            EpicAccountId account = !external ? Service.PortalAccount
                : string.IsNullOrEmpty(credentials.Token) ? null : new EpicAccountId(Service.IdFrom($"{credentials.ExternalType}:{credentials.Token}"));
            if (account == null)
                return new LoginCallbackInfo(external ? Result.InvalidParameters : Result.InvalidAuth, null);

            Service.EpicLogins.Add(account);
            return new LoginCallbackInfo(Result.Success, account);
        });
    }

    // the id token names its account
    public Result CopyIdToken(ref CopyIdTokenOptions options, out IdToken? outIdToken)
    {
        // The token handed out is the bare account id, not a signed JSON Web Token as the SDK
        // returns.
        lock (Service.Lock)
            outIdToken = Service.EpicLogins.Contains(options.AccountId) ? new IdToken(options.AccountId.Id) : null;
        return outIdToken == null ? Result.NotFound : Result.Success;
    }

    public void Logout(ref LogoutOptions options, object clientData, OnCallback<LogoutCallbackInfo> completionDelegate)
    {
        EpicAccountId account = options.LocalUserId;
        platform.Complete(completionDelegate, () => new LogoutCallbackInfo(Service.EpicLogins.Remove(account) ? Result.Success : Result.NotFound));
    }
}
