/*
 * Pairs an Epic Online Services product user ID with that user's info, exposed as ISocialData.
 */
using Epic.OnlineServices;
using Epic.OnlineServices.UserInfo;

namespace Calviren.Platform.EOS.Social
{
    public record EpicSocialData(ProductUserId ProductUserID, UserInfoData UserInfoData) : ISocialData;
}
