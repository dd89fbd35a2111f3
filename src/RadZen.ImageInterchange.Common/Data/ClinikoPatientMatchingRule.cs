/*
 * Holds one patient matching rule as a sequence number plus a rule string; the three constants
 * give rule strings, each "patient:" followed by one or more field names.
 */
namespace RadZen.ImageInterchange.Common.Data
{
    public class ClinikoPatientMatchingRule
    {
        public const string PATIENT_ID = "patient:id";

        public const string PATIENT_ID_REFERENCE_NUMBER = "patient:id_refnumber";

        public const string PATIENT_NAME_BIRTHDATE_GENDER = "patient:lastname,firstname,birthdate,gender";

        public int Sequence { get; set; }

        public string Rule { get; set; }

        /// <summary>
        /// Leaves Sequence at zero and Rule null.
        /// </summary>
        public ClinikoPatientMatchingRule() { }

        public ClinikoPatientMatchingRule(int sequence, string rule)
        {
            Sequence = sequence;
            Rule = rule;
        }
    }
}
