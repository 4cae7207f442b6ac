using Es.Common.Properties;
using Es.Common.Update;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Updater keeps static state: the tests that run it must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Es.Common.Tests
{
	public class UpdaterTests : IDisposable
	{
		private readonly string _name = Path.GetRandomFileName();
		private readonly string _root;
		private readonly string _app;
		private readonly string _executable;
		private readonly CultureInfo _culture = Thread.CurrentThread.CurrentCulture;

		// Each test starts as a new update process, with an application folder of its own: a.dll, sub/b.txt and an executable that notes its restart.
		public UpdaterTests()
		{
			// Clears the reference-typed statics left by the previous test. Value-typed fields
			// keep their values.
			foreach (var field in typeof(Updater).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(x => !x.FieldType.IsValueType))
			{
				field.SetValue(null, null);
			}

			// UpdateLog.Root is shared by all tests, so Dispose removes only files named after
			// this test's random name.
			Directory.CreateDirectory(UpdateLog.Root);
			_root = Path.Combine(Path.GetTempPath(), "Es.Common.Tests", _name);
			_app = Path.Combine(_root, "app");
			Directory.CreateDirectory(Path.Combine(_app, "sub"));
			File.WriteAllText(Path.Combine(_app, "a.dll"), "old a");
			File.WriteAllText(Path.Combine(_app, "sub", "b.txt"), "old b");
			_executable = Path.Combine(_app, _name + ".sh");
			// A shell script that creates a marker file beside itself when run. chmod makes it
			// runnable, so these tests need a Unix system.
			File.WriteAllText(_executable, "#!/bin/sh\ntouch \"$0.restarted\"\n");
			Process.Start("chmod", "+x " + _executable).WaitForExit();
		}

		public void Dispose()
		{
			// Updates change the thread's cultures, and later tests must not inherit them.
			Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = _culture;
			Directory.Delete(_root, true);
			foreach (var file in Directory.GetFiles(UpdateLog.Root, _name + ".*")) { File.Delete(file); }
		}

		[Fact]
		public void Update_AppliesTheArchiveAndRestartsTheApplication()
		{
			var archive = CreateArchive("a.dll", "sub/b.txt", "c.txt", "newsub/d.txt");
			// Taken before the update, so any temporary folder left under UpdateLog.Root shows up
			// below.
			var directories = Directory.GetDirectories(UpdateLog.Root);

			Updater.Update(WriteDetails(archive, Checksum(archive), x => x.Restart = true));

			Assert.Equal("new a.dll", File.ReadAllText(Path.Combine(_app, "a.dll")));
			Assert.Equal("new sub/b.txt", File.ReadAllText(Path.Combine(_app, "sub", "b.txt")));
			Assert.Equal("new c.txt", File.ReadAllText(Path.Combine(_app, "c.txt")));
			Assert.Equal("new newsub/d.txt", File.ReadAllText(Path.Combine(_app, "newsub", "d.txt")));
			Assert.Equal(directories, Directory.GetDirectories(UpdateLog.Root));
			Assert.Contains(Localization.UpdaterUpdateComplete, File.ReadAllText(UpdateLog.MessagesPath));
			var result = ReadResult();
			Assert.Equal(UpdateResult.Success, result.Result);
			Assert.Equal("1.0", result.OldVersion);
			// The result keeps the details' file list, without the files the archive added.
			Assert.Equal(new[] { Path.Combine(_app, "a.dll"), Path.Combine(_app, "sub", "b.txt") }, result.Files);
			// The restart is not awaited by Update, so the test waits up to ten seconds for the
			// marker.
			Assert.True(SpinWait.SpinUntil(() => File.Exists(_executable + ".restarted"), 10000));
		}

		[Fact]
		public void Update_WithoutDetailsPath_Throws()
		{
			var exception = Assert.Throws<ArgumentException>(() => Updater.Update(null));

			Assert.Equal(Localization.UpdaterDetailsPathMustBeDefined, exception.Message);
		}

		[Fact]
		public void Update_UnparsableDetails_LinksToTheExceptionsLog()
		{
			var details = Path.Combine(_root, _name + ".xml");
			File.WriteAllText(details, "not details");

			Updater.Update(details);

			Assert.Contains(Localization.UpdaterFailedToParseDetails, File.ReadAllText(UpdateLog.MessagesPath));
			Assert.Contains(UpdateLog.ExceptionsPath, File.ReadAllText(UpdateLog.MessagesPath));
			Assert.True(File.Exists(UpdateLog.ExceptionsPath));
			// The result path comes from the details' executable path, so unparsable details leave
			// no result.
			Assert.False(File.Exists(PathManager.GetUpdateResultPath(_executable)));
		}

		[Fact]
		public void Update_DetailsMissingFields_LogsEachAndTouchesNothing()
		{
			var archive = CreateArchive("a.dll");

			// Zero, null and empty each count as missing, and all three are reported, not only the
			// first.
			Updater.Update(WriteDetails(archive, Checksum(archive), x => { x.ProcessId = 0; x.UpdateFilePath = null; x.Files = new string[0]; }));

			var messages = File.ReadAllText(UpdateLog.MessagesPath);
			Assert.Contains(Localization.UpdaterDetailsProcessIdMissing, messages);
			Assert.Contains(Localization.UpdaterDetailsUpdateFilePathMissing, messages);
			Assert.Contains(Localization.UpdaterDetailsApplicationFileListMissing, messages);
			Assert.Equal(UpdateResult.Error, ReadResult().Result);
			Assert.Equal("old a", File.ReadAllText(Path.Combine(_app, "a.dll")));
		}

		[Fact]
		public void Update_ChecksumMismatch_TouchesNothing()
		{
			var archive = CreateArchive("a.dll");

			// "00" can never equal the archive's 32-digit MD5 hex.
			Updater.Update(WriteDetails(archive, "00"));

			Assert.Contains(Localization.UpdaterFileConsistencyCheckFailed, File.ReadAllText(UpdateLog.MessagesPath));
			Assert.Equal(UpdateResult.Error, ReadResult().Result);
			Assert.Equal("old a", File.ReadAllText(Path.Combine(_app, "a.dll")));
		}

		[Fact]
		public void Update_WithoutChecksum_GoesOn()
		{
			var archive = CreateArchive("a.dll");

			// A missing checksum is logged, but the update still goes on.
			Updater.Update(WriteDetails(archive, null));

			Assert.Contains(Localization.UpdaterDetailsUpdateFileChecksumMissing, File.ReadAllText(UpdateLog.MessagesPath));
			Assert.Equal(UpdateResult.Success, ReadResult().Result);
			Assert.Equal("new a.dll", File.ReadAllText(Path.Combine(_app, "a.dll")));
		}

		[Fact]
		public void Update_FailingUpdate_RestoresTheBackup()
		{
			var archive = Path.Combine(_root, "update.zip");
			// The checksum matches, so unpacking fails only after the backup is taken.
			File.WriteAllText(archive, "not a zip");

			Updater.Update(WriteDetails(archive, Checksum(archive)));

			var messages = File.ReadAllText(UpdateLog.MessagesPath);
			// The failure message is followed on the next line by the link to the exceptions log.
			Assert.Contains(Localization.UpdaterFailedToUpdate + "\r\n" + string.Format(Localization.UpdateLogDetailsFormat, UpdateLog.ExceptionsPath), messages);
			Assert.Contains(Localization.UpdaterBackupRestored, messages);
			Assert.Contains("Exception", File.ReadAllText(UpdateLog.ExceptionsPath));
			Assert.Equal("old a", File.ReadAllText(Path.Combine(_app, "a.dll")));
			Assert.Equal("old b", File.ReadAllText(Path.Combine(_app, "sub", "b.txt")));
			Assert.Equal(UpdateResult.Error, ReadResult().Result);
		}

		// sub/b.txt is made immutable, so that its deletion fails after a.dll's.
		[Fact]
		public void Update_FailingDeletion_RestoresTheFilesDeletedBefore()
		{
			var archive = CreateArchive("a.dll");
			var undeletable = Path.Combine(_app, "sub", "b.txt");
			// chattr +i needs root and a file system that supports it. The finally clears the flag
			// so Dispose can delete the folder.
			Process.Start("chattr", "+i " + undeletable).WaitForExit();
			try { Updater.Update(WriteDetails(archive, Checksum(archive))); }
			finally { Process.Start("chattr", "-i " + undeletable).WaitForExit(); }

			// The message names the file relative to the application folder.
			Assert.Contains(string.Format(Localization.UpdaterFileDeletionErrorFormat, Path.Combine("sub", "b.txt")), File.ReadAllText(UpdateLog.MessagesPath));
			Assert.Contains(Localization.UpdaterBackupRestored, File.ReadAllText(UpdateLog.MessagesPath));
			Assert.Equal("old a", File.ReadAllText(Path.Combine(_app, "a.dll")));
			Assert.Equal(UpdateResult.Error, ReadResult().Result);
		}

		// The update application, run from the application's folder, replaces itself and the zip library it has not loaded yet.
		[Fact]
		public void UpdateApplication_InTheApplicationFolder_UpdatesItself()
		{
			var binaries = AppDomain.CurrentDomain.BaseDirectory;
			foreach (var file in Directory.GetFiles(binaries, "*.dll").Concat(new[] { Path.Combine(binaries, "Es.Common.exe") }))
			{
				File.Copy(file, Path.Combine(_app, Path.GetFileName(file)));
			}
			var archive = Path.Combine(_root, "update.zip");
			// Not recursive. The pattern takes only the update application and the zip library.
			new FastZip().CreateZip(archive, binaries, false, @"(Es\.Common\.exe|ICSharpCode\.SharpZipLib\.dll)$");
			var files = new[] { Path.Combine(_app, "Es.Common.exe"), Path.Combine(_app, "ICSharpCode.SharpZipLib.dll") };
			var details = WriteDetails(archive, Checksum(archive), x => x.Files = files);

			// Runs in a process of its own, so the files it replaces belong to that process.
			using (var process = Process.Start(new ProcessStartInfo("mono", $"\"{files[0]}\" \"{details}\"") { UseShellExecute = false }))
			{
				process.WaitForExit();
			}

			Assert.Equal(UpdateResult.Success, ReadResult().Result);
		}

		// The handler the runtime calls for a library it cannot find: libraries that reference the same library get one copy of it.
		[Fact]
		public void RegisterAssemblyResolve_ResolvesANameToOneAssembly()
		{
			EsApplication.RegisterAssemblyResolve();
			// Reads the event's private field, which is runtime-specific. Last picks the handler
			// this call added over any that earlier tests registered.
			var resolve = ((Delegate)typeof(AppDomain).GetField("AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain))
				.GetInvocationList().Cast<ResolveEventHandler>().Last(x => x.Method.DeclaringType.DeclaringType == typeof(EsApplication));
			var name = typeof(FastZip).Assembly.FullName;

			var assembly = resolve(null, new ResolveEventArgs(name));
			Assert.NotNull(assembly);
			// Lazy loads the bytes once, so both requests get the same instance.
			Assert.Same(assembly, resolve(null, new ResolveEventArgs(name)));
		}

		[Theory]
		[InlineData("de-DE", "de-DE")]
		[InlineData("", OEM.DefaultCulture)]
		[InlineData("no-such-language", OEM.DefaultCulture)]
		public void Update_SetsTheCultureOfTheDetails(string language, string culture)
		{
			var archive = CreateArchive("a.dll");

			// The checksum fails, but the culture is set before that check.
			Updater.Update(WriteDetails(archive, "00", x => x.Language = language));

			Assert.Equal(culture, Thread.CurrentThread.CurrentUICulture.Name);
			Assert.Equal(culture, Thread.CurrentThread.CurrentCulture.Name);
		}

		[Fact]
		public void LastUpdate_ReadsTheResultForTheRunningExecutableOnce()
		{
			var archive = CreateArchive("a.dll");
			// LastUpdate looks up the running executable's result, so the details must name it.
			Updater.Update(WriteDetails(archive, "00", x => x.ExecutablePath = Application.ExecutablePath));

			var lastUpdate = UpdateDetails.LastUpdate;

			Assert.Equal("1.0", lastUpdate.OldVersion);
			Assert.Equal(UpdateResult.Error, lastUpdate.Result);
			// Reading the result deletes its file, so it is reported once.
			Assert.False(File.Exists(PathManager.GetUpdateResultPath(Application.ExecutablePath)));
		}

		// Zips a new version of the given files, each holding "new " and its name.
		private string CreateArchive(params string[] files)
		{
			// Every call shares this source folder and update.zip, so a second call's archive also
			// holds the first call's files.
			var source = Path.Combine(_root, "new");
			foreach (var file in files)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, file)));
				File.WriteAllText(Path.Combine(source, file), "new " + file);
			}
			var archive = Path.Combine(_root, "update.zip");
			new FastZip().CreateZip(archive, source, true, null);
			return archive;
		}

		private static string Checksum(string path)
		{
			using (var md5 = MD5.Create())
			{
				// Upper-case hex without dashes: bytes 0x0A, 0xFF give "0AFF".
				return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
			}
		}

		// Writes the details of an update of a.dll and sub/b.txt by the application, whose process has exited, without restart.
		private string WriteDetails(string archive, string checksum, Action<UpdateDetails> change = null)
		{
			var details = new UpdateDetails
			{
				ExecutablePath = _executable,
				Language = "en-US",
				UpdateFilePath = archive,
				UpdateFileChecksum = checksum,
				Files = new[] { Path.Combine(_app, "a.dll"), Path.Combine(_app, "sub", "b.txt") },
				OldVersion = "1.0"
			};
			using (var process = Process.Start("true"))
			{
				process.WaitForExit();
				details.ProcessId = process.Id;
			}
			// Runs after every default is set, ProcessId included, so it can override any of them.
			change?.Invoke(details);

			var path = Path.Combine(_root, _name + ".xml");
			UpdateDetailsSerializer.Serialize(path, details);
			return path;
		}

		private UpdateDetails ReadResult()
		{
			return UpdateDetailsSerializer.Deserialize(PathManager.GetUpdateResultPath(_executable));
		}
	}
}
