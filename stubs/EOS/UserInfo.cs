// Stand-in for the EOS SDK's UserInfo interface.
namespace Epic.OnlineServices.UserInfo;

public record struct UserInfoData(EpicAccountId UserId);
