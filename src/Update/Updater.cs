using Es.Common.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Es.Common.Update
{
	internal static class Updater
	{
		private static UpdateDetails _details;
		private static string _backupDirectory;
		private static bool _backupNoLongerNeeded;
		private static string[] _deletedFiles;
		private static string _updateUnpackDirectory;

		public static void Update(string detailsPath)
		{
			if (string.IsNullOrEmpty(detailsPath))
			{
				throw new ArgumentException(Localization.UpdaterDetailsPathMustBeDefined);
			}

			// Sets PathManager.DetailsAndLogFileName
			PathManager.DetailsAndLogFileName = Path.GetFileNameWithoutExtension(detailsPath);

			// Normal process flow:
			// PreparingForTheUpdate - preparing to update, deserializing
			// CheckConsistency - verifies the consistency of the received file in the case of software errors in the downloading process from the server.
			// DoUpdate - executes the update
			// Cleanup - delete temporary working files

			// preparing to update, deserializing
			if (!PreparingForTheUpdate(detailsPath))
			{
				// Does nothing when the details could not be read, as the result path comes from
				// them.
				SerializeUpdateResult(UpdateResult.Error);
				return;
			}
			// verifies the consistency of the received file in the case of software errors in the downloading process from the server.
			if (!CheckConsistency())
			{
				SerializeUpdateResult(UpdateResult.Error);
				return;
			}

			// RegisterAssemblyResolve must be called in the update process, because otherwise the update process cannot use the same libraries as EsApplication.
			// Because the new libraries are not yet in use, but here the source is the previous one.
			EsApplication.RegisterAssemblyResolve();

			// when it becomes necessary to report to the main process the result of the update
			var result = UpdateResult.None;
			// Any failure in DoUpdate triggers Restore; Cleanup runs either way, before the result
			// is written and the app restarted.
			try
			{
				// executes the update
				DoUpdate();
				result = UpdateResult.Success;
			}
			catch (Exception e)
			{
				result = UpdateResult.Error;
				UpdateLog.LogException(e);
				UpdateLog.LogMessageWithFileLink(Localization.UpdaterFailedToUpdate);

				// if there was an exception, try to restore.
				Restore();
			}
			finally
			{
				// delete temporary working files
				Cleanup();
			}

			// report the update results to the main process
			SerializeUpdateResult(result);

			// re-run the app
			RestartApplication();
		}

		private static bool PreparingForTheUpdate(string detailsPath)
		{
			if (!TryDeserializeDetails(detailsPath)) { return false; }

			// Установка локализации для update process
			EsApplication.SetCulture(_details.Language, OEM.DefaultCulture);

			// Runs after SetCulture so its messages are in the requested language.
			if (!CheckDetails()) return false;

			// Blocks until the process being updated has exited, before any of its files are
			// touched.
			if (!TryProcessWaitForExit()) return false;

			return true;
		}

		private static bool TryDeserializeDetails(string detailsPath)
		{
			var result = true;
			try
			{
				_details = UpdateDetailsSerializer.Deserialize(detailsPath);
			}
			catch (Exception e)
			{
				UpdateLog.LogException(e);
				UpdateLog.LogMessageWithFileLink(Localization.UpdaterFailedToParseDetails);
				result = false;
			}

			return result;
		}

		private static bool CheckDetails()
		{
			// Every check runs instead of stopping at the first failure, so each missing field
			// gets its own log entry. A ProcessId of 0 counts as missing.
			var result = true;

			if (string.IsNullOrEmpty(_details.ExecutablePath))
			{
				UpdateLog.LogMessage(Localization.UpdaterDetailsExecutablePathMissing);
				result = false;
			}
			if (_details.ProcessId == 0)
			{
				UpdateLog.LogMessage(Localization.UpdaterDetailsProcessIdMissing);
				result = false;
			}
			if (string.IsNullOrEmpty(_details.UpdateFilePath))
			{
				UpdateLog.LogMessage(Localization.UpdaterDetailsUpdateFilePathMissing);
				result = false;
			}
			if (_details.Files == null || _details.Files.Length < 1)
			{
				UpdateLog.LogMessage(Localization.UpdaterDetailsApplicationFileListMissing);
				result = false;
			}

			return result;
		}

		private static bool CheckConsistency()
		{
			var result = true;

			// An empty checksum is only logged; the update then proceeds without verification.
			if (string.IsNullOrEmpty(_details.UpdateFileChecksum))
			{
				UpdateLog.LogMessage(Localization.UpdaterDetailsUpdateFileChecksumMissing);
			}
			else
			{
				if (CheckFile(_details.UpdateFilePath, _details.UpdateFileChecksum))
				{
					UpdateLog.LogMessage(Localization.UpdaterFileConsistencyVerified);
				}
				else
				{
					UpdateLog.LogMessage(Localization.UpdaterFileConsistencyCheckFailed);
					result = false;
				}
			}

			return result;
		}

		private static bool TryProcessWaitForExit()
		{
			var result = true;
			Process process = null;

			try
			{
				// ArgumentException means no process has this id and is taken as already exited:
				// process stays null and the wait is skipped.
				process = Process.GetProcessById(_details.ProcessId);
			}
			// if the process was already finished
			catch (ArgumentException) { }
			catch (Exception e)
			{
				UpdateLog.LogException(e);
				result = false;
			}

			try
			{
				// There is no timeout; the update waits as long as the process runs.
				process?.WaitForExit();
			}
			catch (Exception e)
			{
				UpdateLog.LogException(e);
				UpdateLog.LogMessageWithFileLink(Localization.UpdaterWaitForExitFailed);
				result = false;
			}

			return result;
		}

		private static void DoUpdate()
		{
			// Path to the directory where executable file.
			var directory = Path.GetDirectoryName(_details.ExecutablePath);

			_updateUnpackDirectory = PathManager.GetRandomTempPath();
			_backupNoLongerNeeded = false;

			// Backup comes before deletion, so every deleted file has a copy for Restore; deletion
			// comes before the new files are copied in.
			_backupDirectory = CreateBackup(directory, _details.Files);
			_deletedFiles = DeleteFiles(directory, _details.Files);

			UnpackFiles(_details.UpdateFilePath, _updateUnpackDirectory);
			CopyUnpackedFiles(directory);

			UpdateLog.LogMessage(Localization.UpdaterUpdateComplete);

			// Set only after every new file was copied; until then Cleanup keeps the backup.
			_backupNoLongerNeeded = true;
		}

		// In the event of an error during the update process, try to restore.
		private static void Restore()
		{
			var directory = Path.GetDirectoryName(_details.ExecutablePath);

			// Null when the failure came before deletion started, so the installed files are
			// untouched and nothing is restored.
			if (_deletedFiles == null) { return; }

			// Устанавливает все файлы из резервной копии на место обновлённых.
			UpdateLog.LogMessage(Localization.UpdaterAttemptingToRestoreBackup);
			// Only deleted files are copied back; files the update added that were not in the list
			// stay in place.
			var files = _deletedFiles.Select(x => ChangeRoot(x, directory, _backupDirectory)).ToArray();

			var restored = true;
			try
			{
				CopyFiles(files, _backupDirectory, directory);
			}
			catch (Exception e)
			{
				UpdateLog.LogException(e);
				restored = false;
			}

			if (restored)
			{
				_backupNoLongerNeeded = true;
				UpdateLog.LogMessage(Localization.UpdaterBackupRestored);
			}
			else
			{
				UpdateLog.LogMessage(Localization.UpdaterBackupRestoreFailed);
			}
		}

		private static void Cleanup()
		{
			try
			{
				if (_updateUnpackDirectory != null && Directory.Exists(_updateUnpackDirectory))
				{
					Directory.Delete(_updateUnpackDirectory, true);
				}

				// The backup survives unless the update or the restore succeeded.
				if (_backupDirectory != null && Directory.Exists(_backupDirectory)
					&& _backupNoLongerNeeded)
				{
					Directory.Delete(_backupDirectory, true);
				}

				UpdateLog.LogMessage(Localization.UpdaterTempFilesDeleted);
			}
			catch (Exception e)
			{
				UpdateLog.LogException(e);
				UpdateLog.LogMessageWithFileLink(Localization.UpdaterTempFilesDeletionFailed);
			}
		}

		// Serialization of the update result to a file.
		private static void SerializeUpdateResult(UpdateResult result)
		{
			if (_details == null) { return; }

			var path = PathManager.GetUpdateResultPath(_details.ExecutablePath);
			try
			{
				// The result file carries only OldVersion, Files and Result; the other members
				// keep their defaults.
				UpdateDetailsSerializer.Serialize(path, new UpdateDetails
				{
					OldVersion = _details.OldVersion,
					Files = _details.Files,
					Result = result
				});
			}
			catch (Exception e)
			{
				UpdateLog.LogException(e);
			}
		}

		private static void RestartApplication()
		{
			if (!_details.Restart) { return; }

			try
			{
				Process.Start(_details.ExecutablePath);
			}
			catch (Exception e)
			{
				UpdateLog.LogException(e);
			}
		}

		// From the given file list, creates a backup directory. Returns the path to the directory with the backup copies.
		private static string CreateBackup(string directory, string[] files)
		{
			var backupDirectory = PathManager.GetRandomTempPath();
			UpdateLog.LogMessage(string.Format(Localization.UpdaterCreatingBackupFormat, backupDirectory));

			if (!Directory.Exists(backupDirectory)) { Directory.CreateDirectory(backupDirectory); }

			CopyFiles(files, directory, backupDirectory);

			UpdateLog.LogMessage(Localization.UpdaterBackupCreated);
			return backupDirectory;
		}

		// Deletes files from a given file list. Returns an array of successfully deleted files.
		private static string[] DeleteFiles(string directory, string[] files)
		{
			// Files that were deleted. Used when trying to restore a backup.
			var deletedFiles = new List<string>();

			UpdateLog.LogMessage(Localization.UpdaterRemovingPreviousVersion);
			foreach (var file in files)
			{
				try
				{
					File.Delete(file);
					deletedFiles.Add(file);
					UpdateLog.LogMessage(string.Format(Localization.UpdaterFileDeletedFormat, ChangeRoot(file, directory, "")));
				}
				catch
				{
					UpdateLog.LogMessage(string.Format(Localization.UpdaterFileDeletionErrorFormat, ChangeRoot(file, directory, "")));
					// The files deleted so far are restored from the backup.
					_deletedFiles = deletedFiles.ToArray();
					throw;
				}
			}
			UpdateLog.LogMessage(Localization.UpdaterPreviousVersionRemoved);
			return deletedFiles.ToArray();
		}

		private static void UnpackFiles(string zipFilePath, string targetDirectory)
		{
			Zip.UnpackFiles(zipFilePath, targetDirectory, true, null);
			UpdateLog.LogMessage(string.Format(Localization.UpdaterNewVersionUnpackedFormat, _updateUnpackDirectory));
		}

		// Copies files from the current update directory to the destination.
		private static void CopyUnpackedFiles(string destination)
		{
			UpdateLog.LogMessage(Localization.UpdaterCopyingNewVersion);
			// Every unpacked file is copied, including those in subdirectories, not only those
			// listed in Files.
			CopyFiles(Directory.GetFiles(_updateUnpackDirectory, "*", SearchOption.AllDirectories), _updateUnpackDirectory, destination);
			UpdateLog.LogMessage(Localization.UpdaterNewVersionCopied);
		}

		// From the given files list, copy the files to the target directory.
		private static void CopyFiles(string[] files, string source, string destination)
		{
			foreach (var file in files)
			{
				try
				{
					var path = ChangeRoot(file, source, destination);
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					// Overwrite is required because Restore copies backups over files the update
					// already replaced.
					File.Copy(file, path, true);
					UpdateLog.LogMessage(string.Format(Localization.UpdaterFileCopiedFormat, ChangeRoot(file, source, "")));
				}
				catch
				{
					UpdateLog.LogMessage(string.Format(Localization.UpdaterFileCopyErrorFormat, ChangeRoot(file, source, "")));
					throw;
				}
			}
		}

		// Converts the path to the file, replacing old root by new root.
		private static string ChangeRoot(string fileName, string oldRoot, string newRoot)
		{
			// Make absolute path.
			fileName = Path.GetFullPath(fileName);
			oldRoot = Path.GetFullPath(oldRoot);

			// The trailing separator makes Replace leave a relative path: C:\App\lib\a.dll with
			// root C:\App gives lib\a.dll, which is then combined with newRoot. An empty newRoot
			// yields the relative path used in log messages.
			if (!oldRoot.EndsWith(Path.DirectorySeparatorChar.ToString())) { oldRoot += Path.DirectorySeparatorChar; }

			// A file outside oldRoot keeps its absolute path, and Path.Combine then ignores
			// newRoot.
			var path = Path.Combine(newRoot, fileName.Replace(oldRoot, ""));
			
			return path;
		}

		// Verification of the owner-provided checksum with the checksum of the computed file.
		public static bool CheckFile(string filePath, string checksum)
		{
			using (var md5 = MD5.Create())
			{
				using (var stream = File.Open(filePath, FileMode.Open))
				{
					// BitConverter gives pairs like "0A-1F"; hyphens are removed and case is
					// ignored, so either hex case in the checksum matches.
					var hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
					return hash.Equals(checksum, StringComparison.InvariantCultureIgnoreCase);
				}
			}
		}
	}
}
