/*
 * InitializeSDK passes ProductName and ProductVersion to Initialize and the other five to platform
 * Create.
 */
namespace Calviren.Platform.EOS.Common;

public interface IEpicPlatformSettings
{
    string ProductName { get; }
    string ProductVersion { get; }
    string ProductId { get; }
    string SandboxId { get; }
    string DeploymentId { get; }
    string ClientId { get; }
    string ClientSecret { get; }
}
