/*
 * Copies a DICOM tag's dictionary keyword, name, group and element into plain settable properties;
 * the parameterless constructor leaves them unset.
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
    public DicomTagModel(DicomTag t)
    {
      this.Keyword = t.DictionaryEntry.Keyword;
      this.Name = t.DictionaryEntry.Name;
      this.Group = t.Group;
      this.Element = t.Element;
    }
  }
}
