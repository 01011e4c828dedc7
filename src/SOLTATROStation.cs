/*
 * Keeps a station's configuration as a flat parameter collection filled from XML station
 * templates. Each constructor fills it differently: from the "Generic" template with a name, from
 * a navigator, or from another station's settings, while the parameterless one leaves it empty.
 * Assigning a driver that has its own template rebuilds the settings from that template and then
 * writes the previous values back. Diff and ApplyPatch pass the settings to SOLTATRODiff and
 * MergeUtils.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace LorlaRex
{
    public class SOLTATROStation
        : INotifyPropertyChanged, IPHMIObject
    {
        /// <summary>
        /// Set only through Driver; the copy constructor does not carry it over, so a clone starts
        /// with no driver.
        /// </summary>
        private SOLTATRODriver driver;
        

        #region initialization and clone

        /// <summary>
        /// Initializes a new instance of the <see cref="SOLTATROStation"/> class.
        /// </summary>
        public SOLTATROStation()
        {
        }

        public SOLTATROStation(string name)
        {
            this.Name = name;
            // The name fills the template's format placeholder; this constructor always uses the
            // "Generic" template.
            string xmlStation = string.Format(SOLTATROConstants.DefaultXMLStations["Generic"], name);
            XmlDocument doc = new XmlDocument();
            doc.Load(new StringReader(xmlStation));
            LoadSettings(doc.CreateNavigator().SelectSingleNode("Station"));
        }

        internal SOLTATROStation(XPathNavigator nav)
        {
            LoadSettings(nav);
        }

        public SOLTATROStation(SOLTATROStation other)
        {
            this.Settings.CopyFrom(other.Settings);
        }

        public IPHMIObject Clone()
        {
            return new SOLTATROStation(this);
        }
        #endregion

        #region name

        public string Name
        {
            get
            {
                return Settings["Name"];
            }
            set
            {
                // Comparing first keeps PropertyChanged from firing when the same name is assigned
                // again.
                if (Settings["Name"] != value)
                {
                    Settings["Name"] = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        #endregion

        #region settings

        private SOLTATROParameterCollection settings = new SOLTATROParameterCollection();

        public SOLTATROParameterCollection Settings
        {
            get { return settings; }
        }

        internal SOLTATRODriver Driver
        {
            get 
            { 
                return driver; 
            }
            set 
            {
                // Assigning the same driver again does nothing, and setting null or a driver
                // with no station template leaves the current settings as they are.
                if (driver != value)
                {
                    driver = value;
                    if (driver != null && SOLTATROConstants.DefaultXMLStations.ContainsKey(driver.Name))
                    {
                        //dig out default settings for the specified driver
                        LoadSpecifiedSettings();
                    }

                }
                
            }
        }

        private void LoadSpecifiedSettings()
        {
            // Name is read here, before Settings.Clear below, so the driver template gets the
            // current name.
            string xmlStation = string.Format(SOLTATROConstants.DefaultXMLStations[driver.Name], Name);
            XmlDocument doc = new XmlDocument();
            doc.Load(new StringReader(xmlStation));
            
            SOLTATROParameterCollection userDefinedSettings = new SOLTATROParameterCollection();
            
            // Current values are saved before clearing, and the loop below writes each back by key
            // over the template values, so user changes survive a driver switch.
            userDefinedSettings.CopyFrom(Settings);

            Settings.Clear();
            LoadSettings(doc.CreateNavigator().SelectSingleNode("Station"));
            foreach (SOLTATROParameter param in userDefinedSettings)
            {
                Settings[param.Name] = param.Value;
            }
        }


        private void LoadSettings(XPathNavigator nav)
        {
            // Works on a clone so the caller's navigator does not move. Each child element adds
            // one parameter keyed by its name plus one per attribute, e.g. <Name Type="4">X</Name>
            // gives "Name"="X" and "Name/@Type"="4". Parameters are added, not replaced, so the
            // collection should be empty first.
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
        #endregion

        #region changed event

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region patches

        public List<KeyValuePair<string, string>> Diff(IPHMIObject other)
        {
            if (other != null)
            {
                // other must be a SOLTATROStation; with null, null goes first and this station's
                // settings second.
                return SOLTATRODiff.Diff(Settings, (other as SOLTATROStation).Settings);
            }
            return SOLTATRODiff.Diff(null, Settings);
        }

        public void ApplyPatch(List<KeyValuePair<string, string>> diff, string skipUntil, bool clearBeforeApply)
        {
            // Clearing first makes the patch rebuild the settings rather than merge into existing
            // values.
            if (clearBeforeApply)
            {
                Settings.Clear();
            }
            MergeUtils.ApplyPatch(Settings, diff, skipUntil);
        }
        #endregion
    }
}
