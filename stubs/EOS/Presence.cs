// Stand-in for the EOS SDK's Presence interface (see Common.cs).
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.Presence;

public record struct CreatePresenceModificationOptions(EpicAccountId LocalUserId);
public record struct PresenceModificationSetRawRichTextOptions(Utf8String RichText);
public record struct SetPresenceOptions(EpicAccountId LocalUserId, PresenceModification PresenceModificationHandle);
public record struct SetPresenceCallbackInfo(Result ResultCode);
public record struct CopyPresenceOptions(EpicAccountId LocalUserId, EpicAccountId TargetUserId);
public record struct Info(Utf8String RichText);

public sealed class PresenceModification
{
    internal string RichText;

    public Result SetRawRichText(ref PresenceModificationSetRawRichTextOptions options)
    {
        RichText = options.RichText;
        return Result.Success;
    }

    public void Release() => RichText = null;

}

public sealed class PresenceInterface(PlatformInterface platform)
{
    public Result CreatePresenceModification(ref CreatePresenceModificationOptions options, out PresenceModification outPresenceModificationHandle)
    {
        outPresenceModificationHandle = new PresenceModification();
        return Result.Success;
    }

    public void SetPresence(ref SetPresenceOptions options, object clientData, OnCallback<SetPresenceCallbackInfo> completionDelegate)
    {
        SetPresenceOptions presence = options;
        platform.Complete(completionDelegate, () =>
        {
            // The text goes only to this process's shared dictionary, where CopyPresence on any
            // platform reads it at once; the SDK sends it to Epic's presence service.
            Service.Presences[presence.LocalUserId] = presence.PresenceModificationHandle.RichText;
            return new SetPresenceCallbackInfo(Result.Success);
        });
    }

    public Result CopyPresence(ref CopyPresenceOptions options, out Info? outPresence)
    {
        lock (Service.Lock)
            outPresence = Service.Presences.TryGetValue(options.TargetUserId, out string richText) ? new Info(richText) : null;
        return outPresence == null ? Result.NotFound : Result.Success;
    }
}
