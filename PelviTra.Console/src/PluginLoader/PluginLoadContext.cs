using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using PelviTra.Console.Safety;

namespace PelviTra.Console.PluginLoader
{
    /// <summary>
    /// Robot/eklenti dosyalarının yaşadığı <b>sınır</b>. Robot dosyaları yalnızca
    /// Console'un hemen yanındaki <c>Plugins</c> klasöründen yüklenir. Sınır dışındaki
    /// ya da bağlantı (symlink/junction) üzerinden ulaşılan yollar reddedilir.
    /// </summary>
    internal static class PluginBoundary
    {
        /// <summary>Robot dosyalarının (<c>.dll</c>) yaşadığı klasör adı.</summary>
        public const string FolderName = "Plugins";

        /// <summary>Sınır dizini: uygulama dizinindeki <see cref="FolderName"/> klasörü.</summary>
        public static string Directory => Path.Combine(AppContext.BaseDirectory, FolderName);

        /// <summary>Yol karşılaştırması: Windows'ta büyük/küçük harfe duyarsız, diğer
        /// sistemlerde duyarlı.</summary>
        private static StringComparison PathComparison =>
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>İki yol normalize edildikten sonra aynı klasör mü.</summary>
        public static bool IsSameFolder(string folder, string path) =>
            Normalize(folder).Equals(Normalize(path), PathComparison);

        public static void EnsureInside(string root, string path)
        {
            if (!IsInside(root, path, out var reason))
            {
                throw new UnauthorizedAccessException(reason);
            }
        }

        /// <summary>
        /// Bir yolun sınır dizininin kendisi ya da içinde olduğunu ve yol üzerinde hiçbir
        /// bağlantı (symlink/junction) bulunmadığını doğrular. Reddedilirse
        /// <paramref name="reason"/> nedeni taşır.
        /// </summary>
        public static bool IsInside(string root, string path, [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? reason)
        {
            var fullRoot = Normalize(root);
            var fullPath = Normalize(path);
            // The separator is appended so a sibling such as "...\PluginsX\a.dll" does not pass a
            // bare prefix match against "...\Plugins".
            if (!fullPath.Equals(fullRoot, PathComparison)
                && !fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, PathComparison))
            {
                reason = $"'{fullPath}' Console'un {FolderName} klasörü dışında. Robot kodu yalnız {fullRoot} " +
                    "içinden çalışır; dosyaları bu klasöre kopyalayın.";
                return false;
            }

            // Yol sınırın dışına bir symlink/junction ile taşınmış olabilir. Bu yüzden
            // kök ve yolun her parçası bağlantı olmamalıdır.
            var current = fullRoot;
            // The root itself is checked, because a linked Plugins folder would move the whole
            // boundary.
            if (IsLink(current))
            {
                reason = LinkReason(current);
                return false;
            }
            // "." means the path is the root itself, leaving no segments to walk.
            var relative = Path.GetRelativePath(fullRoot, fullPath);
            if (relative != ".")
            {
                // Each prefix from the root down is checked, so a link at any depth is rejected,
                // not only at the final file.
                foreach (var part in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
                {
                    current = Path.Combine(current, part);
                    if (IsLink(current))
                    {
                        reason = LinkReason(current);
                        return false;
                    }
                }
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// GetFullPath resolves ".." and relative segments but not links, hence the per-segment
        /// link walk below. Trimming the trailing separator makes "Plugins/" equal "Plugins".
        /// </summary>
        private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        private static bool IsLink(string path)
        {
            // A path that does not exist is probed as a file whose LinkTarget is null, so it does
            // not count as a link.
            FileSystemInfo info = System.IO.Directory.Exists(path)
                ? new DirectoryInfo(path)
                : new FileInfo(path);
            return info.LinkTarget is not null;
        }

        private static string LinkReason(string path) =>
            $"'{path}' bir kısayol/bağlantı (symlink ya da junction). Robot dosyaları Console'un {FolderName} " +
            "klasörüne gerçek dosya olarak kopyalanmalı; başka bir klasöre yönlendiren bağlantı kabul edilmez.";
    }

    /// <summary>
    /// Plugin dosyalarının yüklendiği, boşaltılabilir (collectible)
    /// <c>AssemblyLoadContext</c>.
    /// Bağımlılıklar <see cref="AssemblyDependencyResolver"/> ile çözülür. Paylaşılan
    /// SDK derlemesi host'tan alınır.
    ///
    /// Her bağımlılık yüklenmeden önce <see cref="PluginBoundary"/> içinde mi diye
    /// denetlenir. Bir validator verildiyse güvenlik taramasından da geçirilir. Bu
    /// denetimlerden geçemeyen bağımlılık reddedilir.
    /// </summary>
    public class PluginLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;
        private readonly string _pluginDirectory;
        private readonly StrategySecurityValidator? _validator;
        private readonly Action<string>? _reportRejected;

        // SDK derlemesi host ile paylaşılır. Eklentiler kendi kopyasını yüklemez, aksi
        // halde sözleşme tipleri iki ayrı tip kimliğine bölünürdü.
        private static readonly HashSet<string> SharedAssemblies = new(StringComparer.OrdinalIgnoreCase)
        {
            "AlveVio.SDK",
        };

        public PluginLoadContext(
            string pluginPath,
            string pluginDirectory,
            StrategySecurityValidator? validator = null,
            Action<string>? reportRejected = null)
            : base(isCollectible: true)
        {
            // Dependencies are resolved relative to the plugin assembly at this path.
            _resolver = new AssemblyDependencyResolver(pluginPath);
            _pluginDirectory = pluginDirectory;
            _validator = validator;
            _reportRejected = reportRejected;
        }

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // Returning null hands resolution to the default context, which supplies the host's
            // SDK assembly.
            if (assemblyName.Name is not null && SharedAssemblies.Contains(assemblyName.Name))
            {
                return null;
            }

            string? assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
            if (assemblyPath is null)
            {
                // Unresolved names also fall back to the default context.
                return null;
            }

            // The boundary check runs before the validator, so the scanner never reads a file
            // outside Plugins. A failed check throws through Reject.
            EnsureInsidePlugins(assemblyPath);
            if (_validator is not null)
            {
                SecurityValidationResult result = _validator.ValidateFile(assemblyPath);
                // Only Blocked-level violations reject a dependency. Lower levels still load.
                if (result.HasBlocked)
                {
                    var blocked = string.Join("; ", result.Violations.Where(v => v.Level == ViolationLevel.Blocked).Select(v => v.Description));
                    Reject($"Bağımlılık '{Path.GetFileName(assemblyPath)}' güvenlik taramasından geçemedi: {blocked}");
                }
            }

            return LoadFromAssemblyPath(assemblyPath);
        }

        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            if (path is not null)
            {
                // Native DLL'ler güvenlik taramasından geçmez ama yolları sınırla
                // sınırlı tutulur.
                EnsureInsidePlugins(path);
                return LoadUnmanagedDllFromPath(path);
            }
            // Zero lets the runtime fall back to its default native library probing.
            return nint.Zero;
        }

        private void EnsureInsidePlugins(string path)
        {
            if (!PluginBoundary.IsInside(_pluginDirectory, path, out var reason))
            {
                Reject($"Bağımlılık yüklenmedi: {reason}");
            }
        }

        private void Reject(string message)
        {
            // The rejection callback receives the message before the exception leaves Load.
            _reportRejected?.Invoke(message);
            throw new UnauthorizedAccessException(message);
        }
    }
}
