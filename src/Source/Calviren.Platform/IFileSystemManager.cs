/*
 * Async byte load and save by relative path; the implementation picks the root, as
 * FolderFileSystemManager does with its folder.
 */
using Cysharp.Threading.Tasks;

namespace Calviren.Platform;

public readonly record struct FileSystemPath(string RelativePath);

public interface IFileSystemManager
{
    UniTask<byte[]> LoadBytes(FileSystemPath path, CancellationToken cancellationToken = default);
    UniTask WriteBytes(FileSystemPath path, byte[] bytes, CancellationToken cancellationToken = default);
}
