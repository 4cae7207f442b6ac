/*
 * Saves and loads UpdateDetails as DataContractSerializer XML files.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Es.Common.Update
{
	internal static class UpdateDetailsSerializer
	{
		public static void Serialize(string path, UpdateDetails updateDetails)
		{
			var serializer = new DataContractSerializer(typeof(UpdateDetails));
			// FileMode.Create replaces any existing file at the path, so an earlier result is
			// overwritten rather than appended to.
			using (var writer = new FileStream(path, FileMode.Create))
			{
				serializer.WriteObject(writer, updateDetails);
			}
		}

		public static UpdateDetails Deserialize(string path)
		{
			var serializer = new DataContractSerializer(typeof(UpdateDetails));
			using (var reader = new FileStream(path, FileMode.Open))
			{
				return (UpdateDetails)serializer.ReadObject(reader);
			}
		}
	}
}
