using RadZen.Common.Models;
using System.Collections.Generic;
using System.IO;

namespace RadZen.Common.LogViewer.Services
{
	/// <summary>
	/// Lists log files and issues tokens, so content is fetched with a token instead of a file
	/// name.
	/// </summary>
	public interface ILogFileService
	{
		/// <summary>
		/// Lists all the logs
		/// </summary>
		public IEnumerable<LogFileModel> ListLogFiles();

		/// <summary>
		/// Gets a token to use to download a log file.
		/// </summary>
		public SecureTokenModel GetToken(string filename);

		/// <summary>
		/// Gets the content of a log file, from a valid log token.
		/// </summary>
		public Stream GetContent(string token);
	}
}
