/*
 * Stores data under the compile-time type T, not data's runtime type.
 */
namespace Calviren.Platform.SocialInternal;

public static class LocalUserSocialDataExtensions
{
    public static void SetSocialData<T>(this ILocalUser user, T data) where T : ISocialData
    {
        user.StoreSocialData(typeof(T), data);
    }
}
