/*
 * Data-contract model for a report variable: id, name, value, required flag, allowed values and
 * description. Its type is held as an enum but serialized as a lowercase string. The Type property
 * maps between the two in both directions. setTypeFromInt maps numeric codes 1 to 6 onto the same
 * enum, and anything unrecognized becomes unknown.
 */
using System;
using System.Web;
using System.Runtime.Serialization;

namespace obviLor.Models
{
    [DataContract]
    public class ReportVariable
    {
        /// <summary>
        /// Backing value for Type; it starts as unknown, the enum's zero member, until set.
        /// </summary>
        private VariableType _type;

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public bool Required { get; set; }

        /// <summary>
        /// Exposed as a string so clients see names like "date" rather than enum numbers.
        /// </summary>
        [DataMember]
        public string Type
        {
            get
            {
                string return_val;
                switch (_type)
                {
                    case VariableType.currency:
                        return_val = "currency";
                        break;
                    case VariableType.date:
                        return_val = "date";
                        break;
                    case VariableType.integer:
                        return_val = "integer";
                        break;
                    case VariableType.number:
                        return_val = "number";
                        break;
                    case VariableType.select:
                        return_val = "select";
                        break;
                    case VariableType.text:
                        return_val = "text";
                        break;
                    // Covers unknown and any value outside the named members.
                    default:
                        return_val = "unknown";
                        break;
                }
                return return_val;
            }
            // Matching is exact and case-sensitive, so "Date" or " date" become unknown. A null
            // value throws, because Equals is called on it.
            set
            {
                if (value.Equals("currency"))
                {
                    _type = VariableType.currency;
                }
                else if (value.Equals("date"))
                {
                    _type = VariableType.date;
                }
                else if (value.Equals("integer"))
                {
                    _type = VariableType.integer;
                }
                else if (value.Equals("number"))
                {
                    _type = VariableType.number;
                }
                else if (value.Equals("select"))
                {
                    _type = VariableType.select;
                }
                else if (value.Equals("text"))
                {
                    _type = VariableType.text;
                }
                else
                {
                    _type = VariableType.unknown;
                }
            }
        }

        [DataMember]
        public string[] PossibleVals { get; set; }
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Member order matters: unknown is 0, so an unset _type reads as unknown, and currency
        /// through text are 1 to 6, the same codes setTypeFromInt accepts.
        /// </summary>
        public enum VariableType {unknown, currency, date, integer, number, select, text};

        /// <summary>
        /// Maps numeric codes to types; e.g. 3 gives integer, and Type then returns "integer".
        /// Zero, negatives and anything above 6 give unknown.
        /// </summary>
        public void setTypeFromInt(int type)
        {
            switch (type)
            {
                case 1:
                    _type = VariableType.currency;
                    break;
                case 2:
                    _type = VariableType.date;
                    break;
                case 3:
                    _type = VariableType.integer;
                    break;
                case 4:
                    _type = VariableType.number;
                    break;
                case 5:
                    _type = VariableType.select;
                    break;
                case 6:
                    _type = VariableType.text;
                    break;
                default:
                    _type = VariableType.unknown;
                    break;
            }
        }
    }
}
