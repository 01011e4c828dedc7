using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace LorlaRex.Tests
{
    public class ConnectorTests : StudioTest
    {
        /// <summary>
        /// Runs once with a plain realtime DB file and once with the same XML gzipped.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MakeProjectConnectorReadsThePlainAndTheGzipRealTimeDB(bool gzip)
        {
            LorlaRex.Instance.MakeProjectConnector(WriteProject(gzip));
            LorlaRex.Instance.Update();

            var connector = LorlaRex.Instance.MakeProjectConnector(LorlaRex.Instance.ActiveProject);

            var driver = connector.Drivers.Single();
            Assert.Equal("KEB", driver.Name);
            // Settings are keyed by a path such as element/@attribute under the driver's settings;
            // the 2000 comes from KEBSettings.
            Assert.Equal("2000", driver.Settings["GeneralSettings/@TimeOut"]);
            var station = driver.Stations.Single(s => s.Name == "S1");
            Assert.Equal("1", station.Settings["KEBStationSettings/@ID"]);
            // S1's file has no PortSettings, yet 9600 is read, so this value comes from the KEB
            // template and not from the file.
            Assert.Equal("9600", station.Settings["PortSettings/@BaudRate"]);
            var motor = connector.Structures.Single();
            Assert.Equal("Motor", motor.Name);
            // Member Type 4 reads as Word and Type 7 as Float, in file order.
            Assert.Equal(new[] { "Speed Word", "Torque Float" }, motor.Fields.Select(f => f.Name + " " + f.Type));
            // Samples (Type 10, ElementType 7) reads as Float[10], and Motor1 (Type 11, StructType
            // Motor) reads as Motor.
            Assert.Equal(new[] { "Counter Word", "Samples Float[10]", "Motor1 Motor" },
                connector.Variables.Select(v => v.Name + " " + v.Type));
        }

        [Fact]
        public void MakeProjectConnectorRefusesAFolderWithoutProjectAndAWrongExtension()
        {
            // Both a folder with no project file and a file whose extension is not the project one
            // throw SOLTATROException.
            Assert.Throws<SOLTATROException>(() => LorlaRex.Instance.MakeProjectConnector(Folder));

            var wrong = Path.Combine(Folder, "plant.txt");
            File.WriteAllText(wrong, "<Project/>");
            Assert.Throws<SOLTATROException>(() => LorlaRex.Instance.MakeProjectConnector(wrong));
        }

        [Fact]
        public void DriversAndTheirStationsComeFromTheBuiltInTemplates()
        {
            // A driver made from its name alone gets its template's settings and no stations;
            // EnableCOMInterface differs between the two templates.
            var keb = new SOLTATRODriver("KEB");
            var codesys = new SOLTATRODriver("CoDeSys");
            Assert.Equal("false", keb.Settings["GeneralSettings/@EnableCOMInterface"]);
            Assert.Equal("true", codesys.Settings["GeneralSettings/@EnableCOMInterface"]);
            Assert.Empty(keb.Stations);

            // The baud rate set before the station joins KEB is kept after Add. The KEB template
            // fills the other keys (ID 0, KeepPortOpened true), and a key from the CoDeSys
            // template gives null rather than throwing.
            var station = new SOLTATROStation("S2");
            station.Settings["PortSettings/@BaudRate"] = "19200";
            keb.Stations.Add(station);

            Assert.Equal("S2", station.Name);
            Assert.Equal("true", station.Settings["KeepPortOpened"]);
            Assert.Equal("0", station.Settings["KEBStationSettings/@ID"]);
            Assert.Equal("19200", station.Settings["PortSettings/@BaudRate"]);
            Assert.Null(station.Settings["CoDeSysStationSettings/@Port"]);
        }

        [Theory]
        [InlineData("Word")]
        [InlineData("Float[10]")]
        [InlineData("Motor")]
        public void TypeRoundTrips(string type)
        {
            // Starts from Float[4] so that every case is a real change of type: to a plain type,
            // to an array of another length, or to a structure.
            var variable = new SOLTATROVariable("V1", "Float[4]", string.Empty);

            variable.Type = type;

            Assert.Equal(type, variable.Type);
        }

        [Fact]
        public void AddWritesTheVariableUnderTheNavigator()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<VariableList/>");

            // Add appends a Variable under the node the navigator points at. Float[10] is written
            // as Type 10 with ElementType 7, the same form as Samples in StudioTest.RealTimeDB,
            // and a new variable gets EnableTrace 0.
            new SOLTATROVariable("Samples", "Float[10]", string.Empty).Add(doc.CreateNavigator().SelectSingleNode("VariableList"));

            var name = doc.SelectSingleNode("/VariableList/Variable/Name");
            Assert.Equal("Samples", name.InnerText);
            Assert.Equal("10", name.Attributes["Type"].Value);
            Assert.Equal("7", name.Attributes["ElementType"].Value);
            Assert.Equal("0", doc.SelectSingleNode("/VariableList/Variable/EnableTrace").InnerText);
        }
    }
}
