/*
 * Keeps nine contact values in a string array, each stored in its wire form: wrapped in a short
 * XML tag. The values are exposed as plain-text properties. The XML constructor walks the input
 * node by node. For each non-empty element that matches one of the nine tags, it reads the next
 * node's text and passes it to the matching setter, which wraps it again. Getters remove the
 * wrapper at fixed offsets, so each slot must hold either "" or a four-character open tag, the
 * value, and a five-character close tag. Both constructors blank every slot first, and the getters
 * rely on that.
 */
using System.Xml;
using System.IO;

namespace YahooPlugin
{
    /// <summary>
    /// Contact details. Each slot of fields holds one value wrapped in its XML tag, such as
    /// "&lt;fn&gt;Ann&lt;/fn&gt;", or "" when unset.
    /// </summary>
    public class ContactInfo
    {
        /// <summary>
        /// Slots 0 to 8 hold, in order, YahooId, FirstName, MiddleName, LastName, Email, HomePhone,
        /// WorkPhone, MobilePhone and JobTitle. The array is public, so anything written into it
        /// directly must still have the tagged shape the getters expect.
        /// </summary>
        public string[] fields = new string[10];

        public ContactInfo()
        {
            // Blanking matters because a null slot fails the getter's == "" check and then throws
            // on Remove.
            for (int i = 0; i < fields.Length; i++)
                fields[i] = "";
        }

        /// <summary>
        /// Reads the text right after each known element. Any parse error ends reading quietly and
        /// keeps what was read so far. DTDs are ignored and no resolver is set, so external
        /// entities are not fetched.
        /// </summary>
        public ContactInfo(string xml)
        {            
            // Done before parsing so that tags absent from the input read back as "". So do tags
            // not yet reached when an error stops the reader.
            for (int i = 0; i < fields.Length; i++)
                fields[i] = "";            
            XmlTextReader reader = new XmlTextReader(new StringReader(xml));
            reader.DtdProcessing = DtdProcessing.Ignore;
            reader.XmlResolver = null;
            try
            {
                while (reader.Read())
                {
                    // An empty element has no text node, so its field stays "" and the next
                    // element is left for the loop.
                    if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                    {
                        // Names are compared exactly, including case and any prefix, so an element
                        // such as FN or a:fn is skipped. A tag that appears twice keeps the later
                        // value.
                        if (reader.Name == "yi")
                        {
                            // Moves to the element's text node.
                            reader.Read();
                            // If the next node is a child element rather than text, its Value is
                            // "", and the slot is cleared through the setter.
                            YahooId = reader.Value;
                        }
                        else if (reader.Name == "fn")
                        {
                            reader.Read();
                            FirstName = reader.Value;
                        }
                        else if (reader.Name == "mn")
                        {
                            reader.Read();
                            MiddleName = reader.Value;
                        }
                        else if (reader.Name == "ln")
                        {
                            reader.Read();
                            LastName = reader.Value;
                        }
                        else if (reader.Name == "e0")
                        {
                            reader.Read();
                            Email = reader.Value;
                        }
                        else if (reader.Name == "hp")
                        {
                            reader.Read();
                            HomePhone = reader.Value;
                        }
                        else if (reader.Name == "ti")
                        {
                            reader.Read();
                            JobTitle = reader.Value;
                        }
                        else if (reader.Name == "wp")
                        {
                            reader.Read();
                            WorkPhone = reader.Value;
                        }
                        else if (reader.Name == "mo")
                        {
                            reader.Read();
                            MobilePhone = reader.Value;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Getters strip the 4-character open tag and the 5-character close tag. Example:
        /// "&lt;yi&gt;bob&lt;/yi&gt;" (12 characters) gives "bob".
        /// </summary>
        public string YahooId
        {
            get
            {
                if (fields[0] == "") return "";
                // The second Remove uses the stored string's original length because the first
                // Remove returns a new string. For "<fn>Ann</fn>" (12 characters), 12 - 9 = 3 is
                // where "</fn>" starts in "Ann</fn>". A non-empty slot shorter than 9 characters
                // makes Remove throw.
                return fields[0].Remove(0, 4).Remove(fields[0].Length - 9, 5);
            }
            // A null value takes the else branch and stores "<yi></yi>", since concatenating null
            // adds nothing. The getter then trims all 9 characters and returns "".
            set
            {
                // An empty value clears the slot, so the getter returns "" without trimming.
                if (value == "") fields[0] = value;
                else fields[0] = "<yi>" + value + "</yi>";
            }
        }

        public string FirstName
        {
            get
            {
                if (fields[1] == "") return "";
                // The same offsets apply to every property here, because each tag name is exactly
                // two characters.
                return fields[1].Remove(0, 4).Remove(fields[1].Length - 9, 5);
            }
            set
            {
                if (value == "") fields[1] = value;
                else fields[1] = "<fn>" + value + "</fn>";
            }
        }

        public string MiddleName
        {
            get
            {
                if (fields[2] == "") return "";
                return fields[2].Remove(0, 4).Remove(fields[2].Length - 9, 5);
            }
            set
            {
                if (value == "") fields[2] = value;
                else fields[2] = "<mn>" + value + "</mn>";
            }
        }

        public string LastName
        {
            get
            {
                if (fields[3] == "") return "";
                return fields[3].Remove(0, 4).Remove(fields[3].Length - 9, 5);
            }
            set
            {
                if (value == "") fields[3] = value;
                else fields[3] = "<ln>" + value + "</ln>";
            }
        }

        public string Email
        {
            get
            {
                if (fields[4] == "") return "";
                return fields[4].Remove(0, 4).Remove(fields[4].Length - 9, 5);
            }
            set
            {
                if (value == "") fields[4] = value;
                else fields[4] = "<e0>" + value + "</e0>";
            }
        }

        public string HomePhone
        {
            get
            {
                if (fields[5] == "") return "";
                return fields[5].Remove(0, 4).Remove(fields[5].Length - 9, 5);
            }
            set
            {
                if (value == "") fields[5] = value;
                else fields[5] = "<hp>" + value + "</hp>";
            }
        }

        public string WorkPhone
        {
            get
            {
                if (fields[6] == "") return "";
                return fields[6].Remove(0, 4).Remove(fields[6].Length - 9, 5);
            }
            set
            {
                if (value == "") fields[6] = value;
                else fields[6] = "<wp>" + value + "</wp>";
            }
        }

        public string MobilePhone
        {
            get
            {
                if (fields[7] == "") return "";
                return fields[7].Remove(0, 4).Remove(fields[7].Length - 9, 5);
            }
            set
            {
                if (value == "") fields[7] = value;
                else fields[7] = "<mo>" + value + "</mo>";
            }
        }

        /// <summary>
        /// JobTitle uses slot 8 even though the parser checks ti before wp and mo. Slot numbers
        /// follow the order the properties are declared in, not the order they are parsed.
        /// </summary>
        public string JobTitle
        {
            get
            {
                if (fields[8] == "") return "";
                return fields[8].Remove(0, 4).Remove(fields[8].Length - 9, 5);
            }
            set
            {
                if (value == "") fields[8] = value;
                else fields[8] = "<ti>" + value + "</ti>";
            }
        }
    }
}
