/*
 * Declares conversion of an HTML string to a PDF stream with optional generation settings.
 */
using System.IO;
using System.Threading.Tasks;
using Soltelin.DocumentServices.Models;

namespace Soltelin.DocumentServices.ApiClient;

public interface IDocumentServiceClient
{
    Task<Stream> ConvertToPdf(string htmlContent, string outputFilename, GeneratePdfOptions? options = null);
}
