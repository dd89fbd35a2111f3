/*
 * Applies tag-level rules to a DICOM dataset and, recursively, to every item of its sequences.
 * Each rule names a tag by keyword together with an action. Transform maps each rule to library
 * transform rules and computes expression values with DataTransformRuleEvaluator against the
 * dataset being processed. It then runs them together. Rules come from the instance's collection,
 * filled through the constructor or AddRule, or from the caller per call.
 */
using Dicom;
using Dicom.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RadZen.Common.DataTransform
{
    public enum DicomDataTransformAction
    {
        SetValue,
        Prefix,
        Suffix,
        Uppercase,
        Lowercase,
        Trim,
        TrimStart,
        TrimEnd,
        CleanNulls,
    }

    public interface IDicomDataTransformRule
    {
        public string RuleID { get; set; }

        public string TagName { get; set; }

        public DicomDataTransformAction Action { get; set; }

        public string Value { get; set; }
    }

    public class DicomDataTransformer
    {
        private readonly DataTransformRuleEvaluator evaluator;
        private readonly ICollection<IDicomDataTransformRule> rules;

        public DicomDataTransformer()
        {
            evaluator = new DataTransformRuleEvaluator();
            rules = new List<IDicomDataTransformRule>();
        }

        /// <summary>
        /// The caller's collection is kept by reference, so AddRule also adds to it. Null gives an
        /// empty list.
        /// </summary>
        public DicomDataTransformer(ICollection<IDicomDataTransformRule> rules)
        {
            evaluator = new DataTransformRuleEvaluator();
            this.rules = rules ?? new List<IDicomDataTransformRule>();
        }

        public void AddRule(IDicomDataTransformRule rule)
        {
            rules.Add(rule);
        }

        /// <summary>
        /// Removes every null character, then trims whitespace from both ends. Serves as the
        /// sanitizer for SetValue and CleanNulls, and returns null for null.
        /// </summary>
        private string SanitizeValue(string val)
        {
            return val?.Replace("\0", string.Empty).Trim();
        }

        public void Transform(DicomDataset dataset)
        {
            Transform(null, dataset, null);
        }

        /// <summary>
        /// Values are evaluated while the rule set is built, before it changes this dataset, so
        /// expressions read the values as they were before this call. An unknown TagName throws
        /// before this dataset is changed.
        /// </summary>
        public void Transform(ICollection<IDicomDataTransformRule> rules, DicomDataset dataset, Dictionary<string, object> variables)
        {
            rules ??= this.rules;

            // An empty rule collection does nothing, not even descend into sequences.
            if (rules.Any())
            {
                DicomTransformRuleSet ruleSet = new DicomTransformRuleSet();

                foreach (IDicomDataTransformRule r in rules)
                {
                    DicomTag t = DataTransformRuleEvaluator.GetTagByName(r.TagName);

                    switch (r.Action)
                    {
                        // Case changes also trim null, space, tab, newline and carriage return
                        // from both ends.
                        case DicomDataTransformAction.Lowercase:
                            ruleSet.Add(new ToLowerDicomTransformRule(t));
                            ruleSet.Add(new TrimCharactersDicomTransformRule(t, DicomTrimPosition.Both, new char[] { '\0', ' ', '\t', '\n', '\r' }));
                            break;
                        case DicomDataTransformAction.Uppercase:
                            ruleSet.Add(new ToUpperDicomTransformRule(t));
                            ruleSet.Add(new TrimCharactersDicomTransformRule(t, DicomTrimPosition.Both, new char[] { '\0', ' ', '\t', '\n', '\r' }));
                            break;
                        case DicomDataTransformAction.Prefix:
                            // Prefix and Suffix values get no sanitizer, so null characters or
                            // spaces taken from referenced tags are kept.
                            ruleSet.Add(new PrefixDicomTransformRule(t, evaluator.Evaluate(dataset, r.Value, null, variables)));
                            break;
                        case DicomDataTransformAction.Suffix:
                            ruleSet.Add(new AppendDicomTransformRule(t, evaluator.Evaluate(dataset, r.Value, null, variables)));
                            break;
                        case DicomDataTransformAction.Trim:
                            ruleSet.Add(new TrimCharactersDicomTransformRule(t, DicomTrimPosition.Both));
                            break;
                        case DicomDataTransformAction.TrimStart:
                            ruleSet.Add(new TrimCharactersDicomTransformRule(t, DicomTrimPosition.Start));
                            break;
                        case DicomDataTransformAction.TrimEnd:
                            ruleSet.Add(new TrimCharactersDicomTransformRule(t, DicomTrimPosition.End));
                            break;
                        // Replaces the tag's value with its own value after SanitizeValue, so
                        // "ABC\0 " becomes "ABC". A tag absent from this dataset is skipped, as
                        // with SetValue, so neither action adds tags.
                        case DicomDataTransformAction.CleanNulls:
                            if (dataset.Contains(t))
                            {
                                ruleSet.Add(new SetValueDicomTransformRule(
                                    t,
                                    evaluator.Evaluate(
                                        dataset,
                                        "${" + t.DictionaryEntry.Keyword + "}",
                                        SanitizeValue,
                                        null)));
                            }
                            break;
                        case DicomDataTransformAction.SetValue:
                            if (dataset.Contains(t))
                            {
                                ruleSet.Add(new SetValueDicomTransformRule(t, evaluator.Evaluate(dataset, r.Value, SanitizeValue, variables)));
                            }
                            break;
                    }
                }

                ruleSet.Transform(dataset);

                // Sequence items are processed with the same rules and variables after this level
                // is transformed. Their expressions read tags from the item itself, not from its
                // parent.
                foreach (DicomSequence seqItem in dataset.Where(item => item.ValueRepresentation == DicomVR.SQ).Select(item => item as DicomSequence))
                {
                    foreach (DicomDataset item in seqItem.Items)
                    {
                        Transform(rules, item, variables);
                    }
                }
            }
        }
    }
}
