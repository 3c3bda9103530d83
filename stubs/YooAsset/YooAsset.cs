// Stand-in for YooAsset, which no registry serves: a small working replacement with the members that
// src/ calls. The version file and the manifest ("name size" a line) come from the remote URLs in order;
// the downloader fetches what the cache folder lacks or holds at another size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace YooAsset
{
    public enum EOperationStatus { None, Processing, Succeed, Failed }

    public abstract class AsyncOperationBase
    {
        readonly TaskCompletionSource<bool> _done = new TaskCompletionSource<bool>();
        public EOperationStatus Status { get; private set; }
        public string Error { get; private set; }
        public bool IsDone => Status == EOperationStatus.Succeed || Status == EOperationStatus.Failed;
        public TaskAwaiter GetAwaiter() => ((Task)_done.Task).GetAwaiter();

        internal async void Run(Func<Task> work)
        {
            Status = EOperationStatus.Processing;
            try
            {
                await work();
                Status = EOperationStatus.Succeed;
            }
            catch (Exception e)
            {
                Error = e.Message;
                Status = EOperationStatus.Failed;
            }
            _done.SetResult(true);
        }
    }

    public class InitializePackageOperation : AsyncOperationBase { }
    public class LoadPackageManifestOperation : AsyncOperationBase { }

    public class RequestPackageVersionOperation : AsyncOperationBase
    {
        public string PackageVersion { get; internal set; }
    }

    public interface IRemoteService
    {
        IReadOnlyList<string> GetRemoteUrls(string fileName);
    }

    public enum EFileSystemParameter { FILE_VERIFY_LEVEL }
    public enum EFileVerifyLevel { Low }

    public class FileSystemParameters
    {
        internal IRemoteService RemoteService;
        internal string PackageRoot;

        public static FileSystemParameters CreateDefaultSandboxFileSystemParameters(IRemoteService remoteService, string packageRoot) =>
            new FileSystemParameters { RemoteService = remoteService, PackageRoot = packageRoot };

        /// <summary>Every level verifies cached files by their size here.</summary>
        public void AddParameter(EFileSystemParameter name, object value) { }
    }

    public class HostPlayModeOptions
    {
        public FileSystemParameters BuiltinFileSystemParameters;
        public FileSystemParameters CacheFileSystemParameters;
    }

    public class LoadPackageManifestOptions
    {
        internal readonly string PackageVersion;
        internal readonly int Timeout;

        public LoadPackageManifestOptions(string packageVersion, int timeout)
        {
            PackageVersion = packageVersion;
            Timeout = timeout;
        }
    }

    public class ResourceDownloaderOptions
    {
        internal readonly int DownloadingMaxNumber;
        internal readonly int FailedTryAgain;

        public ResourceDownloaderOptions(int downloadingMaxNumber, int failedTryAgain)
        {
            DownloadingMaxNumber = downloadingMaxNumber;
            FailedTryAgain = failedTryAgain;
        }
    }

    public static class YooAssets
    {
        static readonly Dictionary<string, ResourcePackage> Packages = new Dictionary<string, ResourcePackage>();

        /// <summary>
        /// Does nothing here, so packages can be created without it; YooAsset requires Initialize
        /// before any package is created.
        /// </summary>
        public static void Initialize() { }
        public static bool TryGetPackage(string packageName, out ResourcePackage package) => Packages.TryGetValue(packageName, out package);
        public static ResourcePackage CreatePackage(string packageName) => Packages[packageName] = new ResourcePackage(packageName);
    }

    public class ResourcePackage
    {
        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string _name;
        FileSystemParameters _cache;
        List<(string Name, long Size)> _manifest = new List<(string, long)>();

        internal ResourcePackage(string name) => _name = name;
        internal string CachePath(string fileName) => Path.Combine(_cache.PackageRoot, fileName);

        public InitializePackageOperation InitializePackageAsync(HostPlayModeOptions options)
        {
            var op = new InitializePackageOperation();
            op.Run(() =>
            {
                // BuiltinFileSystemParameters is ignored here, so unlike YooAsset's host play
                // mode, no files shipped with the app are looked up.
                _cache = options.CacheFileSystemParameters;
                Directory.CreateDirectory(_cache.PackageRoot);
                return Task.CompletedTask;
            });
            return op;
        }

        public RequestPackageVersionOperation RequestPackageVersionAsync()
        {
            var op = new RequestPackageVersionOperation();
            op.Run(async () => op.PackageVersion = Encoding.UTF8.GetString(await Fetch($"PackageManifest_{_name}.version", 60)).Trim());
            return op;
        }

        public LoadPackageManifestOperation LoadPackageManifestAsync(LoadPackageManifestOptions options)
        {
            var op = new LoadPackageManifestOperation();
            op.Run(async () =>
            {
                var text = Encoding.UTF8.GetString(await Fetch($"PackageManifest_{_name}_{options.PackageVersion}.bytes", options.Timeout));
                _manifest = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(line => line.Split(' ')).Select(parts => (parts[0], long.Parse(parts[1]))).ToList();
            });
            return op;
        }

        public ResourceDownloaderOperation CreateResourceDownloader(ResourceDownloaderOptions options)
        {
            var missing = _manifest.Where(f =>
            {
                var cached = new FileInfo(CachePath(f.Name));
                return !cached.Exists || cached.Length != f.Size;
            }).ToList();
            return new ResourceDownloaderOperation(this, missing, options);
        }

        /// <summary>Tries the remote URLs in order; the last failure is thrown.</summary>
        internal async Task<byte[]> Fetch(string fileName, int timeoutSeconds)
        {
            Exception failure = null;
            foreach (var url in _cache.RemoteService.GetRemoteUrls(fileName))
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                    return await Http.GetByteArrayAsync(url, cts.Token);
                }
                catch (Exception e) { failure = e; }
            }
            throw failure;
        }
    }

    /// <summary>
    /// Carries no data here; YooAsset's event data names the file and gives its size.
    /// </summary>
    public class DownloadFileStartedEventArgs { }

    public class DownloadProgressChangedEventArgs
    {
        public int TotalDownloadCount;
        public int CurrentDownloadCount;
        public long TotalDownloadBytes;
        public long CurrentDownloadBytes;
        public float Progress;
    }

    /// <summary>
    /// Empty here, so a handler can't tell which file failed or why, unlike YooAsset's error data.
    /// </summary>
    public class DownloadErrorEventArgs { }

    public class DownloadCompletedEventArgs
    {
        public bool Succeeded;
    }

    public class ResourceDownloaderOperation : AsyncOperationBase
    {
        readonly ResourcePackage _package;
        readonly List<(string Name, long Size)> _files;
        readonly ResourceDownloaderOptions _options;

        internal ResourceDownloaderOperation(ResourcePackage package, List<(string Name, long Size)> files, ResourceDownloaderOptions options)
        {
            _package = package;
            _files = files;
            _options = options;
        }

        public int TotalDownloadCount => _files.Count;
        public event Action<DownloadFileStartedEventArgs> DownloadFileStarted;
        public event Action<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event Action<DownloadErrorEventArgs> DownloadError;
        public event Action<DownloadCompletedEventArgs> DownloadCompleted;

        /// <summary>At most DownloadingMaxNumber files at once, each tried FailedTryAgain more times.</summary>
        public void StartDownload() => Run(async () =>
        {
            var progress = new DownloadProgressChangedEventArgs { TotalDownloadCount = _files.Count, TotalDownloadBytes = _files.Sum(f => f.Size) };
            bool failed = false;
            using var slots = new SemaphoreSlim(_options.DownloadingMaxNumber);
            await Task.WhenAll(_files.Select(async file =>
            {
                await slots.WaitAsync();
                try
                {
                    DownloadFileStarted?.Invoke(new DownloadFileStartedEventArgs());
                    for (int tried = 0; ; tried++)
                    {
                        try
                        {
                            await File.WriteAllBytesAsync(_package.CachePath(file.Name), await _package.Fetch(file.Name, 60));
                            break;
                        }
                        catch (Exception) when (tried < _options.FailedTryAgain) { }
                    }
                    // Progress is reported only once each file has finished, never during a file's
                    // download, unlike YooAsset, which reports bytes as they arrive.
                    progress.CurrentDownloadCount++;
                    progress.CurrentDownloadBytes += file.Size;
                    progress.Progress = progress.TotalDownloadBytes > 0
                        ? (float)progress.CurrentDownloadBytes / progress.TotalDownloadBytes
                        : (float)progress.CurrentDownloadCount / progress.TotalDownloadCount;
                    DownloadProgressChanged?.Invoke(progress);
                }
                catch (Exception)
                {
                    failed = true;
                    DownloadError?.Invoke(new DownloadErrorEventArgs());
                }
                finally { slots.Release(); }
            }));
            DownloadCompleted?.Invoke(new DownloadCompletedEventArgs { Succeeded = !failed });
            if (failed) throw new InvalidOperationException("资源下载失败");
        });
    }
}
