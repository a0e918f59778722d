/*
 * Copies and deletes folder trees. CopyFiles walks a source tree depth first, overwriting files in
 * the destination, and can skip subfolders that already exist when a feature flag allows it.
 * RecursiveDelete removes matching files and folders bottom-up and, when asked, logs failures
 * instead of throwing. The feature provider and logger are static and shared by all callers.
 */
namespace Sellezo.Updater {
	using System;
	using System.IO;
	using System.Linq;

	using Sellezo.Updater.Configuration;

	public static class ExtendedFile {
		public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();
		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		/// <summary>
		/// A file source is copied to destinationPath, or into it when that is a folder; a folder
		/// source is copied recursively, and any other path throws FileNotFoundException.
		/// </summary>
		public static void CopyFiles(string sourcePath, string destinationPath, string mask="*", bool onlyDiff = false) {
			if (File.Exists(sourcePath)) {
				File.Copy(sourcePath, Directory.Exists(destinationPath) ? Path.Combine(destinationPath, Path.GetFileName(sourcePath)) : destinationPath, true);
				return;
			}

			if (!Directory.Exists(sourcePath))
				throw new FileNotFoundException(sourcePath);

			string[] files = Directory.GetFiles(sourcePath, mask);
			EnsureDirectoryExists(destinationPath);
			foreach (string sourceFile in files) {
				string name = Path.GetFileName(sourceFile);
				string destFile = Path.Combine(destinationPath, name);
				File.Copy(sourceFile, destFile, true);
			}

			// The mask filters subfolders as well as files, so with "*.dll" only folders whose
			// names match are entered.
			string[] folders = Directory.GetDirectories(sourcePath, mask);
			foreach (string folder in folders) {
				string name = Path.GetFileName(folder);
				string destFolder = Path.Combine(destinationPath, name);
				// Skipping needs both the RestoreOnlyDiffPackages feature and onlyDiff; the
				// recursive call below leaves onlyDiff false, so only direct subfolders of the
				// first source can be skipped.
				if (FeatureProvider.GetFeature("RestoreOnlyDiffPackages") && onlyDiff && Directory.Exists(destFolder)) {
					Logger.WriteLineDebug($"Copy from {folder} to {destFolder} skipped");
					continue;
				}
				CopyFiles(folder, destFolder, mask);
			}
		}

		public static void RecursiveDelete(string directory, string mask="*", bool ignoreError=false, bool keepRoot=false) {
			var directoryInfo = new DirectoryInfo(directory);
			RecursiveDeleteInternal(directoryInfo, mask, ignoreError, keepRoot);
		}

		public static void EnsureDirectoryExists(this string path) {
			if (Directory.Exists(path))
				return;

			Directory.CreateDirectory(path);
		}

		private static string GetIncludeNames(string names)
		{
			return !string.IsNullOrEmpty(names) ? names : "null";
		}

		/// <summary>
		/// A missing folder is a no-op. Children go first because Delete here is not recursive and
		/// fails on a non-empty folder, and read-only flags are cleared so file deletion is not
		/// refused.
		/// </summary>
		private static void RecursiveDeleteInternal(DirectoryInfo baseDir, string mask="*", bool ignoreError = false, bool keepRoot = false) {
			if (!baseDir.Exists)
				return;
			foreach (DirectoryInfo dir in baseDir.EnumerateDirectories(mask)) {
				RecursiveDeleteInternal(dir, mask, ignoreError);
			}

			foreach (FileInfo fi in baseDir.GetFiles(mask)){
				fi.IsReadOnly = false;
				if (ignoreError) {
					try {
						fi.Delete();
					}
					catch (Exception ex) {
						Logger.WriteLineWarning("Can't delete file: '" + fi.FullName + "'\r\n\t" + ex.Message);
					}
				} else {
					fi.Delete();
				}
			}

			if (keepRoot)
				return;
			if (ignoreError) {
				// Names are gathered before the delete attempt so the warning can show what kept
				// the folder non-empty, e.g. files left out by the mask.
				string dirs = string.Join(",", baseDir.GetDirectories("*", SearchOption.TopDirectoryOnly).Select(d => d.Name));
				string files = string.Join(",", baseDir.GetFiles("*", SearchOption.TopDirectoryOnly).Select(f => f.Name));

				try {
					baseDir.Delete();
				} catch (Exception ex) {
					Logger.WriteLineWarning($"Can't delete directory: '{baseDir.FullName}'\r\n\t{ex.Message}.");
					Logger.WriteLineInfo($"\tinclude directories: {GetIncludeNames(dirs)}.");
					Logger.WriteLineInfo($"\tinclude files: {GetIncludeNames(files)}.");
				}
			} else {
				baseDir.Delete();
			}
		}
	}
}
