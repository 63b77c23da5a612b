/*
 * User abstractions: a local id with social data fetched by type, and for native users the
 * platform's own id as a string.
 */
namespace Calviren.Platform;

public interface ISocialData
{
}

public readonly record struct NativeUserID(string StringValue);

public interface ILocalUser
{
    LocalUserID LocalID { get; }

    T GetSocialData<T>() where T : ISocialData;

    // social managers store it through Calviren.Platform.SocialInternal
    internal void StoreSocialData(Type type, ISocialData data);
}

public interface INativeLocalUser
{
    NativeUserID NativeID { get; }
}
