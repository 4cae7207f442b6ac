using Es.Common.Update;
using System.Linq;

namespace Es.Common
{
	internal static class Program
	{
		// The update application: applies the update that the details file, given as the first argument, describes.
		private static void Main(string[] args)
		{
			// Without arguments, null is passed, which Update rejects with ArgumentException.
			Updater.Update(args.FirstOrDefault());
		}
	}
}
