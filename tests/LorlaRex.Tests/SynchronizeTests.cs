using System.IO;
using System.Linq;
using Xunit;

namespace LorlaRex.Tests
{
    public class SynchronizeTests : StudioTest
    {
        [Fact]
        public void LocalAdditionsChangesAndRemovalsReachTheFiles()
        {
            var connector = LorlaRex.Instance.MakeProjectConnector(WriteProject());
            var codesys = new SOLTATRODriver("CoDeSys");
            codesys.Stations.Add(new SOLTATROStation("C1"));
            connector.Drivers.Add(codesys);
            connector.Drivers.Single(d => d.Name == "KEB").Stations.Add(new SOLTATROStation("S2"));
            var pump = new SOLTATROStructurePrototype("Pump");
            pump.Fields.Add(new SOLTATROStructureField("Flow", "Float"));
            connector.Structures.Add(pump);
            connector.Structures[0].Fields.Add(new SOLTATROStructureField("Current", "DWord"));
            connector.Variables.Single(v => v.Name == "Counter").Type = "Double";
            connector.Variables.Remove(connector.Variables.Single(v => v.Name == "Samples"));

            connector.Synchronize();

            Assert.Contains(LorlaRexICPMessage.SAVE_ALL_PROJECTS, Studio.Commands);
            var db = Load(RealTimeDBFile);
            Assert.NotNull(db.SelectSingleNode("/RealTimeDB/DriverList/Driver[Name='CoDeSys']/Name[@FileName='CoDeSys.dll']"));
            Assert.Equal("1200", Load(DriverFile("CoDeSys")).SelectSingleNode("//Station[Name='C1']/CoDeSysStationSettings/@Port").Value);
            Assert.Equal("9600", Load(DriverFile("KEB")).SelectSingleNode("//Station[Name='S2']/PortSettings/@BaudRate").Value);
            Assert.Equal("7", db.SelectSingleNode("//Structure[Name='Pump']/MemberList/Member[Name='Flow']/Name/@Type").Value);
            Assert.Equal(new[] { "Speed", "Torque", "Current" },
                db.SelectNodes("//Structure[Name='Motor']/MemberList/Member/Name").Cast<System.Xml.XmlNode>().Select(n => n.InnerText));
            Assert.Equal("8", db.SelectSingleNode("//Variable[Name='Counter']/Name/@Type").Value);
            Assert.Null(db.SelectSingleNode("//Variable[Name='Samples']"));
        }

        [Fact]
        public void TheStudioWinsWhereBothChangedTheSameThing()
        {
            var connector = LorlaRex.Instance.MakeProjectConnector(WriteProject());
            var keb = connector.Drivers[0];
            keb.Settings["GeneralSettings/@TimeOut"] = "3000";
            keb.Settings["GeneralSettings/@WaitTime"] = "10";
            connector.Variables.Single(v => v.Name == "Counter").Type = "Double";
            Edit(DriverFile("KEB"), doc => doc.SelectSingleNode("//GeneralSettings/@TimeOut").Value = "4000");
            Edit(RealTimeDBFile, db =>
            {
                var counter = db.SelectSingleNode("//Variable[Name='Counter']");
                counter.ParentNode.RemoveChild(counter);
            });

            connector.Synchronize();

            Assert.Equal("4000", keb.Settings["GeneralSettings/@TimeOut"]);
            Assert.Equal("10", keb.Settings["GeneralSettings/@WaitTime"]);
            Assert.DoesNotContain(connector.Variables, v => v.Name == "Counter");
            var settings = Load(DriverFile("KEB")).SelectSingleNode("//GeneralSettings");
            Assert.Equal("4000", settings.Attributes["TimeOut"].Value);
            Assert.Equal("10", settings.Attributes["WaitTime"].Value);
            Assert.Null(Load(RealTimeDBFile).SelectSingleNode("//Variable[Name='Counter']"));
        }
    }
}
