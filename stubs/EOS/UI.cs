// Stand-in for the EOS SDK's UI interface (see Common.cs).
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.UI;

public record struct ShowFriendsOptions(EpicAccountId LocalUserId);
public record struct ShowFriendsCallbackInfo(Result ResultCode);

public sealed class UIInterface(PlatformInterface platform)
{
    public void ShowFriends(ref ShowFriendsOptions options, object clientData, OnCallback<ShowFriendsCallbackInfo> completionDelegate)
    {
        EpicAccountId account = options.LocalUserId;
        // No overlay opens here; the SDK shows the friends overlay.
        platform.Complete(completionDelegate, () => new ShowFriendsCallbackInfo(Service.EpicLogins.Contains(account) ? Result.Success : Result.InvalidUser));
    }
}
