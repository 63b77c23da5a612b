/*
 * A Steam user holding a local id, its Steam id as decimal text and social data kept per type;
 * GetSocialData gives default for a type never stored, and storing again replaces.
 */
namespace Calviren.Platform.Steam;

public class SteamUser(LocalUserID localID, ulong steamID) : ILocalUser, INativeLocalUser
{
    private readonly Dictionary<Type, ISocialData> _socialData = new();

    public LocalUserID LocalID { get; } = localID;
    public NativeUserID NativeID { get; } = new(steamID.ToString());

    // set while a network token is held
    public byte[] SessionTicket { get; set; }

    public T GetSocialData<T>() where T : ISocialData =>
        _socialData.TryGetValue(typeof(T), out ISocialData data) ? (T)data : default;

    void ILocalUser.StoreSocialData(Type type, ISocialData data) => _socialData[type] = data;
}
