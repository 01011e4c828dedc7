/*
 * Holds one variable's configuration as a flat parameter collection read from the XML variable
 * template. Type converts through SOLTATROTypeConverter between strings such as "Word",
 * "Float[10]" or a structure name and the "Name/@Type", "Name/@StructType", "Name/@ElementType"
 * and "Name/@Bit" settings. Add writes the collection back out as a Variable element under a
 * navigator. Clone, Diff and ApplyPatch act on the settings alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace LorlaRex
{
    public class SOLTATROVariable : INotifyPropertyChanged, IPHMIObject
    {
        /// <summary>
        /// Initialize new SOLTATROVariable based on default template
        /// </summary>
        /// <param name="name"></param>
        public SOLTATROVariable(string name)
            : this(name, "Word", string.Empty)
        {
            
        }

        SOLTATROParameterCollection settings = new SOLTATROParameterCollection();

        public SOLTATROVariable(string name, string type, string dynamicSettings)
        {
            // The template is formatted with the name and loaded first, so Type and
            // DynamicSettings below overwrite its defaults.
            string xmlVariable = string.Format(SOLTATROConstants.DefaultXMLVariable, name);
            XmlDocument doc = new XmlDocument();
            doc.Load(new StringReader(xmlVariable));
            LoadSettings(doc.CreateNavigator().SelectSingleNode("Variable"));
            Type = type;
            DynamicSettings = dynamicSettings;
        }

        internal SOLTATROVariable(XPathNavigator nav)
        {
            LoadSettings(nav);
        }

        public SOLTATROVariable()
        { 
        }

        public SOLTATROVariable(SOLTATROVariable other)
        {
            this.Settings.CopyFrom(other.Settings);
        }

        public IPHMIObject Clone()
        {
            return new SOLTATROVariable(this);
        }

        /// <summary>
        /// Name of the variable.
        /// </summary>
        public string Name
        {
            get
            {
                return Settings["Name"];
            }
            set
            {
                if (Settings["Name"] != value)
                {
                    Settings["Name"] = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Type of the variable, i.e. Word, Float[10] or the name of a structure.
        /// </summary>
        public string Type
        {
            get
            {
                // Example: Type "10", ElementType "7", Bit "10" parse as Array of Float and give
                // "Float[10]"; Type "11" returns StructType unchanged.
                return SOLTATROTypeConverter.ConvertFromSettingsToType(Settings["Name/@Type"], Settings["Name/@StructType"],
                    Settings["Name/@ElementType"], Settings["Name/@Bit"]);
            }
            set
            {
                // The list length picks the branch. "Float[10]" gives "10", "7", "10": Type
                // becomes Array, ElementType Float, Bit the length, and StructType is removed. A
                // basic type or structure name resets Bit to "0". A bracketed string the regex
                // rejects gives an empty list, so nothing changes, yet the event still fires.
                List<string> newTypesList = SOLTATROTypeConverter.ConvertFromTypeToSettings(value);
                if (newTypesList.Count == 1)
                {
                    Settings["Name/@Type"] = newTypesList[0];
                    Settings.Remove("Name/@StructType");
                    Settings.Remove("Name/@ElementType");
                    Settings["Name/@Bit"] = "0";

                }
                else if (newTypesList.Count == 2)
                {
                    Settings["Name/@Type"] = newTypesList[0];
                    Settings["Name/@StructType"] = newTypesList[1];
                    Settings.Remove("Name/@ElementType");
                    Settings["Name/@Bit"] = "0";
                }
                else if (newTypesList.Count == 3)
                {
                    Settings["Name/@Type"] = newTypesList[0];
                    Settings.Remove("Name/@StructType");
                    Settings["Name/@ElementType"] = newTypesList[1];
                    Settings["Name/@Bit"] = newTypesList[2];
                }
                // Raised on every assignment, even when the type is unchanged.
                OnPropertyChanged("Type");
                
            }
        }

        /// <summary>
        /// Dynamic settings of the variable.
        /// </summary>
        public string DynamicSettings
        {
            get
            {
                return Settings["Name/@DynamicSettings"];
            }
            set
            {
                // Unlike Name and Type, a change here raises no PropertyChanged.
                if (Settings["Name/@DynamicSettings"] != value)
                {
                    Settings["Name/@DynamicSettings"] = value;
                }
            }
        }

        /// <summary>
        /// Private, unlike SOLTATROStation.Settings; Diff reaches another variable's collection
        /// through it after a cast.
        /// </summary>
        private SOLTATROParameterCollection Settings
        {
            get { return settings; }
        }

        public void Add(XPathNavigator nav)
        {
            // Each parameter key becomes a path under a Variable root, e.g. "Name"="Speed" and
            // "Name/@Type"="4" give <Variable><Name Type="4">Speed</Name></Variable>.
            XmlDocument xDoc = new XmlDocument();
            xDoc.AppendChild(xDoc.CreateElement("Variable"));
            foreach (SOLTATROParameter item in settings)
            {
                // MakeXPath reuses an existing element of that name but appends a new attribute
                // for each @ key.
                XmlNode xNode = XPathUtils.MakeXPath(xDoc, "Variable/" + item.Name);
                if (xNode.NodeType == XmlNodeType.Element)
                {
                    xNode.InnerText = item.Value; 
                }
                else if (xNode.NodeType == XmlNodeType.Attribute)
                {
                    xNode.Value = item.Value; 
                }
                
            }
            // The serialized element is added as a child at the navigator's current position, so
            // nav must be editable.
            nav.AppendChild(xDoc.OuterXml);
        }

        private void LoadSettings(XPathNavigator nav)
        {
            // Same flattening as in SOLTATROStation: one parameter per child element plus one per
            // attribute, appended to the collection.
            XPathNavigator workNav = nav.Clone();

            if (workNav.MoveToFirstChild())
            {
                do
                {
                    XPathUtils.LoadSettings(Settings, workNav);
                }
                while (workNav.MoveToNext());
            }
        }

        #region patches

        public List<KeyValuePair<string, string>> Diff(IPHMIObject other)
        {
            if (other != null)
            {
                // other must be a SOLTATROVariable; with null, null goes first and these settings
                // second.
                return SOLTATRODiff.Diff(Settings, (other as SOLTATROVariable).Settings);
            }
            return SOLTATRODiff.Diff(null, Settings);
        }
        

        public void ApplyPatch(List<KeyValuePair<string, string>> diff, string skipUntil, bool clearBeforeApply)
        {
            if (clearBeforeApply)
            {
                // Clearing first makes the patch rebuild the settings instead of merging into
                // current values.
                Settings.Clear();
            }
            MergeUtils.ApplyPatch(Settings, diff, skipUntil);
        }
        #endregion

        #region changed event

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the handler stops a subscriber that leaves between the null check and the
            // call from causing a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

    }
}
