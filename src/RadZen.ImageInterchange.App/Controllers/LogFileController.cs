/*
 * Returns a log file as plain text for a token. ILogFileService.GetContent resolves the token to a
 * stream; FileNotFoundException gives 404 and any other exception gives 401.
 */
using Microsoft.AspNetCore.Mvc;
using RadZen.Common.LogViewer.Services;

namespace RadZen.ImageInterchange.App.Controllers;

/// <summary>Downloads the log file named by a log-file token (ILogFileService.GetToken).</summary>
[ApiController]
[Route("api/logfile")]
public class LogFileController : ControllerBase
{
    [HttpGet("{token}")]
    public IActionResult Download(string token, [FromServices] ILogFileService logFileService)
    {
        Stream content;
        try
        {
            content = logFileService.GetContent(token);
        }
        catch (FileNotFoundException)
        {
            return NotFound();
        }
        catch (Exception)
        {
            return Unauthorized();
        }

        // The download name is the file's name when the stream is a FileStream; otherwise no name
        // is sent.
        return File(content, "text/plain", Path.GetFileName((content as FileStream)?.Name));
    }
}
