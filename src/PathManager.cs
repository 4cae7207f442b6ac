using Es.Common.Update;
using System.IO;
using System.Windows.Forms;

namespace Es.Common
{
	internal static class PathManager
	{
		private static string _detailsAndLogFileName;

		// The name the update details and the update logs are known by. By default, the name of the running executable.
		public static string DetailsAndLogFileName
		{
			// The fallback applies on every read, so assigning null restores the default.
			get { return _detailsAndLogFileName ?? Path.GetFileNameWithoutExtension(Application.ExecutablePath); }
			set { _detailsAndLogFileName = value; }
		}

		// The path to the file with the outcome of the last update of the given executable.
		public static string GetUpdateResultPath(string executablePath)
		{
			// Keyed by file name alone: same-named executables in different folders share one
			// result.
			return Path.Combine(UpdateLog.Root, Path.GetFileName(executablePath) + ".UpdateResult.xml");
		}

		// A new path to a folder that does not exist yet.
		public static string GetRandomTempPath()
		{
			string path;
			// A file of that name would also block the folder.
			do { path = Path.Combine(UpdateLog.Root, Path.GetRandomFileName()); }
			while (Directory.Exists(path) || File.Exists(path));
			return path;
		}
	}
}
