namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// A single Cliniko patient matching rule model.
    /// </summary>
    public class ClinikoPatientMatchingRuleModel
    {
        /// <summary>
        /// Gets or sets the rule sequence number (1..)
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Gets or sets the field combination rule.
        /// </summary>
        public string Rule { get; set; }

        /// <summary>
        /// Instantiates a new model instance.
        /// </summary>
        public ClinikoPatientMatchingRuleModel()
        {
        }

        /// <summary>
        /// Instantiates a new model instance using the provided data.
        /// </summary>
        /// <param name="sequence">Rule sequence number.</param>
        /// <param name="rule">Patient matching rule.</param>
        public ClinikoPatientMatchingRuleModel(int sequence, string rule)
        {
            // Sequence is stored as given; nothing here enforces the 1-based numbering or keeps
            // sequences unique.
            Sequence = sequence;
            // Rule is kept exactly as passed, including null or empty.
            Rule = rule;
        }
    }
}
