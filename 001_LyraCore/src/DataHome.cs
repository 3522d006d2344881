using System;
using System.Collections.Generic;
using System.IO;

namespace Lyra.Core
{
    /// <summary>The outcome of checking a chosen home folder.</summary>
    public sealed record HomeCheck(HomeStatus Status, string Path, string Message, IReadOnlyList<string> MissingFolders);

    /// <summary>
    /// Lyra's permanent home, chosen once and remembered. Only its five folders are creatable, and
    /// only after the person confirms; existing content is never touched: we look, we never write,
    /// delete, or reformat. Only the folder creation the person confirms, under the chosen home,
    /// touches the disk.
    /// </summary>
    public static class DataHome
    {
        public const string DefaultPath = @"D:\Lyra";

        /// <summary>The five folders the memory model uses.</summary>
        public static readonly string[] Folders = { "Mind", "Models", "Embeddings", "Cairn", "Reports" };

        /// <summary>A choice pointing at the drive root is refused (too broad, not Lyra's home).</summary>
        public static HomeCheck Check(string path, IFs fs)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                return new HomeCheck(HomeStatus.Refused, path, "Choose a full folder path.", Array.Empty<string>());
            var full = Path.GetFullPath(path).TrimEnd('\\', '/');
            var root = Path.GetPathRoot(Path.GetFullPath(path)) ?? "";
            if (string.Equals(full.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return new HomeCheck(HomeStatus.Refused, full, "A whole drive cannot be Lyra's home; choose a folder inside it.", Array.Empty<string>());
            if (!fs.DriveReady(root))
                return new HomeCheck(HomeStatus.DriveUnavailable, full,
                    $"Drive {root} is not available or is locked. Nothing was unlocked, mounted or formatted. " +
                    "Choose another existing folder or connect the drive and try again.", Array.Empty<string>());
            if (fs.DirectoryExists(full) && fs.IsReparsePoint(full))
                return new HomeCheck(HomeStatus.Refused, full, "That folder is a link; choose the real folder instead.", Array.Empty<string>());

            var missing = new List<string>();
            foreach (var f in Folders)
            {
                var p = Path.Combine(full, f);
                if (!fs.DirectoryExists(p)) { missing.Add(f); continue; }
                if (fs.IsReparsePoint(p))
                    return new HomeCheck(HomeStatus.Refused, full, $"{f} is a link; it was left untouched.", Array.Empty<string>());
            }
            if (missing.Count == 0)
                return new HomeCheck(HomeStatus.Ready, full, "Existing home found. Nothing will be changed in it.", missing);
            return new HomeCheck(HomeStatus.NeedsCreateConfirmation, full,
                "Only these empty folders would be added (existing files are never touched): " + string.Join(", ", missing), missing);
        }

        /// <summary>Create only the missing folders, and only after the person confirmed.</summary>
        public static void CreateMissing(HomeCheck check, IFs fs)
        {
            if (check.Status != HomeStatus.NeedsCreateConfirmation)
                throw new InvalidOperationException("Nothing to create");
            foreach (var f in check.MissingFolders)
            {
                var p = Path.Combine(check.Path, f);
                if (!fs.DirectoryExists(p)) fs.CreateDirectory(p);
            }
        }

        public interface IFs
        {
            bool DriveReady(string root);
            bool DirectoryExists(string path);
            bool IsReparsePoint(string path);
            void CreateDirectory(string path);
        }

        public sealed class RealFs : IFs
        {
            public bool DriveReady(string root)
            {
                try { return new DriveInfo(root).IsReady; } catch { return false; }
            }
            public bool DirectoryExists(string path) => Directory.Exists(path);
            public bool IsReparsePoint(string path) =>
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            public void CreateDirectory(string path) => Directory.CreateDirectory(path);
        }
    }
}
