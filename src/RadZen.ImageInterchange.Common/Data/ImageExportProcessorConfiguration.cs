/*
 * Holds settings for exporting images: format, file name and directory defaults, a MaxAgeDays of
 * 30, and an optional metadata file, off by default, whose name and body are ${...} templates.
 */
using System;
using RadZen.Common.Configuration.Data;

namespace RadZen.ImageInterchange.Common.Data
{
    public class ImageExportProcessorConfiguration : ConfigurationData, IQueueProcessorConfiguration
    {
        public String ExportImageFormat { get; set; } = "jpeg";
        public String ExportFilename { get; set; } = "${SOPInstanceUID}.jpg";
        public String ExportPath { get; set; } = "./export";
        public int MaxAgeDays { get; set; } = 30;

        public bool IsMetadataFileRequired { get; set; } = false;
        public String MetadataFilename { get; set; } = "${SOPInstanceUID}.txt";
        public String MetadataTemplate { get; set; } = "#PatientID\n\r${PatientID}\n\r#InstanceUID\n\r${SOPInstanceUID}";

        public ImageExportProcessorConfiguration()
        {
            // Name takes the runtime type name.
            Name = GetType().Name;
        }
    }
}
