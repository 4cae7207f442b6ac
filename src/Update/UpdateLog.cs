/*
 * Keeps two append-only UTF-8 logs in a temp-folder root, both named from
 * PathManager.DetailsAndLogFileName: user-facing messages and exception dumps. Each entry is a
 * timestamp line and the text, closed by a blank line. ReadMessages splits the message log on that
 * blank line and returns the entries newest first. LogMessageWithFileLink adds a localized pointer
 * to the exceptions log, which IsMessageWithFileLink recognizes by its path.
 */
using Es.Common.Properties;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Es.Common.Update
{
	internal static class UpdateLog
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "EsApplication");
		/// <summary>
		/// Computed on every access, so setting DetailsAndLogFileName later switches to a different
		/// file.
		/// </summary>
		public static string MessagesPath { get { return Path.Combine(Root, PathManager.DetailsAndLogFileName + ".Update.log"); } }
		public static string ExceptionsPath { get { return Path.Combine(Root, PathManager.DetailsAndLogFileName + ".Update.Dev.log"); } }

		private static string FileLink { get { return string.Format(Localization.UpdateLogDetailsFormat, ExceptionsPath); } }

		public static void ClearMessages()
		{
			if (File.Exists(MessagesPath)) { File.Delete(MessagesPath); }
		}

		public static void LogException(Exception exception)
		{
			Log(ExceptionsPath, exception.ToString());
		}

		public static void LogMessage(string message)
		{
			Log(MessagesPath, message);
		}

		public static void LogMessageWithFileLink(string message)
		{
			LogMessage(message + "\r\n" + FileLink + ".");
		}

		private static void Log(string path, string message)
		{
			var log = string.Format("{0:dd.MM.yyy HH:mm:ss}\r\n{1}\r\n\r\n", DateTime.Now, message);

			// Ensure that all directories exist
			if (!Directory.Exists(Path.GetDirectoryName(path)))
			{ Directory.CreateDirectory(Path.GetDirectoryName(path)); }

			File.AppendAllText(path, log, Encoding.UTF8);
		}

		public static bool IsMessageWithFileLink(string message)
		{
			return message.Contains(ExceptionsPath);
		}

		public static string[] ReadMessages()
		{
			if (!File.Exists(MessagesPath)) { return new string[0]; }
			// A message that itself contains a blank line comes back as two separate entries.
			return File.ReadAllText(MessagesPath, Encoding.UTF8).Split(new[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries).Reverse().ToArray();
		}
	}
}
