/*
 * File-system helpers for site backup and restore. CopyFiles copies a single file or a whole
 * directory tree, overwriting existing files. RecursiveDelete removes a tree depth-first, clearing
 * read-only flags along the way. In both, the search mask filters subdirectory names as well as
 * files. The static logger and feature provider are no-op instances until a host replaces them.
 */
using System;
using System.Linq;
using System.IO;
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater
{
    public static class ExtendedFile
    {
        public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
        public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

        /// <summary>
        /// A file source is copied straight to destinationPath, which must then name a file; a
        /// directory source copies its top-level files and then recurses. A source that is neither
        /// throws FileNotFoundException.
        /// </summary>
        public static void CopyFiles(string sourcePath, string destinationPath, string mask = "*", bool onlyDiff = false)
        {
            if (File.Exists(sourcePath))
            {
                File.Copy(sourcePath, destinationPath, true);
                return;
            }
            if (Directory.Exists(sourcePath))
            {
                var files = Directory.GetFiles(sourcePath, mask);
                EnsureDirectoryExists(destinationPath);
                foreach (var file in files)
                {
                    var name = Path.GetFileName(file);
                    var dest = Path.Combine(destinationPath, name);
                    File.Copy(file, dest, true);
                }
                // The same mask filters folders, so with "*.dll" a subfolder whose name does not
                // match is never copied.
                var dirs = Directory.GetDirectories(sourcePath, mask);
                foreach (var dir in dirs)
                {
                    var name = Path.GetFileName(dir);
                    var dest = Path.Combine(destinationPath, name);
                    // An existing destination folder is skipped only when both the feature flag
                    // and onlyDiff are on; onlyDiff is not passed to the recursive call, so the
                    // skip applies to the first level of subfolders only.
                    if (FeatureProvider.GetFeature("RestoreOnlyDiffPackages") && onlyDiff && Directory.Exists(dest))
                    {
                        Logger.WriteLineDebug($"Copy from {dir} to {dest} skipped");
                        continue;
                    }
                    CopyFiles(dir, dest, mask);
                }
                return;
            }
            throw new FileNotFoundException(sourcePath);
        }

        public static void RecursiveDelete(string directory, string mask = "*", bool ignoreError = false)
        {
            RecursiveDeleteInternal(new DirectoryInfo(directory), mask, ignoreError);
        }

        public static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Substitutes "null" so the log line still shows a value when a list is empty.
        /// </summary>
        private static string GetIncludeNames(string names)
            => !string.IsNullOrEmpty(names) ? names : "null";

        /// <summary>
        /// Children are removed first so each directory is empty before its own non-recursive
        /// Delete; with a narrower mask, leftover entries make that Delete fail.
        /// </summary>
        private static void RecursiveDeleteInternal(DirectoryInfo baseDir, string mask = "*", bool ignoreError = false)
        {
            if (!baseDir.Exists)
            {
                return;
            }
            var dirs = baseDir.EnumerateDirectories(mask);
            foreach (var dir in dirs)
            {
                RecursiveDeleteInternal(dir, mask, ignoreError);
            }
            var files = baseDir.GetFiles(mask);
            foreach (var file in files)
            {
                // Cleared because deleting a read-only file throws.
                file.IsReadOnly = false;
                if (ignoreError)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineWarning("Can't delete file: '" + file.FullName + "'\r\n\t" + ex.Message);
                    }
                }
                else
                {
                    file.Delete();
                }
            }
            if (ignoreError)
            {
                // Names are gathered before the delete attempt so the warning can show what kept
                // the directory from being empty.
                var dirNames = string.Join(",", baseDir.GetDirectories("*", SearchOption.TopDirectoryOnly).Select(d => d.Name));
                var fileNames = string.Join(",", baseDir.GetFiles("*", SearchOption.TopDirectoryOnly).Select(f => f.Name));
                try
                {
                    baseDir.Delete();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineWarning($"Can't delete directory: '{baseDir.FullName}'\r\n\t{ex.Message}.");
                    Logger.WriteLineInfo($"\tinclude directories: {GetIncludeNames(dirNames)}.");
                    Logger.WriteLineInfo($"\tinclude files: {GetIncludeNames(fileNames)}.");
                }
            }
            else
            {
                baseDir.Delete();
            }
        }
    }
}
