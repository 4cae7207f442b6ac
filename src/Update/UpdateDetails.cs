using System.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace Es.Common.Update
{
	/// <summary>
	/// Update details, which must be send to the update process
	/// </summary>
	[DataContract]
	public class UpdateDetails
	{
		/// <summary>
		/// Cached on first read; because the file is deleted once read, the stored result is
		/// reported only once per process.
		/// </summary>
		private static UpdateDetails _lastUpdate;

		/// <summary>
		/// The path to the executable file.
		/// </summary>
		[DataMember(IsRequired = true)]
		public string ExecutablePath { get; set; }

		/// <summary>
		/// The id of the process <see cref="Application.ExecutablePath"/>.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int ProcessId { get; set; }

		/// <summary>
		/// Language of the process <see cref="Application.ExecutablePath"/>.
		/// </summary>
		[DataMember(IsRequired = true)]
		public string Language { get; set; }

		/// <summary>
		/// The path to the update archive.
		/// </summary>
		[DataMember(IsRequired = true)]
		public string UpdateFilePath { get; set; }

		/// <summary>
		/// The checksum of the update archive file to be checked for file validity.
		/// </summary>
		[DataMember(IsRequired = true)]
		public string UpdateFileChecksum { get; set; }

		/// <summary>
		/// The list of files to be updated.
		/// </summary>
		[DataMember(IsRequired = true)]
		public string[] Files { get; set; }

		/// <summary>
		/// Determines whether the process <see cref="Application.ExecutablePath"/> should be restarted after the update.
		/// </summary>
		[DataMember(IsRequired = true)]
		public bool Restart { get; set; }

		/// <summary>
		/// Outdated version, which is updated. Read only.
		/// </summary>
		[DataMember]
		public string OldVersion { get; set; }

		/// <summary>
		/// The outcome of the update. Read only.
		/// </summary>
		[DataMember]
		public UpdateResult Result { get; set; }

		/// <summary>
		/// Details of the last update.
		/// </summary>
		public static UpdateDetails LastUpdate { get { return _lastUpdate ?? (_lastUpdate = ReadLastUpdateDetails()); } }

		// Deserializes the last update details.
		private static UpdateDetails ReadLastUpdateDetails()
		{
			// Built from the running executable, matching the path the update process writes from
			// ExecutablePath.
			var path = PathManager.GetUpdateResultPath(Application.ExecutablePath);
			if (!File.Exists(path)) { return null; }
			try
			{
				var updateDetails = UpdateDetailsSerializer.Deserialize(path);
				// Deleted only after a successful read, so the same result is not reported again
				// on the next start.
				File.Delete(path);
				return updateDetails;
			}
			catch
			{
				// An unreadable file yields null and stays on disk, so the next access reads it
				// again.
				return null;
			}
		}
	}
}
