namespace Es.Common
{
	// Settings of the product built on Es.Common.
	internal static class OEM
	{
		// The culture used where no other is given.
		public const string DefaultCulture = "en-US";
	}
}
