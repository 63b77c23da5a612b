/*
 * Supplies the example's platform pieces: a Steam-style platform manager, a dictionary localizer,
 * a folder-backed file store, an activity record and EOS settings with defaults.
 * RequestNetworkToken puts a session ticket on the single SteamUser, and the NetworkTokenScope it
 * returns clears that ticket on Dispose.
 */
using Calviren.Platform;
using Calviren.Platform.EOS.Common;
using Calviren.Platform.Steam;
using Cysharp.Threading.Tasks;
using System.Text;

namespace SocialExample;

// Made for a build without Steam tickets, it answers Unsupported: the path to the account portal.
public class SteamPlatformManager(ulong steamID, bool issuesSessionTickets = true) : IPlatformManager
{
    private readonly SteamUser _primaryUser = new(new LocalUserID(0), steamID);

    public event UserEventHandler OnUserEvent;

    public ILocalUser PrimaryUser => _primaryUser;
    public string PlatformName => "Steam";

    public UniTask<NetworkTokenScope> RequestNetworkToken(NativeLocalUserKey userKey, RequestNetworkTokenParams tokenParams, CancellationToken cancellationToken = default)
    {
        if (!issuesSessionTickets)
            throw new PlatformErrorException(new PlatformError(PlatformErrorCode.Unsupported));

        // The ticket is the UTF-8 text of the Steam id, a colon and the identifier, so id
        // 76561197960287930 with identifier abc gives the bytes of 76561197960287930:abc.
        _primaryUser.SessionTicket = Encoding.UTF8.GetBytes($"{steamID}:{tokenParams.AuthTicketIdentifier}");
        // A later request replaces the one shared ticket, and disposing any scope sets it to null.
        return UniTask.FromResult(new NetworkTokenScope(() => _primaryUser.SessionTicket = null));
    }

    public void SignOutPrimaryUser() => OnUserEvent?.Invoke(_primaryUser.LocalID, UserEventType.SignOut);
}

public class DictionaryLocalizationManager(Dictionary<string, string> texts) : ILocalizationManager
{
    /// <summary>
    /// A missing key comes back unchanged, so lobby gives In the lobby but Example Game stays
    /// Example Game.
    /// </summary>
    public string GetLocalizedText(string key) => texts.GetValueOrDefault(key, key);
}

public class FolderFileSystemManager(string folder) : IFileSystemManager
{
    public async UniTask<byte[]> LoadBytes(FileSystemPath path, CancellationToken cancellationToken = default) =>
        await File.ReadAllBytesAsync(Path.Combine(folder, path.RelativePath), cancellationToken);

    public async UniTask WriteBytes(FileSystemPath path, byte[] bytes, CancellationToken cancellationToken = default) =>
        await File.WriteAllBytesAsync(Path.Combine(Directory.CreateDirectory(folder).FullName, path.RelativePath), bytes, cancellationToken);
}

public record ExampleActivity(string TitleKey, string DetailsKey) : IActivityDefinition;

public record ExampleEpicPlatformSettings(
    string ProductName = "Calviren Social Example", string ProductVersion = "1.0", string ProductId = "example-product",
    string SandboxId = "example-sandbox", string DeploymentId = "example-deployment",
    string ClientId = "example-client", string ClientSecret = "example-secret") : IEpicPlatformSettings;
