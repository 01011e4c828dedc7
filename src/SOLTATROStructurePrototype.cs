/*
 * Represents a structure prototype as flat settings for the structure node plus an ordered list of
 * member fields. Loading splits the XML so every child except MemberList becomes settings, and
 * each MemberList/Member becomes a SOLTATROStructureField. Diff emits settings entries followed by
 * member entries keyed through the Member[{0}] template. ApplyPatch separates these again by key
 * before applying each part.
 */
namespace LorlaRex {
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using System.Xml;
  using System.Xml.XPath;

  public class SOLTATROStructurePrototype : INotifyPropertyChanged, IPHMIObject {

    private SOLTATROParameterCollection settings = new SOLTATROParameterCollection();
    private FullObservableCollection<SOLTATROStructureField> members = new FullObservableCollection<SOLTATROStructureField>();

    public SOLTATROStructurePrototype() { }

    /// <summary>
    /// Only settings are read from the template, so Fields starts empty.
    /// </summary>
    public SOLTATROStructurePrototype(string name) {
      string defaultXML = String.Format(SOLTATROConstants.DefaultXMLStructure, name);
      XmlDocument doc = new XmlDocument();
      doc.Load(new StringReader(defaultXML));
      LoadSettings(doc.CreateNavigator().SelectSingleNode("Structure"));
    }

    internal SOLTATROStructurePrototype(XPathNavigator nav) {
      LoadSettings(nav);
      LoadMemberList(nav);
    }

    /// <summary>
    /// Deep copy: settings are copied and every field is cloned.
    /// </summary>
    public SOLTATROStructurePrototype(SOLTATROStructurePrototype other) {
      Settings.CopyFrom(other.Settings);
      foreach (SOLTATROStructureField field in other.Fields) Fields.Add(field.Clone() as SOLTATROStructureField);
    }

    public IPHMIObject Clone() {
      return new SOLTATROStructurePrototype(this);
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

    private SOLTATROParameterCollection Settings {
      get { return settings; }
    }

    public FullObservableCollection<SOLTATROStructureField> Fields {
      get { return members; }
    }

    private void LoadSettings(XPathNavigator nav) {
      var realNav = nav.Clone();
      if (realNav.MoveToFirstChild()) {
        do {
          // MemberList is excluded here because LoadMemberList turns it into Fields.
          if (realNav.Name != "MemberList") {
            XPathUtils.LoadSettings(settings, realNav);
          }
        } while (realNav.MoveToNext());
      }
    }

    private void LoadMemberList(XPathNavigator nav) {
      var it = nav.Select("MemberList/Member");
      while (it.MoveNext()) {
        members.Add(new SOLTATROStructureField(it.Current));
      }
    }

    public List<KeyValuePair<string, string>> Diff(IPHMIObject other) {
      if (other != null) {
        var otherPrototype = other as SOLTATROStructurePrototype;
        // A non-null object of another type throws rather than producing a diff.
        if (otherPrototype == null) throw new SOLTATROException("Incomparable objects");
        
        var diff = SOLTATRODiff.Diff(Settings, otherPrototype.Settings);
        diff.AddRange(SOLTATRODiff.OrderedDiff(Fields, otherPrototype.Fields, "Member[{0}]"));
        return diff;
      } else {
        // When other is null, everything in this prototype, settings and members alike, is
        // reported against nothing.
        var diff = SOLTATRODiff.Diff(null, Settings);
        diff.AddRange(SOLTATRODiff.OrderedDiff(null, Fields, "Member[{0}]"));
        return diff;
      }
    }

    public void ApplyPatch(List<KeyValuePair<string, string>> diff, string skipUntil, bool clearBeforeApply) {
      if (clearBeforeApply) Clear();
      // Entries whose key contains Member[digits] anywhere go to the field list, and all others
      // are settings. Except also drops duplicate pairs from the member part.
      List<KeyValuePair<string, string>> diffSettings = diff.FindAll(x => !System.Text.RegularExpressions.Regex.IsMatch(x.Key, @"Member\[\d+\]"));
      MergeUtils.ApplyPatch(Settings, diffSettings, skipUntil);
      MergeUtils.ApplyOrderedPatch(Fields, diff.Except(diffSettings).ToList(), "Member[{0}]");
    }

    /// <summary>
    /// Used when clearBeforeApply is set, so the patch rebuilds settings and fields from scratch.
    /// </summary>
    private void Clear() {
      Settings.Clear();
      Fields.Clear();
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
