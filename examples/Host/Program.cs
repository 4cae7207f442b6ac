using Es.Common.Update;
using System;

namespace Es.Common.Examples.Host
{
	internal static class Program
	{
		// Prints the outcome of the update that the update application has just run and restarted this program after.
		private static void Main()
		{
			var lastUpdate = UpdateDetails.LastUpdate;
			// Null when no outcome is recorded for this executable.
			if (lastUpdate == null)
			{
				Console.WriteLine("There was no update.");
				return;
			}
			// A result without a file list counts as zero files.
			Console.WriteLine("Update from {0}: {1}, {2} files.", lastUpdate.OldVersion, lastUpdate.Result, lastUpdate.Files?.Length ?? 0);
		}
	}
}
