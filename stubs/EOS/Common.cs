// Stand-in for the EOS SDK and Epic's services: in memory, shared by every PlatformInterface in the process.
using System.Security.Cryptography;
using System.Text;

namespace Epic.OnlineServices;

public enum Result { Success, Canceled, InvalidParameters, InvalidAuth, InvalidUser, NotFound }
public enum ExternalCredentialType { Epic, SteamSessionTicket, EpicIdToken }

public delegate void OnCallback<T>(ref T data);

public sealed record EpicAccountId(string Id)
{
    public override string ToString() => Id;
}

public sealed record ProductUserId(string Id)
{
    public override string ToString() => Id;
}

public sealed class Utf8String(string text)
{
    public override string ToString() => text;

    public static implicit operator Utf8String(string text) => text == null ? null : new Utf8String(text);
    public static implicit operator string(Utf8String value) => value?.ToString();
}

public static class Common
{
    public static Utf8String ToString(byte[] byteArray) => Convert.ToHexString(byteArray);
}

// platforms tick on other threads, so the state is used holding Lock
internal static class Service
{
    internal static readonly object Lock = new();
    internal static ulong LastId;
    internal static EpicAccountId PortalAccount;
    internal static readonly HashSet<EpicAccountId> EpicLogins = new();
    internal static readonly Dictionary<EpicAccountId, ProductUserId> ProductUsers = new();
    internal static readonly Dictionary<ProductUserId, Platform.PlatformInterface> ConnectLogins = new();
    internal static readonly Dictionary<EpicAccountId, string> Presences = new();

    /// <summary>
    /// Ids here are lowercase hex MD5 of a text, so the same text gives the same id each time; the
    /// SDK gets its ids from Epic's services.
    /// </summary>
    internal static string IdFrom(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}
