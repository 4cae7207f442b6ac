using System;
using System.IO;

namespace Es.Common.Update
{
	/// <summary>
	/// Contains data on the event of processing assembly files
	/// </summary>
	public class AssemblyStreamingEventArgs : EventArgs
	{
		/// <summary>
		/// File present as stream
		/// </summary>
		public Stream Stream { get; set; }
	}
}
