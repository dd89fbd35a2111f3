/*
 * Serves a queue entry's stored DICOM image as a JPEG to the holder of a signed image token. The
 * token is checked with SecureTokenService under the configured ImageTokenOptions, and its
 * file-path claim names the object in the current storage service. Token failures give 401 and a
 * missing object gives 404. Gzipped objects are decompressed before the DICOM file is parsed and
 * rendered.
 */
using Dicom;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using RadZen.Common.Models.OptionModels;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Helpers;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Models;
using Soltelin.Common.Services.SecureToken;

namespace RadZen.ImageInterchange.App.Controllers;

/// <summary>Renders the stored DICOM file named by an image token (QueueEntryManager.GetImageToken) as JPEG.</summary>
[ApiController]
[Route("api/queueentry")]
public class QueueEntryController : ControllerBase
{
    private const string FilePathClaim = "http://interchange.radzen.net.au/filepath";

    private readonly ImageTokenOptions imageTokenOptions;
    private readonly IStorageServiceManager storageServiceManager;

    public QueueEntryController(IOptions<ImageTokenOptions> imageTokenOptions, IStorageServiceManager storageServiceManager)
    {
        this.imageTokenOptions = imageTokenOptions.Value;
        this.storageServiceManager = storageServiceManager;
    }

    [HttpGet("image/{token}")]
    public async Task<IActionResult> GetImage(string token)
    {
        // Each request builds its own token service from the bound options.
        var tokenService = new SecureTokenService(imageTokenOptions);
        string filepath;
        try
        {
            tokenService.ValidateToken(token);
            // ValidateToken runs first, so the path is read only from a token that passed. Any
            // exception in either step becomes 401.
            filepath = tokenService.ReadToken(token, new[] { FilePathClaim })[FilePathClaim];
        }
        catch (Exception)
        {
            return Unauthorized();
        }

        try
        {
            var file = await storageServiceManager.GetStorageService().GetObject(filepath);
            Stream stream = file.ObjectStream;
            // The suffix test is case-sensitive: "a.dcm.gz" is decompressed, but "a.DCM.GZ" is
            // parsed as it is.
            if (filepath.EndsWith(".gz"))
            {
                // The compressed stream is disposed once decompression has produced the stream
                // that will be read.
                using (file.ObjectStream)
                    stream = await CompressionHelper.DecompressStream(file.ObjectStream);
            }

            // Disposes whichever stream was parsed after rendering.
            using var openedStream = stream;
            var dicomFile = await DicomFile.OpenAsync(stream, FileReadOption.Default);
            return File(ImageRenderingHelper.GetImageFromDicomDataset(dicomFile.Dataset, ImageFormat.JPEG), "image/jpeg");
        }
        catch (FileNotFoundException)
        {
            return NotFound();
        }
    }
}
