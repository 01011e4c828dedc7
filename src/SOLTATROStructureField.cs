/*
 * Holds one structure member as a flat settings collection keyed by paths such as Name and
 * Name/@Type, exposing Name and Type as change-notifying properties. A field is built from a
 * formatted default XML template, from a Member node of a loaded database, or by copying another
 * field. Diff and ApplyPatch work directly on the settings collection.
 */
namespace LorlaRex {
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Xml;
  using System.Xml.XPath;

  public class SOLTATROStructureField : INotifyPropertyChanged, IPHMIObject {

    private SOLTATROParameterCollection settings = new SOLTATROParameterCollection();

    public SOLTATROStructureField() { }

    public SOLTATROStructureField(string name) : this(name, "Word") { }

    /// <summary>
    /// Settings come from the default template with the name filled in. Type is set afterwards,
    /// overwriting the template's type, and becomes Word when no type is given.
    /// </summary>
    public SOLTATROStructureField(string name, string type) {
      string defaultXML = String.Format(SOLTATROConstants.DefaultXMLStructureField, name);
      XmlDocument doc = new XmlDocument();
      doc.Load(new StringReader(defaultXML));
      LoadSettings(doc.CreateNavigator().SelectSingleNode("Member"));
      Type = type;
    }

    internal SOLTATROStructureField(XPathNavigator nav) {
      LoadSettings(nav);
    }

    public SOLTATROStructureField(SOLTATROStructureField other) {
      Settings.CopyFrom(other.Settings);
    }

    public IPHMIObject Clone() {
      return new SOLTATROStructureField(this);
    }

    public string Name {
      get { return Settings["Name"]; }
      set {
        if (Settings["Name"] != value) {
          Settings["Name"] = value;
          OnPropertyChanged("Name");
        }
      }
    }

    public string Type {
      get {
        return SOLTATROTypeConverter.ConvertFromSettingsToType(Settings["Name/@Type"], null, null, null);
      }
      // Converter output is stored only when it is a single setting; otherwise the old type stays,
      // yet PropertyChanged still fires.
      set {
        var list = SOLTATROTypeConverter.ConvertFromTypeToSettings(value);
        if (list.Count == 1) {
          Settings["Name/@Type"] = list[0];
        }
        OnPropertyChanged("Type");
      }
    }

    private SOLTATROParameterCollection Settings {
      get { return settings; }
    }

    /// <summary>
    /// When other is null, the result describes all of this field's settings against nothing.
    /// </summary>
    public List<KeyValuePair<string, string>> Diff(IPHMIObject other) {
      if (other != null) {
        return SOLTATRODiff.Diff(Settings, (other as SOLTATROStructureField).Settings);
      } else {
        return SOLTATRODiff.Diff(null, Settings);
      }
    }

    public void ApplyPatch(List<KeyValuePair<string, string>> diff, string skipUntil, bool clearBeforeApply) {
      if (clearBeforeApply) Settings.Clear();
      MergeUtils.ApplyPatch(Settings, diff, skipUntil);
    }

    private void LoadSettings(XPathNavigator nav) {
      // Works on a clone so the caller's navigator position is unchanged, and reads each child
      // node of the member into settings.
      var realNav = nav.Clone();
      if (realNav.MoveToFirstChild()) {
        do {
          XPathUtils.LoadSettings(settings, realNav);
        } while (realNav.MoveToNext());
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string name) {
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null) {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }
  }
}
