/*
 * Platform contract of a primary user, a name, sign-out events and network tokens.
 * NetworkTokenScope runs its release action on each Dispose, so disposing it twice runs the action
 * twice.
 */
using Cysharp.Threading.Tasks;

namespace Calviren.Platform;

public delegate void UserEventHandler(LocalUserID id, UserEventType eventType);

public enum UserEventType { SignOut }

public enum NativeLocalUserKey { PrimaryUser }

public readonly record struct LocalUserID(int Value);

public record struct RequestNetworkTokenParams(bool AllowUI, string AuthTicketIdentifier);

public class NetworkTokenScope(Action releaseToken) : IDisposable
{
    public void Dispose() => releaseToken();
}

public interface IPlatformManager
{
    event UserEventHandler OnUserEvent;

    ILocalUser PrimaryUser { get; }
    string PlatformName { get; }

    UniTask<NetworkTokenScope> RequestNetworkToken(NativeLocalUserKey userKey, RequestNetworkTokenParams tokenParams, CancellationToken cancellationToken = default);
}
