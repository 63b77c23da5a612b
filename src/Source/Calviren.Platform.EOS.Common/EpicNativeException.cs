/*
 * Turns EOS results into exceptions: ThrowIfNotSuccess throws an EpicNativeException carrying the
 * code for any Result but Success. EpicLogger maps log levels onto Unity's Debug, with verbose and
 * info both on Debug.Log.
 */
using Epic.OnlineServices;

namespace Calviren.Platform.EOS.Common;

public class EpicNativeException(Result result) : Exception($"EOS call failed with {result}")
{
    public Result Result { get; } = result;
}

public static class EpicInternalUtility
{
    public static void ThrowIfNotSuccess(Result result)
    {
        if (result != Result.Success)
            throw new EpicNativeException(result);
    }
}

public static class EpicLogger
{
    public static void LogVerbose(string message) => UnityEngine.Debug.Log(message);
    public static void LogInfo(string message) => UnityEngine.Debug.Log(message);
    public static void LogWarn(string message) => UnityEngine.Debug.LogWarning(message);
    public static void LogError(string message) => UnityEngine.Debug.LogError(message);
}
