/*
 * Exercises the DICOM data transform rules end to end. Each transform test builds a small dataset
 * with a fixed patient name, runs rules through DicomDataTransformer and reads the rewritten tag
 * back from the same dataset. The cases cover each action, placeholders filled from the dataset
 * and from caller variables, and rules reaching into sequence items. The last test checks rule
 * validation on its own, with no dataset involved.
 */
using Dicom;
using RadZen.Common.DataTransform;

namespace RadZen.Common.DataTransform.Tests
{
    public class DataTransformTests
    {
        /// <summary>
        /// Plain holder for the four rule settings; no test sets RuleID, so the transformer always
        /// runs with it null.
        /// </summary>
        private class Rule : IDicomDataTransformRule
        {
            public string RuleID { get; set; }
            public string TagName { get; set; }
            public DicomDataTransformAction Action { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// PatientName splits at ^ into Last=Doe, First=John, Middle=Q and Prefix=Dr, the
        /// components that the placeholder cases below ask for.
        /// </summary>
        private static DicomDataset Dataset(string patientId) => new DicomDataset
        {
            { DicomTag.PatientName, "Doe^John^Q^Dr" },
            { DicomTag.PatientID, patientId },
        };

        /// <summary>
        /// Runs one rule on PatientID, with null as the first argument and the given variables,
        /// then reads PatientID back from the same dataset, so the transform has to change the
        /// dataset in place.
        /// </summary>
        private static string TransformPatientID(string patientId, DicomDataTransformAction action, string value, Dictionary<string, object> variables = null)
        {
            DicomDataset dataset = Dataset(patientId);
            new DicomDataTransformer(new List<IDicomDataTransformRule> { new Rule { TagName = "PatientID", Action = action, Value = value } })
                .Transform(null, dataset, variables);
            return dataset.GetString(DicomTag.PatientID);
        }

        /// <summary>
        /// Worked case: ${PatientName.Last}-${PatientName.First}/${PatientName.Prefix} reads Doe,
        /// John and Dr and gives Doe-John/Dr. The Uppercase case also expects the spaces around "
        /// ab1 " to be gone. In the CleanNulls case \0 is a single NUL character before the 1, so
        /// the characters A, NUL, 1 and space must come out as A1.
        /// </summary>
        [Theory]
        [InlineData(DicomDataTransformAction.SetValue, "A1", "${PatientName.Last}-${PatientName.First}/${PatientName.Prefix}", "Doe-John/Dr")]
        [InlineData(DicomDataTransformAction.Prefix, "A1", "X-", "X-A1")]
        [InlineData(DicomDataTransformAction.Suffix, "A1", "-${PatientName.Middle}", "A1-Q")]
        [InlineData(DicomDataTransformAction.Uppercase, " ab1 ", null, "AB1")]
        [InlineData(DicomDataTransformAction.Lowercase, "AB1", null, "ab1")]
        [InlineData(DicomDataTransformAction.Trim, "  A1 ", null, "A1")]
        [InlineData(DicomDataTransformAction.TrimStart, "  A1", null, "A1")]
        [InlineData(DicomDataTransformAction.TrimEnd, "A1  ", null, "A1")]
        [InlineData(DicomDataTransformAction.CleanNulls, "A\01 ", null, "A1")]
        public void EachActionRewritesTheTag(DicomDataTransformAction action, string patientId, string value, string expected)
        {
            Assert.Equal(expected, TransformPatientID(patientId, action, value));
        }

        [Fact]
        public void VariablesOfTheSenderAreSubstituted()
        {
            // The keys carry the same leading underscore as the placeholders, so the prefix
            // resolves to CT1>PACS: and lands before A1.
            var variables = new Dictionary<string, object> { { "_QueueName", "PACS" }, { "_SourceAETitle", "CT1" } };
            Assert.Equal("CT1>PACS:A1", TransformPatientID("A1", DicomDataTransformAction.Prefix, "${_SourceAETitle}>${_QueueName}:", variables));
        }

        [Fact]
        public void RulesReachIntoSequenceItems()
        {
            // The nested item holds its own PatientID, b2, and only that nested value is checked
            // after the single-argument Transform overload runs.
            DicomTag sequence = DicomTag.Parse("ReferencedPatientSequence");
            DicomDataset dataset = Dataset("a1");
            dataset.Add(new DicomSequence(sequence, Dataset("b2")));
            new DicomDataTransformer(new List<IDicomDataTransformRule> { new Rule { TagName = "PatientID", Action = DicomDataTransformAction.Uppercase } })
                .Transform(dataset);
            Assert.Equal("B2", dataset.GetSequence(sequence).Items[0].GetString(DicomTag.PatientID));
        }

        /// <summary>
        /// Each case passes only when IsValid matches the expectation and error messages are
        /// present exactly when the rule is invalid. The rejected cases are a tag path through a
        /// non-sequence, an empty or unknown tag name, an unknown action, an unknown name
        /// component, a sequence used as a value placeholder, and a variable missing from the
        /// allowed list passed at the call.
        /// </summary>
        [Theory]
        [InlineData(null, "PatientID", "SetValue", "${PatientName.First} ${StudyDescription} ${_DateTime}", true)]
        [InlineData("ReferencedStudySequence.ReferencedPatientSequence", "PatientID", "Trim", null, true)]
        [InlineData("PatientID", "PatientID", "Trim", null, false)]
        [InlineData(null, "", "Trim", null, false)]
        [InlineData(null, "NoSuchTag", "Trim", null, false)]
        [InlineData(null, "PatientID", "Explode", null, false)]
        [InlineData(null, "PatientID", "Prefix", "${PatientName.Nick}", false)]
        [InlineData(null, "PatientID", "Suffix", "${ReferencedStudySequence}", false)]
        [InlineData(null, "PatientID", "SetValue", "${_Unknown}", false)]
        public void RulesAreValidated(string tagPath, string tagName, string action, string value, bool isValid)
        {
            var result = DataTransformRuleEvaluator.ValidateDataTransformRule(tagPath, tagName, action, value, new[] { "_DateTime", "_SourceAETitle", "_QueueName" });
            Assert.Equal(isValid, result.IsValid);
            Assert.Equal(isValid, result.ErrorMessages.Count == 0);
        }
    }
}
