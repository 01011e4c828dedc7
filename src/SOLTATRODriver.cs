/*
 * Holds a driver's settings and its named stations, loaded from a driver XML file or, for settings
 * only, from a built-in XML looked up by name. The collection-changed handler keeps each station's
 * Driver pointing at the driver whose Stations list holds it. Diff and ApplyPatch compare two
 * drivers and bring one in line with the other. Setting keys go through the parameter diff and
 * station keys through the named-item diff keyed by "Station[Name='...']". Only Name raises
 * PropertyChanged; FileName changes without notice.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.XPath;
using System.Xml;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;

namespace LorlaRex
{
    public class SOLTATRODriver : INotifyPropertyChanged, IPHMIObject
    {
        private string name;
        private string fileName;

        private FullObservableCollection<SOLTATROStation> stations = new FullObservableCollection<SOLTATROStation>();
        private SOLTATROParameterCollection settings = new SOLTATROParameterCollection();

        /// <summary>
        /// Reads only the settings from the built-in XML for this name; no stations are loaded from
        /// it.
        /// </summary>
        public SOLTATRODriver(string name)
        {
            this.name = name;
            string xml = SOLTATROConstants.DefaultXMLDrivers[name];
            XmlDocument d = new XmlDocument();
            d.Load(new StringReader(xml));
            LoadSettings(d.CreateNavigator());
            this.Stations.CollectionChanged += this.Stations_CollectionChanged;
        }

        internal SOLTATRODriver(string name, string fileName)
        {
            this.name = name;
            this.fileName = fileName;
            // The handler is subscribed before loading so that stations added by LoadStations get
            // their Driver set.
            this.Stations.CollectionChanged += this.Stations_CollectionChanged;
            LoadFromFile();
        }

        public SOLTATRODriver()
        {
            this.Stations.CollectionChanged += this.Stations_CollectionChanged;
        }

        public SOLTATRODriver(SOLTATRODriver other)
        {
            this.name = other.name;
            this.fileName = other.fileName;

            this.Settings.CopyFrom(other.Settings);
            // The handler is attached before the clones are added, so each cloned station points
            // at this copy and not at the source driver.
            this.Stations.CollectionChanged += this.Stations_CollectionChanged;

            foreach (var station in other.Stations)
            {
                this.Stations.Add(station.Clone() as SOLTATROStation);
            }
        }

        /// <summary>
        /// Makes a deep copy through the copy constructor: settings are copied and each station is
        /// cloned.
        /// </summary>
        public IPHMIObject Clone()
        {
            return new SOLTATRODriver(this);
        }

        #region Properties
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        internal string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                if (fileName != value)
                {
                    fileName = value;
                }
            }
        }

        public ObservableCollection<SOLTATROStation> Stations
        {
            get
            {
                return stations;
            }
        }

        public SOLTATROParameterCollection Settings
        {
            get
            {
                return settings;
            }
        }
        #endregion

        #region Methods

        #region Merge

        #region Diff
        /// <summary>
        /// Keys are setting names, then station keys built from "Station[Name='{0}']". A null other
        /// yields this driver's whole content as additions, as if compared against an empty driver;
        /// an object that is not a SOLTATRODriver throws.
        /// </summary>
        public List<KeyValuePair<string, string>> Diff(IPHMIObject other)
        {
            List<KeyValuePair<string, string>> diff;

            if (other != null)
            {
                SOLTATRODriver otherDriver = other as SOLTATRODriver;
                if (otherDriver == null)
                {
                    throw new SOLTATROException("Incomparable objects");
                }
                diff = SOLTATRODiff.Diff(this.Settings, otherDriver.Settings);
                diff.AddRange(SOLTATRODiff.Diff(this.Stations, otherDriver.Stations, "Station[Name='{0}']"));
            }
            else
            {
                diff = SOLTATRODiff.Diff(null, this.Settings);
                diff.AddRange(SOLTATRODiff.Diff<SOLTATROStation>(null, this.Stations, "Station[Name='{0}']"));
            }

            return diff;
        }
        #endregion

        /// <summary>
        /// MergeUtils passes clearBeforeApply=true for a driver it has just created, so the patch
        /// builds it from empty. Only settings keys are stripped by skipUntil. Station keys keep
        /// their full text, because the named-item ApplyPatch finds the station part anywhere in a
        /// key.
        /// </summary>
        public void ApplyPatch(List<KeyValuePair<string, string>> diff, string skipUntil, bool clearBeforeApply)
        {
            if (clearBeforeApply)
            {
                this.Clear();
            }

            // A key belongs to stations if the Station[Name='...'] pattern appears anywhere in it,
            // and every other key is a setting.
            List<KeyValuePair<string, string>> settingsDiff =
                diff.FindAll(x => !Regex.IsMatch(x.Key, "Station\\[Name='.*'\\]"));

            MergeUtils.ApplyPatch(this.Settings, settingsDiff, skipUntil);
            // Except returns the remaining keys in diff order and, as a set difference, merges
            // duplicate pairs into one.
            MergeUtils.ApplyPatch(
                this.Stations,
                diff.Except(settingsDiff).ToList(),
                "Station[Name='{0}']");
        }
        #endregion

        public void StartImport(string symbolConfigFile)
        {
            LorlaRex.Instance.StartImport(this, symbolConfigFile);
        }

        #region Internal Tools

        private void Clear()
        {
            this.Settings.Clear();
            this.Stations.Clear();
        }

        private void LoadFromFile()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(this.FileName);
            XPathNavigator docNav = doc.CreateNavigator();

            LoadSettings(docNav);
            LoadStations(docNav);
        }

        /// <summary>
        /// The XML must have a DriverSettings root, otherwise SelectSingleNode returns null and the
        /// next call throws. Each child element except JobList and StationList goes to
        /// XPathUtils.LoadSettings in document order.
        /// </summary>
        private void LoadSettings(XPathNavigator nav)
        {
            XPathNavigator settingsNav = nav.SelectSingleNode("/DriverSettings");
            if (settingsNav.MoveToFirstChild())
            {
                do
                {
                    if(settingsNav.Name != "JobList" &&
                        settingsNav.Name != "StationList")
                        XPathUtils.LoadSettings(this.Settings, settingsNav);
                }
                while (settingsNav.MoveToNext());
            }
        }

        /// <summary>
        /// Each Station element becomes a SOLTATROStation, and adding it fires the
        /// collection-changed handler, which sets its Driver.
        /// </summary>
        private void LoadStations(XPathNavigator nav)
        {
            XPathNodeIterator iter = nav.Select("/DriverSettings/StationList/Station");

            while (iter.MoveNext())
            {
                this.Stations.Add(new SOLTATROStation(iter.Current));
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Added stations point to this driver and removed ones are set to null.
        /// </summary>
        private void Stations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    (item as SOLTATROStation).Driver = this;
                }
            }

            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    (item as SOLTATROStation).Driver = null;
                }
            }
        }
        #endregion

        #endregion

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so one removed between the null check and
            // the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
