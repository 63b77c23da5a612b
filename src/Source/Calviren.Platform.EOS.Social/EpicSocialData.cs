using Calviren.Platform;
using Epic.OnlineServices;
using Epic.OnlineServices.UserInfo;

namespace Calviren.Platform.EOS {
    namespace Social {
        public record EpicSocialData(ProductUserId ProductUserID, UserInfoData UserInfoData) : ISocialData;
    }
}
