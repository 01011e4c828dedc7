using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LorlaRex
{
    /// <summary>
    /// This class converts the SOLTATRO types between the strings used in settings file
    /// and the strings used in configurations objects.
    /// </summary>
    public class SOLTATROTypeConverter
    {

        /// <summary>
        /// Convert the type values stored in the settings to a type string.
        /// </summary>
        public static string ConvertFromSettingsToType(string type, string structureType, string elementType, string bit)
        {
            
            // Enum.TryParse accepts a name or a number, so "Word" and "4" both give Word. A number
            // outside the enum still parses and reaches the default branch.
            SOLTATROType eValue = SOLTATROType.Bit;
            if (!Enum.TryParse( type,out eValue))
            {
                throw (new SOLTATROException("Unknown type " + type));
            }

            switch (eValue)
            {
                case SOLTATROType.Bit:
                case SOLTATROType.SignedByte:
                case SOLTATROType.Byte:
                case SOLTATROType.SignedWord:
                case SOLTATROType.Word:
                case SOLTATROType.SignedDWord:
                case SOLTATROType.DWord:
                case SOLTATROType.Float:
                case SOLTATROType.Double:
                case SOLTATROType.String:
                    return Enum.GetName(typeof(SOLTATROType),eValue);
                case SOLTATROType.Array:
                    // The element type resolves recursively and bit is the length: elementType "7"
                    // with bit "10" gives "Float[10]".
                    return string.Format("{0}[{1}]", ConvertFromSettingsToType(elementType, null, null, null), bit);
                case SOLTATROType.Struct:
                    // A Struct is returned as its stored structure name.
                    return structureType;
                default:
                    throw (new SOLTATROException("Unknown type " + eValue));
            }
        }

        /// <summary>
        /// Convert a type string to the type values stored in the settings.
        /// </summary>
        public static List<string> ConvertFromTypeToSettings(string type)
        {
            // The list length marks the kind: 1 is a basic type, 2 is Struct plus name, 3 is Array
            // plus element type plus length. The SOLTATROVariable.Type setter branches on this count.
            List<string> list = new List<string>();

            if (type.IndexOf("[") != -1)
            {
                Regex regexArray = new Regex("(\\w+)\\[([0-9]+)\\]");
                // A "[" without a Name[digits] match returns an empty list.
                if (regexArray.IsMatch(type))
                {
                    // Split also returns the captured groups: "Float[10]" gives "", "Float", "10",
                    // "", so [1] is the element name and [2] the length.
                    string[] elements = regexArray.Split(type);
                    //template type
                    SOLTATROType result = SOLTATROType.Bit;
                    if (Enum.TryParse<SOLTATROType>("Array", true, out result))
                    {
                        list.Add(((int)result).ToString());
                    }
                    //<type>
                    if (Enum.TryParse<SOLTATROType>(elements[1], true, out result))
                    {
                        list.Add(((int)result).ToString());
                    }
                    //bits
                    list.Add(elements[2]);
                }
            }
            else
            {
                SOLTATROType result = SOLTATROType.Bit;
                // Case is ignored: "word" gives "4". A name that is not a SOLTATROType is stored as
                // Struct, so "Motor" gives "11", "Motor".
                if (Enum.TryParse<SOLTATROType>(type, true, out result))
                {
                    list.Add(((int)result).ToString());
                }
                else
                {
                    //main template type
                    if (Enum.TryParse<SOLTATROType>("Struct", true, out result))
                    {
                        list.Add(((int)result).ToString());
                    }
                    //<user defined type>
                    list.Add(type);
                }
            }
            return list;
        }

        
    }
}
