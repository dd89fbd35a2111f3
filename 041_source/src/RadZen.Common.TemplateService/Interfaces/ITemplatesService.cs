/*
 * Declares the contract for looking up template definitions and their formats by name, listing
 * definitions by tags, and asynchronously rendering a chosen definition and format with a model
 * into an HTML document.
 */
namespace RadZen.Common.TemplateService
{
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Threading.Tasks;
    using RadZen.Common.TemplateService.OptionsModels;
    using RadZen.Common.TemplateService.HTML;

    public interface ITemplatesService
    {
        public TemplateDefinitionsOptions.TemplateDefinition GetDefinition(string name);

        public IEnumerable<TemplateDefinitionsOptions.TemplateDefinition> ListDefinitions(string[] tags);

        public TemplateDefinitionsOptions.TemplateFormat GetFormat(string defName, string name);

        /// <summary>
        /// The model is typed as object, so callers can pass any model type; the template is chosen
        /// by definition name plus format name.
        /// </summary>
        public Task<HTMLDocument> RenderTemplate(string defName, string formatName, object model);
    }
}
