/*
 * Flattens a DICOM tag into a plain object with its dictionary keyword, name, group and element
 * numbers.
 */
using Dicom;

namespace RadZen.Common.Models
{
    public class DicomTagModel
    {
        public string Keyword { get; set; }
        public string Name { get; set; }
        public int Group { get; set; }
        public int Element { get; set; }

        public DicomTagModel() { }

        /// <summary>
        /// Keyword and name come from the tag's dictionary entry; group and element come from the
        /// tag itself.
        /// </summary>
        public DicomTagModel(DicomTag t)
        {
            Keyword = t.DictionaryEntry.Keyword;
            Name = t.DictionaryEntry.Name;
            Group = t.Group;
            Element = t.Element;
        }
    }
}
