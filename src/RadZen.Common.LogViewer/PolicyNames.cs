namespace RadZen.Common.LogViewer
{
	/// <summary>
	/// Stores the Policy Names used in this library, so the configuring application knows what policies it needs to make sure exist.
	/// </summary>
	public static class PolicyNames
	{
		/// <summary>
		/// This policy should contain all the requirements needed for a user to be able to download log files.
		/// </summary>
		public const string LogFileAccessPolicy = "LogFileAccessPolicy";
	}
}
