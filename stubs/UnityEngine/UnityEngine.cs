// Stand-in for the Unity engine members that the package calls; the engine is not rebuilt.
using System.Text.Json;

namespace UnityEngine;

public enum RuntimePlatform { WindowsPlayer, WindowsEditor, LinuxPlayer }

public static class Application
{
    // the OS this runs on; settable so that a run can stand for another player
    public static RuntimePlatform platform { get; set; } = OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
}

public static class JsonUtility
{
    private static readonly JsonSerializerOptions _options = new() { IncludeFields = true };

    public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), _options);

    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, _options);
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine(message);
    public static void LogError(object message) => Console.Error.WriteLine(message);
}
