/*
 * Checks and evaluates value expressions for DICOM data transform rules, where an expression is
 * text containing placeholders such as ${PatientID} or ${PatientName.Last}.
 * ValidateDataTransformRule checks a rule's tag, its dotted sequence path and its action. For
 * Prefix, Suffix and SetValue it hands the expression to ValidateExpression. Evaluate resolves
 * each placeholder from a caller-supplied variable map or from a DICOM dataset, then substitutes
 * the values into the expression. Both rely on GetTagByName, which maps a dictionary keyword to
 * its tag and throws when no entry matches.
 */
using Dicom;
using Dicom.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RadZen.Common.DataTransform
{
    public class DataTransformRuleEvaluator
    {
        /// <summary>
        /// Outcome of a validation: IsValid is false when any check failed, and ErrorMessages holds
        /// one text per failed check, in the order the checks ran.
        /// </summary>
        public class ValidateResult
        {
            public bool IsValid { get; set; }

            public ICollection<string> ErrorMessages { get; set; } = new List<string>();
        }

        public DataTransformRuleEvaluator()
        {

        }

        /// <summary>
        /// Runs every check instead of stopping at the first failure, so one call reports all
        /// problems at once.
        /// </summary>
        public static ValidateResult ValidateDataTransformRule(
            string tagPath,
            string tagName,
            string actionName,
            string valueExpression,
            IEnumerable<string> allowedSymbols = null)
        {
            bool IsValid = true;
            IList<string> messages = new List<string>();

            if (string.IsNullOrWhiteSpace(tagName))
            {
                messages.Add("Tag name must be specified.");
                IsValid = false;
            }
            else
            {
                try
                {
                    GetTagByName(tagName);
                }
                catch (Exception e)
                {
                    messages.Add(e.Message);
                    IsValid = false;
                }
            }

            // A path such as "A.B" is checked as A, then B, and each segment that fails adds its
            // own message. A null or empty path yields no segments and passes.
            foreach (string sequenceName in (tagPath ?? string.Empty).Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // A keyword counts as a sequence when its dictionary entry lists SQ among its
                    // value representations. An unknown keyword throws from GetTagByName and is
                    // reported the same way.
                    if (!GetTagByName(sequenceName).DictionaryEntry.ValueRepresentations.Any(vr => vr.Code == "SQ"))
                    {
                        throw new Exception("Tag [" + sequenceName + "] is not a Sequence.");
                    }
                }
                catch (Exception e)
                {
                    messages.Add(e.Message);
                    IsValid = false;
                }
            }

            if (string.IsNullOrWhiteSpace(actionName))
            {
                messages.Add("Action must be specified.");
                IsValid = false;
            }
            else
            {
                try
                {
                    // Enum.Parse is case-sensitive here, so "prefix" is rejected. Any failure is
                    // reported as one "Invalid action" message instead of the exception text.
                    DicomDataTransformAction action = (DicomDataTransformAction)Enum.Parse(typeof(DicomDataTransformAction), actionName);

                    if (action == DicomDataTransformAction.Prefix ||
                        action == DicomDataTransformAction.Suffix ||
                        action == DicomDataTransformAction.SetValue)
                    {
                        ValidateResult validateResult = ValidateExpression(valueExpression, allowedSymbols);

                        IsValid = IsValid && validateResult.IsValid;

                        validateResult.ErrorMessages.Each(m => messages.Add(m));
                    }
                }
                catch (Exception)
                {
                    messages.Add("Invalid action: " + actionName);
                    IsValid = false;
                }
            }

            return new ValidateResult
            {
                IsValid = IsValid,
                ErrorMessages = messages
            };
        }

        /// <summary>
        /// Checks each placeholder without a dataset. The first dotted level must be a dictionary
        /// keyword that is not a sequence, and for person-name tags any second level must be one of
        /// the five segment names. A null expression makes Matches throw, and the outer catch turns
        /// that into an invalid result.
        /// </summary>
        public static ValidateResult ValidateExpression(string expression, IEnumerable<string> allowedSymbols = null)
        {
            ValidateResult validateResult = new ValidateResult { IsValid = true };

            try
            {
                // A placeholder name starts with a letter, digit or underscore and continues with
                // letters, digits and dots. So ${PatientName.First} captures "PatientName.First",
                // while ${Patient-Name} is not matched and goes unchecked.
                Regex regex = new Regex(@"\$\{([a-zA-Z0-9_]+[a-zA-Z0-9.]*)\}");

                string[] pnSegmentNames = new string[] { "First", "Last", "Middle", "Prefix", "Suffix" };

                foreach (Match match in regex.Matches(expression))
                {
                    if (match.Groups.Count == 2)
                    {
                        string tagExpression = match.Groups[1].Value;
                        string[] expLevels = tagExpression?.Split('.');

                        // Names in allowedSymbols count as variables and skip every tag check.
                        if (allowedSymbols == null || !allowedSymbols.Contains(tagExpression))
                        {
                            try
                            {
                                DicomTag dt = GetTagByName(expLevels[0]);

                                if (dt.DictionaryEntry.ValueRepresentations.Any(vr => vr.Code == "SQ"))
                                {
                                    throw new Exception("Tag [" + tagExpression + "] is a Sequence.");
                                }

                                // for Person Name, only "First" "Last" "Middle" "Prefix" and "Suffix" are
                                // allowed as the second level
                                if (dt.DictionaryEntry.ValueRepresentations.Any(vr => vr.Code == "PN"))
                                {
                                    // PatientName.First passes, while PatientName.Given and
                                    // PatientName.First.X fail. A bare PatientName passes, and
                                    // extra levels on non-person-name tags are not checked.
                                    if (expLevels.Length == 2)
                                    {
                                        if (!pnSegmentNames.Contains(expLevels[1]))
                                        {
                                            throw new Exception("Tag [" + tagExpression + "] refers to an invalid Person Name segment.");
                                        }
                                    }
                                    else if (expLevels.Length > 2)
                                    {
                                        throw new Exception("Tag [" + tagExpression + "] refers to an invalid Person Name segment.");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                validateResult.IsValid = false;
                                validateResult.ErrorMessages.Add(e.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                validateResult.ErrorMessages.Add(e.Message);
                validateResult.IsValid = false;
            }

            return validateResult;
        }

        public delegate string ValueSanitizerDelegate(string variableValue);

        /// <summary>
        /// Scans the default dictionary for an exact, case-sensitive keyword match and returns the
        /// first one found. A missing keyword throws, which is how callers report or abort on
        /// unknown names.
        /// </summary>
        public static DicomTag GetTagByName(string tagName)
        {
            DicomTag tag = DicomDictionary.Default.
                Where(e => e.Keyword == tagName).Select(e => e.Tag)
                .FirstOrDefault();

            if (tag == null)
            {
                throw new Exception("Invalid DICOM tag: " + tagName);
            }

            return tag;
        }

        /// <summary>
        /// Works in two passes. It first collects one symbol value per distinct placeholder name,
        /// then replaces that placeholder in the expression with the value, passed through
        /// sanitizer if one is given. An unknown keyword throws from GetTagByName and is not caught
        /// here.
        /// </summary>
        public string Evaluate(
            DicomDataset dataset,
            string expression,
            ValueSanitizerDelegate sanitizer = null,
            Dictionary<string, object> variables = null)
        {
            string result = expression;
            Regex regex = new Regex(@"\$\{([a-zA-Z0-9_]+[a-zA-Z0-9.]*)\}");
            Dictionary<string, object> symbols = new Dictionary<string, object>();
            
            foreach (Match match in regex.Matches(expression))
            {
                if (match.Groups.Count == 2)
                {
                    string tagExpression = match.Groups[1].Value;
                    string[] expLevels = tagExpression?.Split('.');

                    // A variable takes precedence over a tag and is matched on the full
                    // placeholder text, including any dotted suffix.
                    if (variables != null && variables.ContainsKey(tagExpression))
                    {
                        symbols[tagExpression] = variables[tagExpression];
                    }
                    else
                    {
                        DicomTag tag = GetTagByName(expLevels[0]);

                        if (tag.DictionaryEntry.ValueRepresentations.Any(vr => vr.Code == "PN"))
                        {
                            // Person names split on '^' into components ordered Last, First,
                            // Middle, Prefix, Suffix. An absent tag gives one empty component.
                            string[] name = dataset.GetSingleValueOrDefault(tag, string.Empty).Split('^');

                            if (name != null)
                            {
                                symbols[tagExpression] = string.Join("^", name);

                                // The component at that index replaces the whole name, or an empty
                                // string if the value has too few components. For "Doe^John",
                                // First gives "John" and Middle gives "".
                                if (expLevels.Length == 2)
                                {
                                    string val = string.Empty;

                                    if (expLevels[1] == "Last" && name.Length >= 1)
                                    {
                                        val = name[0];
                                    }
                                    else if (expLevels[1] == "First" && name.Length >= 2)
                                    {
                                        val = name[1];
                                    }
                                    else if (expLevels[1] == "Middle" && name.Length >= 3)
                                    {
                                        val = name[2];
                                    }
                                    else if (expLevels[1] == "Prefix" && name.Length >= 4)
                                    {
                                        val = name[3];
                                    }
                                    else if (expLevels[1] == "Suffix" && name.Length >= 5)
                                    {
                                        val = name[4];
                                    }

                                    symbols[tagExpression] = val;
                                }

                            }
                            else
                            {
                                symbols[tagExpression] = string.Empty;
                            }
                        }
                        else if (tag.DictionaryEntry.ValueRepresentations.Where(vr => vr.IsString).Any())
                        {
                            // String tags are keyed by the keyword alone, so only a placeholder
                            // with no dotted suffix gets this value.
                            symbols[expLevels[0]] = dataset.GetSingleValueOrDefault(tag, string.Empty);
                        }
                        else
                        {
                            // Other value representations use the first stored value, which is
                            // later turned into text with ToString. A missing value becomes an
                            // empty string.
                            symbols[tagExpression] = dataset.GetValueOrDefault<object>(tag, 0, null) ?? string.Empty;
                        }
                    }
                }
            }

            foreach (string key in symbols.Keys)
            {
                // One pattern per key replaces every occurrence, so "${PatientID}-${PatientID}"
                // has both copies filled.
                Regex r = new Regex(@"\$\{" + key + @"\}");

                string val = symbols[key].ToString();

                if (sanitizer != null)
                {
                    val = sanitizer(val);
                }

                result = r.Replace(result, val);
            }

            return result;
        }
    }
}
