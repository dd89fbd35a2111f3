/*
 * Lists files in a "logs" folder under the working directory and lets callers download them
 * through tokens. GetToken checks that the named file exists, then stores its full path in a claim
 * of a new token. GetContent validates the token, reads the path back from the same claim and
 * opens the file. Both build their token service from the same options.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RadZen.Common.Models;
using RadZen.Common.Models.OptionModels;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using Soltelin.Common.Services.SecureToken;
using Soltelin.Common.Services.OptionModels;

namespace RadZen.Common.LogViewer.Services
{
	/// <summary>
	/// This Service is used to access LogFiles, and assume that the logs are stored directly in the site/logs directory.
	/// </summary>
	public class LogFileService : ILogFileService
	{
		#region Constructors
		public LogFileService(ILogger<LogFileService> logger, IOptions<LogFileTokenOptions> logFileTokenOptions)
		{
			this.logger = logger;
			this.logFileTokenOptions = logFileTokenOptions.Value;

			// Fixed at construction, so it depends on the working directory at that moment.
			this.logPath = Path.Combine(Directory.GetCurrentDirectory(), "logs");
		}
		#endregion

		#region Variables
		protected readonly ILogger logger;
		protected readonly LogFileTokenOptions logFileTokenOptions;

		protected string logPath;
		#endregion

		#region Methods
		public IEnumerable<LogFileModel> ListLogFiles()
		{
			// Only top-level files are listed, as bare names sorted in reverse order.
			return Directory.GetFiles(this.logPath).Select(f => new LogFileModel() { Filename = Path.GetFileName(f) }).OrderByDescending(f => f.Filename);
		}

		public SecureTokenModel GetToken(string filename)
		{
			// Path.GetFileName drops any directory part, so "../a.log" becomes logs/a.log.
			string filePath = Path.Combine(this.logPath, Path.GetFileName(filename));
			if(!File.Exists(filePath))
			{
				throw new FileNotFoundException("Log file could not be found: " + filePath + ".");
			}

			SecureTokenService tokenService = new SecureTokenService(logFileTokenOptions);

			return new SecureTokenModel(tokenService.CreateToken(new List<Claim>() { new Claim(this.logFileTokenOptions.FilePathClaimID, filePath) }).Token);
		}

		public Stream GetContent(string token)
		{
			var tokenService = new SecureTokenService(this.logFileTokenOptions);
			tokenService.ValidateToken(token);

			var claims = tokenService.ReadToken(token, new string[] { this.logFileTokenOptions.FilePathClaimID });

			string filePath = claims[this.logFileTokenOptions.FilePathClaimID];

			if(!File.Exists(filePath))
			{
				throw new FileNotFoundException("Log file could not be found: " + filePath + ".");
			}

			// ReadWrite sharing lets the file open while it is still being written; the caller
			// disposes the stream.
			return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}
		#endregion
	}
}
