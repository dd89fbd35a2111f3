/*
 * Builds a TemplatesService over a file repository in the test Data folder, with one definition:
 * EmailConfirmation, format "email", at /identity/confirm.html. Each test renders that template
 * with one anonymous model and turns the result into an email message or an SMS text.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Soltelin.Common.Generate.OptionsModels;
using Soltelin.Common.Generate.Services.Templates;
using Soltelin.Common.Models.EmailNotification;
using Xunit;

namespace Soltelin.Common.Generate.Tests
{
    public class TemplatesServiceTests
    {
        private static TemplatesService Service() => new TemplatesService(NullLogger<TemplatesService>.Instance,
            new MemoryCache(new MemoryCacheOptions()), null, null, Options.Create(new TemplateDefinitionsOptions
            {
                RepositoryType = "file",
                RepositoryStore = Path.Combine(AppContext.BaseDirectory, "Data"),
                Definitions = new List<TemplateDefinitionsOptions.TemplateDefinition>
                {
                    new() { Type = "EmailConfirmation", Formats = new List<TemplateDefinitionsOptions.TemplateFormat> { new() { ID = "email", Path = "/identity/confirm.html" } } }
                }
            }));

        /// <summary>
        /// ApplicationName is expected in the greeting and CallbackUrl in the link. The same model
        /// feeds both the email and the SMS checks.
        /// </summary>
        private static readonly object Model = new { ApplicationName = "Interchange", CallbackUrl = "http://127.0.0.1/confirm" };

        [Fact]
        public async Task RenderTemplate_IntoEmailMessage()
        {
            var service = Service();
            var message = service.CreateEmailMessageFromEmailDocument(await service.RenderTemplate("EmailConfirmation", "email", Model));

            // Compared after Trim, so whitespace the template leaves around the subject does not
            // matter.
            Assert.Equal("Confirm your RadZen account", message.Subject.Trim());
            Assert.Equal(EmailContentType.HTML, message.Contents[0].Type);
            Assert.Contains("<p>Hi Interchange</p>", message.Contents[0].Content);
            Assert.Contains("<a href=\"http://127.0.0.1/confirm\">Confirm</a>", message.Contents[0].Content);
        }

        [Fact]
        public async Task RenderTemplate_IntoSmsText()
        {
            var service = Service();
            // The same rendered document is expected to reduce to the short "Confirm: <url>" text.
            Assert.Equal("Confirm: http://127.0.0.1/confirm", service.CreateSMSFromSMSDocument(await service.RenderTemplate("EmailConfirmation", "email", Model)));
        }
    }
}
