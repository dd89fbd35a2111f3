/*
 * Declares barcode decoding from an image stream and building barcode image addresses. Callers
 * using this interface get its defaults, which match the class's.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Soltelin.DocumentServices.Models;

namespace Soltelin.DocumentServices.ApiClient;

public interface IBarcodeServiceClient
{
    Task<BarcodeScanResult> DecodeBarcode(Stream imageStream);
    Uri GetBarcodeImageUri(string text, string fgColour = "000000",  string bgColour = "FFFFFF", string format = "QR_CODE");
}
