/*
 * Registers the e-mail notifier and the template engine it renders with. Template definitions are
 * bound from the "TemplateDefinitions" section. When that section yields no definitions, a
 * post-configure step fills in file-based definitions for the shipped templates. Then the document
 * client, the templates service and the notifier are each added as a single shared instance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Soltelin.Common.Generate.OptionsModels;
using Soltelin.Common.Generate.Services;
using Soltelin.Common.Generate.Services.Templates;
using Soltelin.DocumentServices.ApiClient;

namespace RadZen.Common.EmailNotifier
{
    public static class StartupExtensions
    {
        /// <summary>Template definitions shipped in the Templates folder beside the application, one e-mail format each.</summary>
        public static readonly string[] TemplateNames = { "EmailConfirmation", "PasswordReset", EmailNotifier.ErrorNotificationTemplateName, "DestinationDown", "DestinationUp" };

        /// <summary>Adds the notifier and its template engine; section "TemplateDefinitions" replaces the shipped definitions.</summary>
        public static IServiceCollection AddEmailNotifier(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddMemoryCache();
            services.AddHttpClient();
            services.Configure<TemplateDefinitionsOptions>(configuration.GetSection("TemplateDefinitions"));
            // PostConfigure runs after every Configure, so this fallback sees what the section
            // bound and acts only when the section bound no definitions.
            services.PostConfigure<TemplateDefinitionsOptions>(options =>
            {
                if (options.Definitions == null || options.Definitions.Count == 0)
                {
                    // The ??= operators keep a repository type or store that the section set, even
                    // when the section's definition list is empty.
                    options.RepositoryType ??= "file";
                    options.RepositoryStore ??= Path.Combine(AppContext.BaseDirectory, "Templates");
                    // Builds one definition per shipped name, each with a single email format.
                    // Example: ErrorNotification maps to "/ErrorNotification.html" in the
                    // Templates folder beside the application.
                    options.Definitions = TemplateNames.Select(name => new TemplateDefinitionsOptions.TemplateDefinition
                    {
                        Type = name,
                        Formats = new List<TemplateDefinitionsOptions.TemplateFormat>
                        {
                            new TemplateDefinitionsOptions.TemplateFormat { ID = EmailNotifier.EmailFormat, Path = "/" + name + ".html" }
                        }
                    }).ToList();
                }
            });
            // TryAdd keeps any registration made before this call, so a host can register its own
            // implementation first.
            services.TryAddSingleton<IDocumentServiceClient, DocumentServiceClient>();
            services.TryAddSingleton<ITemplatesService, TemplatesService>();
            services.TryAddSingleton<IEmailNotifier, EmailNotifier>();
            return services;
        }
    }
}
