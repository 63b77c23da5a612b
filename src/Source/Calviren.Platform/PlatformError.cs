namespace Calviren.Platform;

public enum PlatformErrorCode { Unsupported }

// made from any error code enum (PlatformErrorCode, SocialErrorCode)
public class PlatformError(Enum code)
{
    public Enum Code { get; } = code;

    public bool Is(Enum other) => Code.Equals(other);
}

public class PlatformErrorException(PlatformError error) : Exception($"Platform error: {error.Code}")
{
    public PlatformError Error { get; } = error;
}
