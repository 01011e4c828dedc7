/*
 * Loads a project's real-time database into observable collections of drivers, structure
 * prototypes and variables, and supports cloning, diffing and patching them as a whole. The
 * database file name is derived from the project path. If plain XML parsing fails, loading falls
 * back to gzip decompression and then to a native decrypt call. Drivers get their settings file
 * path from the project path both when loaded and, through a collection handler, whenever one is
 * added later. Diff keys each entry with a collection-specific template, and ApplyPatch splits a
 * combined diff back by those key patterns.
 */
namespace LorlaRex {

  using System;
  using System.IO;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Xml;
  using System.Xml.XPath;

  public class SOLTATROProject {
    /// <summary>
    /// Native call used as a last resort when the database is neither plain nor gzip XML;
    /// LoadFromFile then loads the database file name plus ".tmp" and deletes it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("OXCrypt.dll", 
     EntryPoint = "?OXCryptDecryptFile@@YAXPA_W@Z",
     CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, 
     CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern void OXCryptDecryptFile(string pathFileName);

    private string projectPath;
    private FullObservableCollection<SOLTATRODriver> drivers = new FullObservableCollection<SOLTATRODriver>();
    private FullObservableCollection<SOLTATROStructurePrototype> structures = new FullObservableCollection<SOLTATROStructurePrototype>();
    private FullObservableCollection<SOLTATROVariable> variables = new FullObservableCollection<SOLTATROVariable>();

    /// <summary>
    /// Handlers are attached only after loading, so drivers created by LoadDrivers are not routed
    /// through Drivers_CollectionChanged.
    /// </summary>
    internal SOLTATROProject(string projectPath) {
      this.projectPath = projectPath;
      LoadFromFile();
      AddCollectionChangedHandlers();
    }

    /// <summary>
    /// Deep copy: each driver, structure and variable is cloned through its own Clone, and the
    /// handler is attached only after the copies are added.
    /// </summary>
    internal SOLTATROProject(SOLTATROProject other) {
      projectPath = other.projectPath;
      foreach (var driver in other.Drivers) Drivers.Add(driver.Clone() as SOLTATRODriver);
      foreach (var structure in other.Structures) Structures.Add(structure.Clone() as SOLTATROStructurePrototype);
      foreach (var variable in other.Variables) Variables.Add(variable.Clone() as SOLTATROVariable);
      AddCollectionChangedHandlers();
    }

    internal SOLTATROProject Clone() {
      return new SOLTATROProject(this);
    }

    public string ProjectPath {
      get { return projectPath; }
    }

    internal ObservableCollection<SOLTATRODriver> Drivers {
      get { return drivers; }
    }

    internal ObservableCollection<SOLTATROStructurePrototype> Structures {
      get { return structures; }
    }

    internal ObservableCollection<SOLTATROVariable> Variables {
      get { return variables; }
    }

    /// <summary>
    /// Concatenates the three per-collection diffs and throws when other is null. Keys carry a
    /// template such as Driver[Name='{0}'] so ApplyPatch can split them again.
    /// </summary>
    public List<KeyValuePair<string, string>> Diff(SOLTATROProject other) {
      if (other == null) throw new SOLTATROException("Incomparable objects");
      var diff = SOLTATRODiff.Diff(Drivers, other.Drivers, "Driver[Name='{0}']");
      diff.AddRange(SOLTATRODiff.Diff(Structures, other.Structures, "Structure[Name='{0}']"));
      diff.AddRange(SOLTATRODiff.Diff(Variables, other.Variables, "Variable[Name='{0}']"));
      return diff;
    }

    /// <summary>
    /// Each regex is unanchored, so any key containing the pattern goes to that collection; an
    /// entry matching none of the three is not applied.
    /// </summary>
    public void ApplyPatch(List<KeyValuePair<string, string>> diff) {
      var driverDiff = diff.FindAll(x => System.Text.RegularExpressions.Regex.IsMatch(x.Key, @"Driver\[Name='.*'\]"));
      MergeUtils.ApplyPatch(Drivers, driverDiff, "Driver[Name='{0}']");
      var structureDiff = diff.FindAll(x => System.Text.RegularExpressions.Regex.IsMatch(x.Key, @"Structure\[Name='.*'\]"));
      MergeUtils.ApplyPatch(Structures, structureDiff, "Structure[Name='{0}']");
      var variableDiff = diff.FindAll(x => System.Text.RegularExpressions.Regex.IsMatch(x.Key, @"Variable\[Name='.*'\]"));
      MergeUtils.ApplyPatch(Variables, variableDiff, "Variable[Name='{0}']");
    }

    /// <summary>
    /// Example: project C:\p\Plant.hmiprj gives C:\p\resources\Plant, the folder used for each
    /// driver's .drvsettings file.
    /// </summary>
    internal string DriversFolder {
      get {
        return Path.Combine(Path.GetDirectoryName(ProjectPath), "resources", Path.GetFileNameWithoutExtension(ProjectPath));
      }
    }

    private void LoadFromFile() {
      var realTimeDBFilename = SOLTATROProjectPath.GetProjectRealTimeDBFilename(ProjectPath);
      var doc = new XmlDocument();
    
      // Plain XML first; a parse failure is treated as a compressed or encrypted file.
      try {
        doc.Load(realTimeDBFilename);
      } catch {
        var compressedRealTimeDBFilename = new FileInfo(realTimeDBFilename);
        using (var originalFile = compressedRealTimeDBFilename.OpenRead()) {
          string currentFilePath = compressedRealTimeDBFilename.FullName;
          // Strips the last extension to name the decompressed copy, e.g. C:\p\Plant.hmirealtimedb
          // becomes C:\p\Plant.
          string newFilePath = currentFilePath.Remove(currentFilePath.Length - compressedRealTimeDBFilename.Extension.Length);
          using (var decompressedFile = File.Create(newFilePath)) {
            using (var decompressionStream = new System.IO.Compression.GZipStream(originalFile, System.IO.Compression.CompressionMode.Decompress)) {
              try {
                decompressionStream.CopyTo(decompressedFile);
              } 
              catch {
                var newXmlFilePath = realTimeDBFilename + ".tmp";
                OXCryptDecryptFile(realTimeDBFilename);
                doc.Load(newXmlFilePath);
                File.Delete(newXmlFilePath);
              }
            }
          }
          // Loads the decompressed copy; if it is not valid XML, that copy is removed and the
          // native decrypt route is tried instead.
          try {
            doc.Load(newFilePath);
          } catch {
            File.Delete(newFilePath);
            var newXmlFilePath = realTimeDBFilename + ".tmp";
            OXCryptDecryptFile(realTimeDBFilename);
            doc.Load(newXmlFilePath);
            File.Delete(newXmlFilePath);
          }
          File.Delete(newFilePath);
        }
      }

      // Drivers, structures and variables are read from their list elements under /RealTimeDB.
      var nav = doc.CreateNavigator();
      LoadDrivers(nav);
      LoadStructures(nav);
      LoadVariables(nav);
    }

    private void LoadDrivers(XPathNavigator nav) {
      var it = nav.Select("/RealTimeDB/DriverList/Driver");

      while (it.MoveNext()) {
        var driverNameNode = it.Current.SelectSingleNode("Name");
        var driverName = driverNameNode.GetAttribute("FileName", "");

        // Cuts the name at the first ".dll", e.g. Comm.dll becomes Comm, which then names
        // Comm.drvsettings in DriversFolder.
        int extPos = driverName.IndexOf(".dll");
        if (extPos >= 0) driverName = driverName.Substring(0, extPos);

        var driverFilename = Path.Combine(DriversFolder, driverName + ".drvsettings");
        Drivers.Add(new SOLTATRODriver(driverName, driverFilename));
      }
    }

    private void LoadStructures(XPathNavigator nav) {
      var it = nav.Select("/RealTimeDB/StructureList/Structure");

      while (it.MoveNext()) {
        Structures.Add(new SOLTATROStructurePrototype(it.Current));
      }
    }

    private void LoadVariables(XPathNavigator nav) {
      var it = nav.Select("/RealTimeDB/VariableList/Variable");

      while (it.MoveNext()) {
        Variables.Add(new SOLTATROVariable(it.Current));
      }
    }

    private void AddCollectionChangedHandlers() {
      Drivers.CollectionChanged += Drivers_CollectionChanged;
    }

    /// <summary>
    /// Only Add actions are handled: each new driver's FileName is reset to
    /// DriversFolder\Name.drvsettings, so drivers added after construction point at this project's
    /// folder.
    /// </summary>
    private void Drivers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
      if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add) {
        foreach (SOLTATRODriver item in e.NewItems) {
          item.FileName = Path.Combine(DriversFolder, item.Name + ".drvsettings");
        }
      }
    }
  }
}
