// Stand-in for fo-dicom 4 (not served): rules that edit the text value of an attribute, applied as a set.
namespace Dicom
{
    public enum DicomTrimPosition
    {
        Start,
        End,
        Both,
    }

    public interface IDicomTransformRule
    {
        /// <summary>
        /// fo-dicom 4 declares this method with a second, optional dataset that collects the
        /// earlier values of changed attributes; this stub takes only the dataset being changed.
        /// </summary>
        void Transform(DicomDataset dataset);
    }

    public class DicomTransformRuleSet
    {
        private readonly List<IDicomTransformRule> rules = new List<IDicomTransformRule>();

        public DicomTransformRuleSet(params IDicomTransformRule[] rules)
        {
            this.rules.AddRange(rules);
        }

        public void Add(IDicomTransformRule rule) => rules.Add(rule);

        /// <summary>Applies the rules in the order they were added.</summary>
        public void Transform(DicomDataset dataset)
        {
            foreach (IDicomTransformRule rule in rules) rule.Transform(dataset);
        }
    }

    /// <summary>Replaces the present value of a tag by a function of it; absent tags are left alone.</summary>
    public abstract class TextDicomTransformRule : IDicomTransformRule
    {
        protected TextDicomTransformRule(DicomTag tag)
        {
            Tag = tag;
        }

        public DicomTag Tag { get; }

        public void Transform(DicomDataset dataset)
        {
            if (dataset.TryGetString(Tag, out string value))
            {
                Set(dataset, Tag, Apply(value));
            }
        }

        protected abstract string Apply(string value);

        internal static void Set(DicomDataset dataset, DicomTag tag, string value)
        {
            DicomVR vr = dataset.GetDicomItem<DicomItem>(tag)?.ValueRepresentation;
            dataset.AddOrUpdate(tag, vr != null && vr.IsString ? vr : null, value);
        }
    }

    public class ToLowerDicomTransformRule : TextDicomTransformRule
    {
        public ToLowerDicomTransformRule(DicomTag tag) : base(tag) { }

        protected override string Apply(string value) => value.ToLowerInvariant();
    }

    public class ToUpperDicomTransformRule : TextDicomTransformRule
    {
        public ToUpperDicomTransformRule(DicomTag tag) : base(tag) { }

        protected override string Apply(string value) => value.ToUpperInvariant();
    }

    public class PrefixDicomTransformRule : TextDicomTransformRule
    {
        private readonly string prefix;

        public PrefixDicomTransformRule(DicomTag tag, string prefix) : base(tag)
        {
            this.prefix = prefix;
        }

        protected override string Apply(string value) => prefix + value;
    }

    public class AppendDicomTransformRule : TextDicomTransformRule
    {
        private readonly string append;

        public AppendDicomTransformRule(DicomTag tag, string append) : base(tag)
        {
            this.append = append;
        }

        protected override string Apply(string value) => value + append;
    }

    public class TrimCharactersDicomTransformRule : TextDicomTransformRule
    {
        private readonly DicomTrimPosition position;
        private readonly char[] trim;

        /// <summary>Trims the given characters, or white space when none are given.</summary>
        public TrimCharactersDicomTransformRule(DicomTag tag, DicomTrimPosition position, char[] trim = null) : base(tag)
        {
            this.position = position;
            this.trim = trim;
        }

        protected override string Apply(string value) => position switch
        {
            DicomTrimPosition.Start => value.TrimStart(trim),
            DicomTrimPosition.End => value.TrimEnd(trim),
            _ => value.Trim(trim),
        };
    }

    /// <summary>Sets the value, adding the attribute when absent.</summary>
    public class SetValueDicomTransformRule : IDicomTransformRule
    {
        private readonly DicomTag tag;
        private readonly string value;

        public SetValueDicomTransformRule(DicomTag tag, string value)
        {
            this.tag = tag;
            this.value = value;
        }

        public void Transform(DicomDataset dataset) => TextDicomTransformRule.Set(dataset, tag, value);
    }
}
