/*
 * Lists the log files once when the component initialises. To download one, it trades the file
 * name for a token and then loads /api/logfile/{token} in the browser. Failures in either step are
 * reported as errors instead of thrown.
 */
using Microsoft.AspNetCore.Components;
using RadZen.Common.LogViewer.Services;
using RadZen.Common.Models;
using RadZen.Common.UI.Components;

namespace RadZen.Common.LogViewer.UI.Components.LogFileViewer;

/// <summary>Lists the log files; a download gets a log-file token and opens /api/logfile/{token}.</summary>
public partial class LogFileViewer : RadzenComponentBase
{
	private List<LogFileModel> logFiles;

	[Inject]
	protected ILogFileService LogFileService { get; set; }

	[Inject]
	protected NavigationManager NavigationManager { get; set; }

	protected override async Task OnInitializedAsync()
	{
		try
		{
			logFiles = LogFileService.ListLogFiles().ToList();
		}
		catch (Exception ex)
		{
			// On failure an empty list lets the page render with no rows instead of a null list.
			logFiles = new List<LogFileModel>();
			await RaiseError("Unable to list log files. " + ex.GetBaseException().Message);
		}
	}

	private async Task DownloadAsync(LogFileModel logFile)
	{
		try
		{
			SecureTokenModel token = LogFileService.GetToken(logFile.Filename);
			// forceLoad makes the browser send a real request to the server endpoint instead of
			// routing the path inside the app.
			NavigationManager.NavigateTo("/api/logfile/" + token.Token, forceLoad: true);
		}
		catch (Exception ex)
		{
			await RaiseError("Unable to download log file. " + ex.GetBaseException().Message);
		}
	}
}
