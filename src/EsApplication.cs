using Es.Common.Update;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Es.Common
{
	/// <summary>
	/// Settings of the running application.
	/// </summary>
	public static class EsApplication
	{
		/// <summary>
		/// Occurs when <see cref="RegisterAssemblyResolve"/> reads a library, so that its stream may be processed or replaced.
		/// </summary>
		public static event EventHandler<AssemblyStreamingEventArgs> AssemblyStreaming;

		/// <summary>
		/// Sets the culture of the current thread to the given language, or to the default culture where the language is empty or names no culture.
		/// </summary>
		public static void SetCulture(string language, string defaultCulture)
		{
			CultureInfo culture;
			// An empty or null language skips the lookup. The default culture's own lookup is not
			// caught, so it must name a culture.
			try { culture = CultureInfo.GetCultureInfo(string.IsNullOrEmpty(language) ? defaultCulture : language); }
			catch (CultureNotFoundException) { culture = CultureInfo.GetCultureInfo(defaultCulture); }

			// Both are set: the UI culture picks resource strings, the other formats numbers and
			// dates.
			Thread.CurrentThread.CurrentUICulture = culture;
			Thread.CurrentThread.CurrentCulture = culture;
		}

		/// <summary>
		/// Reads the libraries beside Es.Common into memory and resolves them from there, so that they can still be loaded once their files are gone.
		/// </summary>
		public static void RegisterAssemblyResolve()
		{
			var assemblies = new Dictionary<string, Lazy<Assembly>>(StringComparer.OrdinalIgnoreCase);
			var directory = Path.GetDirectoryName(typeof(EsApplication).Assembly.Location);

			foreach (var file in Directory.GetFiles(directory, "*.dll"))
			{
				using (var stream = File.OpenRead(file))
				using (var memory = new MemoryStream())
				{
					var e = new AssemblyStreamingEventArgs { Stream = stream };
					// Handlers may swap e.Stream, and the swapped-in stream is what gets copied.
					// Only the opened file stream is disposed here.
					AssemblyStreaming?.Invoke(null, e);
					e.Stream.CopyTo(memory);
					// The bytes are kept in memory and the file is closed before the next one, so
					// the file can be replaced afterwards.
					var bytes = memory.ToArray();
					// Loaded once: every reference to the library gets the same copy.
					assemblies[Path.GetFileNameWithoutExtension(file)] = new Lazy<Assembly>(() => Assembly.Load(bytes));
				}
			}

			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				Lazy<Assembly> assembly;
				// Matched by simple name, ignoring case and version. Unknown names return null, so
				// the runtime goes on searching.
				return assemblies.TryGetValue(new AssemblyName(args.Name).Name, out assembly) ? assembly.Value : null;
			};
		}
	}
}
