/*
 * Holds PDF generation settings as strings and turns them into a query string through
 * ToQueryString. Each setting becomes a name=value pair only when it is not null, empty or
 * whitespace, so Orientation, PageSize and SmartShrinking, which have defaults, appear unless
 * cleared. Uri and OutputName are never part of that query string.
 */
using System.Collections.Generic;

namespace Soltelin.DocumentServices.Models
{
    public class GeneratePdfOptions
    {
        public string Uri { get; set; }
        public string DPI { get; set; }
        public string ImageDPI { get; set; }
        public string ImageQuality { get; set; }
        public string PageWidth { get; set; }
        public string PageHeight { get; set; }
        public string MarginTop { get; set; }
        public string MarginLeft { get; set; }
        public string MarginBottom { get; set; }
        public string MarginRight { get; set; }
        public string Orientation { get; set; } = "Portrait";
        public string PageSize { get; set; } = "A4";
        public string OutputName { get; set; } = "download.pdf";
        public string HeaderHtml { get; set; }
        public string HeaderSpacing { get; set; }
        public string FooterHtml { get; set; }
        public string FooterSpacing { get; set; }
        public string SmartShrinking { get; set; } = "enabled";

        /// <summary>
        /// Pairs are joined with "&amp;" and have no leading "?", so the caller adds the separator,
        /// and the result is an empty string when every setting is blank. With only the defaults
        /// the result is pageOrientation=Portrait&amp;pageSize=A4&amp;smartShrinking=enabled.
        /// </summary>
        public string ToQueryString()
        {
            var result = new List<string>();
            if (!string.IsNullOrWhiteSpace(DPI)) { result.Add($"dpi={DPI}"); }
            if (!string.IsNullOrWhiteSpace(ImageDPI)) { result.Add($"imageDpi={ImageDPI}"); }
            if (!string.IsNullOrWhiteSpace(ImageQuality)) { result.Add($"imageQuality={ImageQuality}"); }
            if (!string.IsNullOrWhiteSpace(Orientation)) { result.Add($"pageOrientation={Orientation}"); }
            if (!string.IsNullOrWhiteSpace(PageWidth)) { result.Add($"pageWidth={PageWidth}"); }
            if (!string.IsNullOrWhiteSpace(PageHeight)) { result.Add($"pageHeight={PageHeight}"); }
            // pageSize is sent only when both explicit dimensions are blank, so setting PageWidth
            // alone drops pageSize even though PageSize keeps its default.
            if (string.IsNullOrWhiteSpace(PageWidth) && string.IsNullOrWhiteSpace(PageHeight)) { result.Add($"pageSize={PageSize}"); }
            if (!string.IsNullOrWhiteSpace(MarginTop)) { result.Add($"marginTop={MarginTop}"); }
            if (!string.IsNullOrWhiteSpace(MarginLeft)) { result.Add($"marginLeft={MarginLeft}"); }
            if (!string.IsNullOrWhiteSpace(MarginBottom)) { result.Add($"marginBottom={MarginBottom}"); }
            if (!string.IsNullOrWhiteSpace(MarginRight)) { result.Add($"marginRight={MarginRight}"); }
            // Only the header and footer HTML are escaped with EscapeDataString, so characters
            // such as & and = in the markup cannot split the query. All other values are inserted
            // as given.
            if (!string.IsNullOrWhiteSpace(HeaderHtml)) { result.Add($"headerHtml={System.Uri.EscapeDataString(HeaderHtml)}"); }
            if (!string.IsNullOrWhiteSpace(HeaderSpacing)) { result.Add($"headerSpacing={HeaderSpacing}"); }
            if (!string.IsNullOrWhiteSpace(FooterHtml)) { result.Add($"footerHtml={System.Uri.EscapeDataString(FooterHtml)}"); }
            if (!string.IsNullOrWhiteSpace(FooterSpacing)) { result.Add($"footerSpacing={FooterSpacing}"); }
            if (!string.IsNullOrWhiteSpace(SmartShrinking)) { result.Add($"smartShrinking={SmartShrinking}"); }

            return string.Join("&", result);
        }
    }
}
