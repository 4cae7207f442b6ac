using ICSharpCode.SharpZipLib.Zip;

namespace Es.Common
{
	internal static class Zip
	{
		// Unpacks every entry of the archive, with its folders, to the target directory.
		public static void UnpackFiles(string zipFilePath, string targetDirectory, bool overwrite, string password)
		{
			var fastZip = new FastZip { CreateEmptyDirectories = true, Password = password };
			// Null filters take every entry. The final true restores the entries' stored
			// modification times.
			fastZip.ExtractZip(zipFilePath, targetDirectory, overwrite ? FastZip.Overwrite.Always : FastZip.Overwrite.Never, null, null, null, true);
		}
	}
}
