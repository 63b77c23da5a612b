// Stand-in for the EOS SDK's platform (see Common.cs).
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.CustomInvites;
using Epic.OnlineServices.Presence;
using Epic.OnlineServices.UI;

namespace Epic.OnlineServices.Platform;

public record struct InitializeOptions(Utf8String ProductName, Utf8String ProductVersion);
public record struct ClientCredentials(Utf8String ClientId, Utf8String ClientSecret);
public record struct Options(Utf8String ProductId, Utf8String SandboxId, Utf8String DeploymentId, ClientCredentials ClientCredentials);

public sealed class PlatformInterface
{
    private readonly Queue<Action> _pending = new();
    private readonly Dictionary<ulong, Delegate> _notifications = new();

    /// <summary>
    /// Initialize always succeeds in this stub, even when called twice; the SDK returns
    /// AlreadyConfigured on a second call.
    /// </summary>
    public static Result Initialize(ref InitializeOptions options) => Result.Success;
    public static Result Shutdown() => Result.Success;

    public static PlatformInterface Create(ref Options options)
    {
        string[] ids = { options.ProductId, options.SandboxId, options.DeploymentId, options.ClientCredentials.ClientId };
        return ids.Any(string.IsNullOrEmpty) ? null : new PlatformInterface();
    }

    // its product users are logged out
    public void Release()
    {
        lock (Service.Lock)
        {
            _pending.Clear();
            foreach (var login in Service.ConnectLogins.Where(login => login.Value == this))
                Service.ConnectLogins.Remove(login.Key);
        }
    }

    public void Tick()
    {
        Action[] due;
        lock (Service.Lock)
        {
            due = _pending.ToArray();
            _pending.Clear();
        }
        foreach (Action callback in due)
            callback();
    }

    public AuthInterface GetAuthInterface() => new(this);
    public ConnectInterface GetConnectInterface() => new(this);
    public PresenceInterface GetPresenceInterface() => new(this);
    public CustomInvitesInterface GetCustomInvitesInterface() => new(this);
    public UIInterface GetUIInterface() => new(this);

    internal void Complete<T>(OnCallback<T> completionDelegate, Func<T> result)
    {
        lock (Service.Lock)
        {
            T info = result();
            Queue(() => completionDelegate(ref info));
        }
    }

    internal ulong AddNotify(Delegate notification)
    {
        lock (Service.Lock)
        {
            _notifications[++Service.LastId] = notification;
            return Service.LastId;
        }
    }

    internal void RemoveNotify(ulong id)
    {
        lock (Service.Lock)
            _notifications.Remove(id);
    }

    // these three are called holding the lock
    internal void Notify<T>(T info)
    {
        foreach (OnCallback<T> notification in _notifications.Values.OfType<OnCallback<T>>())
            Queue(() => notification(ref info));
    }

    internal void LogIn(ProductUserId user)
    {
        Service.ConnectLogins[user] = this;
        CustomInvitesInterface.DeliverPending(user);
    }

    private void Queue(Action callback) => _pending.Enqueue(callback);
}
