/*
 * Writes a list of key/value changes into a project's real-time database XML and into its
 * per-driver settings files. Each key is an XPath-like path; a null value deletes the node it
 * names, an empty string creates it, and any other value is written as text. Apply loads the
 * database, trying plain XML, then gzip, then a decryption routine, and routes entries by key
 * pattern to the driver, structure and variable handlers in that order before saving. The handlers
 * share the nav and currNav fields: nav stays at the database root while currNav is moved to the
 * node that relative setting names are resolved against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace LorlaRex
{
    /// <summary>
    /// Represents a difference from a starting xml document.
    /// </summary>
    public class SOLTATROProjectPatch
    {
        /// <summary>
        /// Both are set once by the constructor; diff is filtered separately by each section's own
        /// key pattern.
        /// </summary>
        private SOLTATROProject project;
        private List<KeyValuePair<string, string>> diff;

        /// <summary>
        /// nav is used for absolute lookups from the database root; currNav is reassigned before
        /// each group, and the setting writers below resolve names against it, so each caller must
        /// position it first.
        /// </summary>
        private XPathNavigator nav;
        private XPathNavigator currNav;


        #region Public Methods

        /// <summary>
        /// The constructor only stores its arguments; nothing is read or written until Apply.
        /// </summary>
        public SOLTATROProjectPatch(SOLTATROProject project, List<KeyValuePair<string, string>> diff)
        {
            this.project = project;
            this.diff = diff;
        }

        /// <summary>
        /// applica la patch al progetto sorgente passato come parametro al costruttore della diff usata per creare
        /// questa patch
        /// </summary>
        public void Apply()
        {
            // se non ci sono modifiche inutile perdere tempo
            if (this.diff.Count == 0)
                return;

            //carica il documento xml di realtimeDB e crea il navigatore xpath
            XmlDocument xmlRTDoc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities referenced by the
            // file.
            xmlRTDoc.XmlResolver = null;
            // The same path is used for reading the database and for the final save.
            string rtName = SOLTATROProjectPath.GetProjectRealTimeDBFilename(project.ProjectPath);

            // first try get uncompressed version
            try
            {
                // If the file does not load as plain XML, the catch block treats it as
                // gzip-compressed.
                xmlRTDoc.Load(rtName);
            }
            catch
            {
                // try get compressed version
                var originalFileInfo = new FileInfo(rtName);
                // The file is opened as a raw stream so it can be fed to GZipStream.
                using (var compressedStream = originalFileInfo.OpenRead())
                {
                    var currentFileName = originalFileInfo.FullName;
                    // The decompressed copy sits beside the original without its extension, e.g.
                    // "db.dat" becomes "db", and it is deleted afterwards.
                    var newFileName = currentFileName.Remove(currentFileName.Length - originalFileInfo.Extension.Length);
                    using (var decompressedStream = File.Create(newFileName))
                    {
                        using (var decompressionStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                        {
                            try
                            {
                                // If the stream is not valid gzip, OXCryptDecryptFile is called on
                                // the database file and the document is loaded from the file named
                                // rtName plus ".tmp", which is then deleted.
                                decompressionStream.CopyTo(decompressedStream);
                            }
                            catch
                            {
                                // is OXcrypted
                                string auxFilename = rtName + ".tmp";
                                SOLTATROProject.OXCryptDecryptFile(rtName);
                                xmlRTDoc.Load(auxFilename);
                                // try delete temp file
                                File.Delete(auxFilename);
                            }
                        }
                    }
                    try
                    {
                        // If the decompressed bytes do not parse as XML, the temporary file is
                        // removed and the same decryption fallback is used.
                        xmlRTDoc.Load(newFileName);
                    }
                    catch
                    {
                        File.Delete(newFileName);
                        // is OXcrypted
                        string auxFilename = rtName + ".tmp";
                        SOLTATROProject.OXCryptDecryptFile(rtName);
                        xmlRTDoc.Load(auxFilename);
                        // try delete temp file
                        File.Delete(auxFilename);
                    }
                    // try delete temp file
                    File.Delete(newFileName);
                }
            }
            // The database file itself is written only by the Save at the end, while driver
            // settings files are saved one per driver as they are processed.
            nav = xmlRTDoc.CreateNavigator();


            // prima cose l'applicazione della patch ai driver, poi agli oggetti strutturati
            // e infine alle variabili
            ApplyDriversPatch();
            ApplyStructuresPatch();
            // After variables, the document is saved as plain XML under rtName, even when it was
            // read from a gzip or decrypted file.
            ApplyVariablesPatch();

            // salva il file
            xmlRTDoc.Save(rtName);
        }
        #endregion

        #region Driver patch
        private void ApplyDriversPatch()
        {
            // Keys are grouped by their full Driver[Name='...'] text, so every entry for one
            // driver, settings and stations alike, reaches ApplySingleDriverPatch in one list.
            List<KeyValuePair<string, string>> driversDiff = diff.FindAll(x => Regex.IsMatch(x.Key, @"Driver\[Name='.*'\]"));

            Regex driverRegex = new Regex(@"Driver\[Name='([^']+)'\]");
            var driverFamilies = driversDiff.GroupBy(x => driverRegex.Match(x.Key).Value);

            foreach (var df in driverFamilies)
                ApplySingleDriverPatch(df.ToList());
        }

        private void ApplySingleDriverPatch(List<KeyValuePair<string, string>> diff)
        {
            Regex driverRegex = new Regex(@"Driver\[Name='([^']+)'\]");

            // The first entry of the group decides the driver name and whether the driver is
            // removed or added, so a creation or deletion entry must come first.
            var driverName = driverRegex.Match(diff[0].Key).Groups[1].Value;
            var driverXPath = string.Format("Driver[Name='{0}']", driverName);

            // Removal only deletes the driver's node from the database list; its .drvsettings file
            // is not touched.
            if (IsDriverRemoved(diff))
            {
                RemoveDriverFromProject(driverName);

            }
            else
            {
                // Each driver keeps its settings and stations in its own file, e.g.
                // "D1.drvsettings" in the drivers folder for driver D1.
                var driverFileName = System.IO.Path.Combine(this.project.DriversFolder, driverName + ".drvsettings");

                XmlDocument driverDoc;
                if (IsDriverAdded(diff))
                {
                    // A new driver gets its database node and a fresh settings document from
                    // templates, and its creation entry is skipped so it is not also applied as a
                    // setting.
                    AddDriverInProject(driverName);

                    driverDoc = CreateEmptyXMLDriverDocument(driverName);
                    diff = diff.Skip(1).ToList();
                }
                else
                {
                    driverDoc = LoadXMLDriverDocument(driverFileName);
                }
                // Driver-level settings are resolved against the DriverSettings root, while
                // station entries below are resolved against StationList.
                currNav = driverDoc.CreateNavigator().SelectSingleNode("/DriverSettings");

                // Entries without a Station[Name='...'] segment are driver settings; the rest are
                // station items, and passing the driver name makes the station template key
                // "Station#" plus that name.
                var driverSettingsDiff = diff.FindAll(x => !Regex.IsMatch(x.Key, @"Station\[Name='.*'\]"));
                ApplySettingsPatch(driverSettingsDiff, driverXPath);

                currNav = driverDoc.CreateNavigator().SelectSingleNode("/DriverSettings/StationList");
                ApplyItemsPatch(diff.Except(driverSettingsDiff).ToList(), "Station", driverName);

                // The file is saved even when only station entries changed, and for a new driver
                // this is where it is first created.
                driverDoc.Save(driverFileName);
            }
        }

        private bool IsDriverRemoved(List<KeyValuePair<string, string>> diff)
        {
            Regex driverRegex = new Regex(@"Driver\[Name='([^']+)'\]");

            var driverName = driverRegex.Match(diff[0].Key).Groups[1].Value;
            var driverXPath = string.Format("Driver[Name='{0}']", driverName);

            // A group is a removal when its first key ends at the driver node itself with a null
            // value, e.g. a key ending "Driver[Name='D1']" with value null.
            return diff.Count > 0
                && diff[0].Key.EndsWith(driverXPath)
                && diff[0].Value == null;
        }

        private void RemoveDriverFromProject(string driverName)
        {
            // A driver name not found in DriverList is ignored.
            var driverNode = nav.SelectSingleNode(string.Format("/RealTimeDB/DriverList/Driver[Name='{0}']", driverName));
            if (driverNode != null)
                driverNode.DeleteSelf();
        }

        private bool IsDriverAdded(List<KeyValuePair<string, string>> diff)
        {
            Regex driverRegex = new Regex(@"Driver\[Name='([^']+)'\]");

            var driverName = driverRegex.Match(diff[0].Key).Groups[1].Value;
            var driverXPath = string.Format("Driver[Name='{0}']", driverName);

            // Same test as removal, except an empty string marks creation.
            return diff.Count > 0
                && diff[0].Key.EndsWith(driverXPath)
                && diff[0].Value == string.Empty;
        }

        private void AddDriverInProject(string driverName)
        {
            // An already listed driver is left as is, so a repeated creation entry does not
            // duplicate the node.
            var driverNode = nav.SelectSingleNode(string.Format("/RealTimeDB/DriverList/Driver[Name='{0}']", driverName));
            if (driverNode != null)
                return;

            var driversNode = nav.SelectSingleNode("/RealTimeDB/DriverList");
            // The node comes from a per-driver template looked up by the driver name.
            driversNode.AppendChild(SOLTATROConstants.XMLDriversInProject[driverName]);
        }

        private XmlDocument LoadXMLDriverDocument(string driverFileName)
        {
            XmlDocument driverDoc = new XmlDocument();
            // External resolution is disabled here as for the database document.
            driverDoc.XmlResolver = null;
            driverDoc.Load(driverFileName);
            return driverDoc;
        }

        private XmlDocument CreateEmptyXMLDriverDocument(string driverName)
        {
            XmlDocument driverDoc = new XmlDocument();

            XPathNavigator driverDocNav = driverDoc.CreateNavigator();
            // On the empty document the declaration becomes the first node, and its ISO-8859-1
            // encoding is what driverDoc.Save later writes the file in.
            var declaration = driverDoc.CreateXmlDeclaration("1.0", "ISO-8859-1", null);
            driverDoc.InsertBefore(declaration, driverDoc.DocumentElement);

            // The template is looked up as "Driver#" plus the driver name and parsed as the root
            // element.
            driverDocNav.AppendChild(SOLTATROConstants.EmptyXMLItems["Driver#" + driverName]);
            return driverDoc;
        }
        #endregion

        #region Structures patch
        private void ApplyStructuresPatch()
        {
            List<KeyValuePair<string, string>> structuresDiff = diff.FindAll(x => Regex.IsMatch(x.Key, @"Structure\[Name='.*'\]"));

            Regex structureRegex = new Regex(@"Structure\[Name='([^']+)'\]");
            // Grouped like drivers, but structure edits go into the database document itself
            // rather than a separate file.
            var strucFamilies = structuresDiff.GroupBy(x => structureRegex.Match(x.Key).Value);

            foreach (var sf in strucFamilies)
                ApplySingleStructurePatch(sf.ToList());
        }

        private void ApplySingleStructurePatch(List<KeyValuePair<string, string>> diff)
        {
            Regex structureRegex = new Regex(@"Structure\[Name='([^']+)'\]");

            // As with drivers, the first entry gives the name and marks removal or creation.
            var structureName = structureRegex.Match(diff[0].Key).Groups[1].Value;
            var structureXPath = string.Format("Structure[Name='{0}']", structureName);

            if (IsStructureRemoved(diff))
            {
                RemoveStructureFromProject(structureName);
                // Returning here keeps the removed structure's other entries from being applied to
                // a node that was just deleted.
                return;
            }

            if (IsStructureAdded(diff))
            {
                // The Structure template is run through string.Format with the structure name as
                // its argument, and the creation entry is then dropped.
                AddStructureInProject(structureName);
                diff = diff.Skip(1).ToList();
            }

            currNav = nav.SelectSingleNode(string.Format("/RealTimeDB/StructureList/Structure[Name='{0}']", structureName));
            // Keys with a Member[n] index belong to members; the others are structure settings
            // resolved against the Structure node.
            var structureSettingsDiff = diff.FindAll(x => !Regex.IsMatch(x.Key, @"Member\[\d+\]"));
            ApplySettingsPatch(structureSettingsDiff, structureXPath);

            // Members are then resolved against MemberList by position, not by name.
            currNav = nav.SelectSingleNode(string.Format("/RealTimeDB/StructureList/Structure[Name='{0}']/MemberList", structureName));
            ApplyMembersPatch(diff.Except(structureSettingsDiff).ToList());
        }

        private bool IsStructureRemoved(List<KeyValuePair<string, string>> diff)
        {
            Regex structureRegex = new Regex(@"Structure\[Name='([^']+)'\]");

            var structureName = structureRegex.Match(diff[0].Key).Groups[1].Value;
            var structureXPath = string.Format("Structure[Name='{0}']", structureName);

            return diff.Count > 0
                && diff[0].Key.EndsWith(structureXPath)
                && diff[0].Value == null;
        }

        private void RemoveStructureFromProject(string structureName)
        {
            var structureNode = nav.SelectSingleNode(string.Format("/RealTimeDB/StructureList/Structure[Name='{0}']", structureName));
            if (structureNode != null)
                structureNode.DeleteSelf();
        }

        private bool IsStructureAdded(List<KeyValuePair<string, string>> diff)
        {
            Regex structureRegex = new Regex(@"Structure\[Name='([^']+)'\]");

            var structureName = structureRegex.Match(diff[0].Key).Groups[1].Value;
            var structureXPath = string.Format("Structure[Name='{0}']", structureName);

            return diff.Count > 0
                && diff[0].Key.EndsWith(structureXPath)
                && diff[0].Value == string.Empty;
        }

        private void AddStructureInProject(string structureName)
        {
            var structureNode = nav.SelectSingleNode(string.Format("/RealTimeDB/StructureList/Structure[Name='{0}']", structureName));
            if (structureNode != null)
                return;

            var structuresNode = nav.SelectSingleNode("/RealTimeDB/StructureList");
            structuresNode.AppendChild(string.Format(SOLTATROConstants.EmptyXMLItems["Structure"], structureName));
        }

        private void ApplyMembersPatch(List<KeyValuePair<string, string>> diff)
        {
            List<KeyValuePair<string, string>> membersDiff = diff.FindAll(x => Regex.IsMatch(x.Key, @"Member\[\d+\]"));

            Regex memberRegex = new Regex(@"Member\[\d+\]");
            // Groups follow the order in which each "Member[n]" first appears in the list, and
            // each index is handled once.
            var membersFamilies = membersDiff.GroupBy(x => memberRegex.Match(x.Key).Value);


            // ApplySingleMemberPatch moves currNav, so it is restored to MemberList before every
            // member group.
            var tmp = currNav;
            foreach (var mf in membersFamilies)
            {
                currNav = tmp;
                ApplySingleMemberPatch(mf.ToList());
            }

        }

        private void ApplySingleMemberPatch(List<KeyValuePair<string, string>> diff)
        {
            Regex memberRegex = new Regex(@"Member\[(\d+)\]");
            // XPath positions start at 1, so the member at key index n is selected as Member[n+1];
            // e.g. Member[0] in the key maps to the first Member node.
            var memberIndex = int.Parse(memberRegex.Match(diff[0].Key).Groups[1].Value);
            var memberXPath = string.Format("Member[{0}]", memberIndex);

            var beginCurrNav = currNav;
            var nextCurrNav = currNav.SelectSingleNode(string.Format("Member[{0}]", memberIndex + 1));
            // A key ending at the member itself marks removal or creation; other keys are settings
            // inside an existing member.
            if (diff[0].Key.EndsWith(memberXPath))
            {
                if (diff[0].Value == null)
                {
                    if (nextCurrNav != null)
                        nextCurrNav.DeleteRange(beginCurrNav.SelectSingleNode("Member[last()]"));
                    return;
                }
                if (diff[0].Value == string.Empty)
                {
                    if (nextCurrNav == null)
                    {
                        // The new member is appended at the end of the list, so it lands at the
                        // requested index only when all earlier indices already exist.
                        currNav.AppendChild(string.Format(SOLTATROConstants.EmptyXMLItems["Member"], ""));
                        // Member[last()] selects the node just appended, which becomes the context
                        // for its settings.
                        currNav = beginCurrNav.SelectSingleNode("Member[last()]");
                    }
                    else
                        currNav = nextCurrNav;
                    // The creation entry is dropped so only real settings reach
                    // ApplySettingsPatch.
                    diff = diff.Skip(1).ToList();
                }
            }
            else
            {
                currNav = nextCurrNav;
            }
            // The remaining keys are cut after "Member[n]/" to give each setting path.
            ApplySettingsPatch(diff, memberXPath);

        }

        #endregion

        #region Variables patch
        private void ApplyVariablesPatch()
        {
            // Variables sit directly under VariableList and use the plain "Variable" template; the
            // whole diff is passed and the item filter keeps only Variable[Name='...'] keys.
            currNav = nav.SelectSingleNode("/RealTimeDB/VariableList");
            ApplyItemsPatch(diff, "Variable");
        }
        
        #endregion

        #region Generic patch
        private void ApplyItemsPatch(List<KeyValuePair<string, string>> diff, string itemType, string itemSubtype = null)
        {
            List<KeyValuePair<string, string>> itemsDiff = diff.FindAll(x => Regex.IsMatch(x.Key, string.Format(@"{0}\[Name='.*'\]", itemType)));

            Regex itemRegex = new Regex(string.Format(@"{0}\[Name='([^']+)'\]", itemType));
            var itemsFamilies = itemsDiff.GroupBy(x => itemRegex.Match(x.Key).Value);

            // currNav is restored to the list node before each item, because ApplySingleItemPatch
            // moves it.
            var tmp = currNav;
            foreach (var it in itemsFamilies)
            {
                currNav = tmp;
                ApplySingleItemPatch(it.ToList(), itemType, itemSubtype);
            }
        }

        /// <summary>
        /// Handles one named item the way members are handled, except that removal deletes only
        /// that item.
        /// </summary>
        private void ApplySingleItemPatch(List<KeyValuePair<string, string>> diff, string itemType, string itemSubtype = null)
        {
            Regex itemRegex = new Regex(string.Format(@"{0}\[Name='([^']+)'\]", itemType));

            var itemName = itemRegex.Match(diff[0].Key).Groups[1].Value;
            var itemXPath = string.Format("{0}[Name='{1}']", itemType, itemName);

            // The item is looked up by name among currNav's children; a missing item is created on
            // a creation entry and ignored on a removal.
            var nextCurrNav = currNav.SelectSingleNode(itemXPath);
            if (diff[0].Key.EndsWith(itemXPath))
            {
                if (diff[0].Value == null)
                {
                    if (nextCurrNav != null)
                        nextCurrNav.DeleteSelf();
                    return;
                }
                if (diff[0].Value == string.Empty)
                {
                    if (nextCurrNav == null)
                    {
                        // The template key is the item type plus "#" and the subtype when given,
                        // e.g. "Station#D1" for a station of driver D1 or plain "Variable", and
                        // the template is formatted with the item name.
                        currNav.AppendChild(string.Format(SOLTATROConstants.EmptyXMLItems[itemType + (itemSubtype != null ? "#" + itemSubtype : "")], itemName));
                        // The appended node is selected again by name so the following settings
                        // are written inside it.
                        currNav = currNav.SelectSingleNode(itemXPath);
                    }
                    else
                        currNav = nextCurrNav;
                    diff = diff.Skip(1).ToList();
                }
            }
            else
            {
                currNav = nextCurrNav;
            }
            ApplySettingsPatch(diff, itemXPath);
        }

        private void ApplySettingsPatch(List<KeyValuePair<string, string>> diff, string itemXPath)
        {
            foreach (var p in diff)
            {
                // The setting name is the key text after the item path and one separator; e.g.
                // with itemXPath "Variable[Name='V1']", the key ".../Variable[Name='V1']/Type"
                // gives "Type".
                var name = p.Key.Substring(p.Key.IndexOf(itemXPath) + itemXPath.Length + 1);
                ApplySingleSettingPatch(name, p.Value);
            }
        }

        private void ApplySingleSettingPatch(string name, string value)
        {
            // A null value deletes the setting; any other value, including an empty string, is
            // written.
            if (value == null)
            {
                RemoveSetting(name);
            }
            else
            {
                // crea il tag con il valore specificato
                WriteSettingValue(name, value);
            }
        }

        /// <summary>
        /// Writes the value at a path relative to currNav, creating the element or attribute when
        /// it is missing.
        /// </summary>
        private void WriteSettingValue(string name, string value)
        {
            // prova a cercare il tag in questione
            var currSetting = currNav.SelectSingleNode(name);
            // An existing node, element or attribute, only has its value replaced.
            if (currSetting != null)
            {
                // se esiste basta settare il valore
                currSetting.SetValue(value);
            }
            else
            {
                // A missing setting whose name has no "/@" becomes a new child element holding the
                // value; with "/@", e.g. "Address/@Port", it splits into element "Address" and
                // attribute "Port".
                int attributeIndex = name.IndexOf("/@");
                // prova a cercare il tag in questione senza attributo
                if (attributeIndex == -1)
                {
                    // non è specificato un attributo...
                    currNav.AppendChildElement(string.Empty, name, string.Empty, value);
                }
                else
                {
                    //...invece si
                    var tagName = name.Substring(0, attributeIndex);
                    currSetting = currNav.SelectSingleNode(tagName);
                    if (currSetting == null)
                    {
                        // A missing parent element is created empty first and then selected again
                        // so the attribute can be attached.
                        currNav.AppendChild("<" + tagName + "/>");
                        currSetting = currNav.SelectSingleNode(tagName);
                    }
                    var attributeName = name.Substring(attributeIndex + 2);
                    // This is reached only when the attribute was absent, since an existing one
                    // would have matched the first SelectSingleNode.
                    currSetting.CreateAttribute("", attributeName, "", value);
                }
            }
        }

        private void RemoveSetting(string name)
        {
            // Removing a setting that is not present does nothing.
            var currSetting = currNav.SelectSingleNode(name);
            if (currSetting != null)
                currSetting.DeleteSelf();
        }
        #endregion
    }
}
