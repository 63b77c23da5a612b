// Stand-in for the EOS SDK's CustomInvites interface (see Common.cs).
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.CustomInvites;

public record struct SetCustomInviteOptions(ProductUserId LocalUserId, Utf8String Payload);
public record struct FinalizeInviteOptions(ProductUserId TargetUserId, ProductUserId LocalUserId, Utf8String CustomInviteId, Result ProcessingResult);
public struct AddNotifyCustomInviteReceivedOptions { }
public struct AddNotifyCustomInviteAcceptedOptions { }

// TargetUserId is the sender, LocalUserId the one who received the invite
public record struct OnCustomInviteReceivedCallbackInfo(ProductUserId TargetUserId, ProductUserId LocalUserId, Utf8String CustomInviteId, Utf8String Payload);
public record struct OnCustomInviteAcceptedCallbackInfo(ProductUserId TargetUserId, ProductUserId LocalUserId, Utf8String CustomInviteId, Utf8String Payload);

public sealed class CustomInvitesInterface(PlatformInterface platform)
{
    private sealed record Invite(string Id, ProductUserId Sender, ProductUserId Target, string Payload)
    {
        internal bool Delivered;
    }

    private static readonly Dictionary<ProductUserId, string> _payloads = new();
    private static readonly List<Invite> _held = new();

    public Result SetCustomInvite(ref SetCustomInviteOptions options)
    {
        lock (Service.Lock)
            _payloads[options.LocalUserId] = options.Payload;
        return Result.Success;
    }

    // stand-in only: what the overlay does when the person picks a friend to invite
    public static void SendInviteFromOverlay(ProductUserId sender, ProductUserId target)
    {
        lock (Service.Lock)
        {
            _held.Add(new Invite((++Service.LastId).ToString(), sender, target, _payloads.GetValueOrDefault(sender, "")));
            DeliverPending(target);
        }
    }

    public Result FinalizeInvite(ref FinalizeInviteOptions options)
    {
        string inviteID = options.CustomInviteId;
        ProductUserId target = options.LocalUserId;
        lock (Service.Lock)
            return _held.RemoveAll(invite => invite.Id == inviteID && invite.Target == target) > 0 ? Result.Success : Result.NotFound;
    }

    /// <summary>
    /// clientData is dropped here, while the SDK hands it back in each callback info.
    /// </summary>
    public ulong AddNotifyCustomInviteReceived(ref AddNotifyCustomInviteReceivedOptions options, object clientData, OnCallback<OnCustomInviteReceivedCallbackInfo> notificationFn) =>
        platform.AddNotify(notificationFn);

    public ulong AddNotifyCustomInviteAccepted(ref AddNotifyCustomInviteAcceptedOptions options, object clientData, OnCallback<OnCustomInviteAcceptedCallbackInfo> notificationFn) =>
        platform.AddNotify(notificationFn);

    public void RemoveNotifyCustomInviteReceived(ulong inId) => platform.RemoveNotify(inId);
    public void RemoveNotifyCustomInviteAccepted(ulong inId) => platform.RemoveNotify(inId);

    // stand-in only: the person accepts, in the overlay, the latest invite received from sender
    public static Result AcceptInviteInOverlay(ProductUserId target, ProductUserId sender)
    {
        lock (Service.Lock)
        {
            Invite invite = _held.LastOrDefault(held => held.Delivered && held.Target == target && held.Sender == sender);
            if (invite == null || !Service.ConnectLogins.TryGetValue(target, out PlatformInterface targetPlatform))
                return Result.NotFound;

            targetPlatform.Notify(new OnCustomInviteAcceptedCallbackInfo(sender, target, invite.Id, invite.Payload));
            return Result.Success;
        }
    }

    // called holding the lock
    internal static void DeliverPending(ProductUserId target)
    {
        if (!Service.ConnectLogins.TryGetValue(target, out PlatformInterface targetPlatform))
            return;

        foreach (Invite invite in _held.Where(invite => !invite.Delivered && invite.Target == target))
        {
            invite.Delivered = true;
            targetPlatform.Notify(new OnCustomInviteReceivedCallbackInfo(invite.Sender, target, invite.Id, invite.Payload));
        }
    }
}
