using System;

namespace RadZen.Common.Models
{
    /// <summary>
    /// Model for version info following semantic convensions
    /// </summary>
    public class VersionInfoModel
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int Revision { get; set; }
        public string Version { get { return $"{Major}.{Minor}.{Build}.{Revision}"; } }
    }
}
