/*
 * A stored entity implementing IDicomDataTransformRule that pairs a rule ID and tag name with an
 * action and an optional value.
 */
using RadZen.Common.DataTransform;
using LiteDB;

namespace RadZen.MediaSCU.Data
{
    public class DataTransformRule : Entity, IDicomDataTransformRule
    {
        public string RuleID { get; set; }

        public string TagName { get; set; }

        public DicomDataTransformAction Action { get; set; }

        public string? Value { get; set; }
    }
}
