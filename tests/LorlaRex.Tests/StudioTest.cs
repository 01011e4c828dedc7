using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using LorlaRex.Stubs;
using Xunit;

namespace LorlaRex.Tests
{
    /// <summary>
    /// xUnit runs the test classes of one collection one after another. This empty class only gives
    /// the Studio collection its definition.
    /// </summary>
    [CollectionDefinition("Studio")]
    public class StudioCollection
    {
    }

    /// <summary>
    /// Starts the studio stand-in before LorlaRex.Instance is touched, and writes a project as the
    /// studio saves it: driver KEB with station S1, structure Motor with two members, variables
    /// Counter (Word), Samples (Float[10]) and Motor1 (Motor).
    /// </summary>
    [Collection("Studio")]
    public abstract class StudioTest : IDisposable
    {
        /// <summary>
        /// The Type codes here are the ones the connector tests read back: 4 as Word, 7 as Float,
        /// 10 with ElementType 7 as Float[10], and 11 with StructType Motor as the Motor structure.
        /// </summary>
        protected const string RealTimeDB =
            "<RealTimeDB>" +
            "<DriverList><Driver><Name FileName=\"KEB.dll\">KEB</Name></Driver></DriverList>" +
            "<StructureList><Structure><Name Description=\"\">Motor</Name><MemberList>" +
            "<Member><Name Type=\"4\">Speed</Name></Member><Member><Name Type=\"7\">Torque</Name></Member>" +
            "</MemberList></Structure></StructureList>" +
            "<VariableList>" +
            "<Variable><Name Type=\"4\" Bit=\"0\">Counter</Name><EnableTrace DurationDays=\"65535\">0</EnableTrace></Variable>" +
            "<Variable><Name Type=\"10\" ElementType=\"7\" Bit=\"10\">Samples</Name></Variable>" +
            "<Variable><Name Type=\"11\" StructType=\"Motor\" Bit=\"0\">Motor1</Name></Variable>" +
            "</VariableList></RealTimeDB>";

        /// <summary>
        /// Holds only TimeOut, WaitTime and S1's ID. Other keys, such as S1's baud rate, are read
        /// from the KEB template.
        /// </summary>
        protected const string KEBSettings =
            "<DriverSettings><GeneralSettings WaitTime=\"0\" TimeOut=\"2000\"/><JobList/>" +
            "<StationList><Station><Name>S1</Name><KEBStationSettings ID=\"1\"/></Station></StationList>" +
            "</DriverSettings>";

        protected readonly SOLTATROStudioStandIn Studio = SOLTATROStudioStandIn.Start();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder named by a
        /// new GUID.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "lorlarex-" + Guid.NewGuid().ToString("N"));

        protected StudioTest()
        {
            // Creates Folder and the resources/plant folder under it. This is needed because
            // File.WriteAllText in WriteProject does not create missing folders for DriverFile.
            Directory.CreateDirectory(Path.Combine(Folder, "resources", "plant"));
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        protected string ProjectFile
        {
            get { return Path.Combine(Folder, "plant.hmiprj"); }
        }

        protected string RealTimeDBFile
        {
            get { return Path.Combine(Folder, "plant.hmirealtimedb"); }
        }

        /// <summary>
        /// For example, DriverFile("KEB") gives Folder/resources/plant/KEB.drvsettings.
        /// </summary>
        protected string DriverFile(string driver)
        {
            return Path.Combine(Folder, "resources", "plant", driver + ".drvsettings");
        }

        /// <summary>
        /// Writes the project file, the KEB settings and the realtime DB, then returns the project
        /// file path.
        /// </summary>
        protected string WriteProject(bool gzip = false)
        {
            File.WriteAllText(ProjectFile, "<Project><Title>plant</Title></Project>");
            File.WriteAllText(DriverFile("KEB"), KEBSettings);
            if (gzip)
            {
                // Disposing the writer flushes it and closes the GZipStream, which finishes the
                // compressed data. Without that, the file would be cut short.
                using (var file = File.Create(RealTimeDBFile))
                using (var writer = new StreamWriter(new GZipStream(file, CompressionMode.Compress)))
                {
                    writer.Write(RealTimeDB);
                }
            }
            else
            {
                File.WriteAllText(RealTimeDBFile, RealTimeDB);
            }
            return ProjectFile;
        }

        /// <summary>
        /// Changes a saved file as the studio would, between two synchronizations.
        /// </summary>
        protected static void Edit(string file, Action<XmlDocument> edit)
        {
            // Loads the file, applies the change and saves it back to the same path.
            var doc = new XmlDocument();
            doc.Load(file);
            edit(doc);
            doc.Save(file);
        }

        protected static void Append(XmlDocument doc, string parentXPath, string xml)
        {
            // The xml text is parsed as a fragment and added as the last child of the first node
            // matching parentXPath. A path that matches nothing gives null and a
            // NullReferenceException.
            doc.SelectSingleNode(parentXPath).CreateNavigator().AppendChild(xml);
        }

        protected static XmlDocument Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return doc;
        }

        protected static string[] ChildNames(XmlDocument doc, string xpath)
        {
            // Text and whitespace children are listed too (as #text), which lets tests check that
            // a list holds only the expected elements.
            return doc.SelectSingleNode(xpath).ChildNodes.Cast<XmlNode>().Select(n => n.Name).ToArray();
        }
    }
}
