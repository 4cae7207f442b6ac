namespace Es.Common.Update
{
	/// <summary>
	/// The outcome of an update.
	/// </summary>
	public enum UpdateResult
	{
		/// <summary>
		/// The update has not run to its end.
		/// </summary>
		None,

		/// <summary>
		/// The update has been applied.
		/// </summary>
		Success,

		/// <summary>
		/// The update has failed.
		/// </summary>
		Error
	}
}
