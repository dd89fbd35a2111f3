/*
 * Contract for a template service that looks up named template definitions and their formats,
 * renders a chosen format with a model into an HTMLDocument, and turns such documents into SMS
 * text, an EmailMessage or a PDF stream.
 */
using Soltelin.Common.Generate.HTML;
using Soltelin.Common.Generate.OptionsModels;
using Soltelin.Common.Models.EmailNotification;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Services
{
    public interface ITemplatesService
    {
        TemplateDefinitionsOptions.TemplateDefinition GetDefinition(string name);
        IEnumerable<TemplateDefinitionsOptions.TemplateDefinition> ListDefinitions(string[] tags);
        TemplateDefinitionsOptions.TemplateFormat GetFormat(string defName, string name);
        string CreateSMSFromSMSDocument(HTMLDocument smsDoc);
        EmailMessage CreateEmailMessageFromEmailDocument(HTMLDocument emailDoc);
        Task<HTMLDocument> RenderTemplate(string defName, string formatName, object model);
        Task<Stream> ConvertToPdf(HTMLDocument htmlDoc, string outputFilename, string defName = null, string format = null);
    }
}
