using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RadZen.Common.Models;

namespace RadZen.Common.StartUp
{
    public static class ProductInfoExtensions
    {
        /// <summary>Registers IOptions&lt;ProductInfoModel&gt; from the entry assembly, overridden by the given section.</summary>
        public static IServiceCollection AddProductInfo(this IServiceCollection services, IConfiguration section = null)
        {
            var assembly = Assembly.GetEntryAssembly();
            // With no entry assembly or no version, the version is 0.0.
            var version = assembly?.GetName().Version ?? new Version();
            return services.Configure<ProductInfoModel>(p =>
            {
                p.ProductName = assembly?.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
                p.ProductCopyright = assembly?.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
                // Version reports unset Build and Revision as -1, and Math.Max turns them into 0.
                // Example: version 2.1 gives 2.1.0.0.
                p.ProductVersion = new VersionInfoModel { Major = version.Major, Minor = version.Minor, Build = Math.Max(version.Build, 0), Revision = Math.Max(version.Revision, 0) };
                // Bound last, so values in the section override those taken from the assembly.
                section?.Bind(p);
            });
        }
    }
}
