/*
 * Tests Synchronize, which merges the connector's model with the project files in both directions.
 * Local additions, changes and removals reach the files, and structure members keep their order
 * past ten. Edits the studio saved reach the model while the files keep only element children, a
 * new element setting is written, and where both sides changed the same thing the file's version
 * wins. Each test writes the plant project, changes the model and/or the files, synchronizes, then
 * checks the model and files loaded again.
 */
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
            // Adds a new CoDeSys driver with station C1, and adds station S2 to the existing KEB
            // driver.
            var codesys = new SOLTATRODriver("CoDeSys");
            codesys.Stations.Add(new SOLTATROStation("C1"));
            connector.Drivers.Add(codesys);
            connector.Drivers.Single(d => d.Name == "KEB").Stations.Add(new SOLTATROStation("S2"));
            var pump = new SOLTATROStructurePrototype("Pump");
            pump.Fields.Add(new SOLTATROStructureField("Flow", "Float"));
            connector.Structures.Add(pump);
            // Appends Current after Speed and Torque in the existing Motor structure.
            connector.Structures[0].Fields.Add(new SOLTATROStructureField("Current", "DWord"));
            // Retypes Counter from Word to Double, which is written as Type 8.
            connector.Variables.Single(v => v.Name == "Counter").Type = "Double";
            connector.Variables.Remove(connector.Variables.Single(v => v.Name == "Samples"));
            connector.Variables.Add(new SOLTATROVariable("Tank-Level", "Word", string.Empty));

            connector.Synchronize();

            Assert.Contains(LorlaRexICPMessage.SAVE_ALL_PROJECTS, Studio.Commands);
            var db = Load(RealTimeDBFile);
            // The new driver's Name element gets FileName set to its name plus ".dll".
            Assert.NotNull(db.SelectSingleNode("/RealTimeDB/DriverList/Driver[Name='CoDeSys']/Name[@FileName='CoDeSys.dll']"));
            // Port 1200 for C1 and baud rate 9600 for S2 were never set, so they come from the
            // templates and are written into the driver files.
            Assert.Equal("1200", Load(DriverFile("CoDeSys")).SelectSingleNode("//Station[Name='C1']/CoDeSysStationSettings/@Port").Value);
            Assert.Equal("9600", Load(DriverFile("KEB")).SelectSingleNode("//Station[Name='S2']/PortSettings/@BaudRate").Value);
            Assert.Equal("7", db.SelectSingleNode("//Structure[Name='Pump']/MemberList/Member[Name='Flow']/Name/@Type").Value);
            Assert.Equal(new[] { "Speed", "Torque", "Current" },
                db.SelectNodes("//Structure[Name='Motor']/MemberList/Member/Name").Cast<System.Xml.XmlNode>().Select(n => n.InnerText));
            Assert.Equal("8", db.SelectSingleNode("//Variable[Name='Counter']/Name/@Type").Value);
            Assert.Null(db.SelectSingleNode("//Variable[Name='Samples']"));
            // Word is written as Type 4, and the hyphenated name is kept in both the file and the
            // model.
            Assert.Equal("4", db.SelectSingleNode("//Variable[Name='Tank-Level']/Name/@Type").Value);
            Assert.Contains(connector.Variables, v => v.Name == "Tank-Level");
        }

        [Fact]
        public void AStructureKeepsAllItsMembersInOrderPastTheTenth()
        {
            var path = WriteProject();
            var connector = LorlaRex.Instance.MakeProjectConnector(path);
            var big = new SOLTATROStructurePrototype("Big");
            for (int i = 1; i <= 12; i++)
            {
                // Odd numbers are Float and even numbers are Word, so F1 is Float and F2 is Word.
                big.Fields.Add(new SOLTATROStructureField("F" + i, i % 2 == 1 ? "Float" : "Word"));
            }
            connector.Structures.Add(big);
            connector.Synchronize();
            for (int i = 13; i <= 15; i++)
            {
                big.Fields.Add(new SOLTATROStructureField("F" + i, "Byte"));
            }

            // The second Synchronize adds F13 to F15 to a structure that is already in the file.
            connector.Synchronize();

            var names = Enumerable.Range(1, 15).Select(i => "F" + i).ToArray();
            Assert.Equal(names, connector.Structures.Single(s => s.Name == "Big").Fields.Select(f => f.Name));
            Assert.Equal(names, Load(RealTimeDBFile).SelectNodes("//Structure[Name='Big']/MemberList/Member/Name")
                .Cast<System.Xml.XmlNode>().Select(n => n.InnerText));
            // A new connector reads the saved file again, so the order also has to survive a
            // reload.
            Assert.Equal(names, LorlaRex.Instance.MakeProjectConnector(path).Structures.Single(s => s.Name == "Big").Fields.Select(f => f.Name));
        }

        [Fact]
        public void WhatTheStudioSavedReachesTheModelAndItsFilesStayClean()
        {
            var path = WriteProject();
            // A driver with no station template of its own.
            Edit(RealTimeDBFile, db => Append(db, "/RealTimeDB/DriverList", "<Driver><Name FileName=\"Modbus.dll\">Modbus</Name></Driver>"));
            // The Modbus driver file holds only station M1.
            File.WriteAllText(DriverFile("Modbus"), "<DriverSettings><StationList><Station><Name>M1</Name></Station></StationList></DriverSettings>");
            var connector = LorlaRex.Instance.MakeProjectConnector(path);
            // These edits come after the connector was made, so only Synchronize can bring in Ext
            // (Type 7), Motor's Current member, KEB's S9 and Modbus's M2.
            Edit(RealTimeDBFile, db =>
            {
                Append(db, "/RealTimeDB/VariableList", "<Variable><Name Type=\"7\">Ext</Name><EnableTrace>0</EnableTrace></Variable>");
                Append(db, "//Structure[Name='Motor']/MemberList", "<Member><Name Type=\"6\">Current</Name></Member>");
            });
            Edit(DriverFile("KEB"), doc =>
                Append(doc, "/DriverSettings/StationList", "<Station><Name>S9</Name><KEBStationSettings ID=\"9\"/></Station>"));
            Edit(DriverFile("Modbus"), doc => Append(doc, "/DriverSettings/StationList", "<Station><Name>M2</Name></Station>"));

            connector.Synchronize();

            // Type 7 reads as Float.
            Assert.Equal("Float", connector.Variables.Single(v => v.Name == "Ext").Type);
            Assert.Contains(connector.Drivers[0].Stations, s => s.Name == "S9");
            // Drivers[1] is Modbus, listed after KEB as in the file, and its stations keep the
            // file's order.
            Assert.Equal(new[] { "M1", "M2" }, connector.Drivers[1].Stations.Select(s => s.Name));
            Assert.Equal(new[] { "Speed", "Torque", "Current" }, connector.Structures[0].Fields.Select(f => f.Name));
            var saved = Load(RealTimeDBFile);
            // Because ChildNames also lists text nodes, these checks show the synchronized files
            // hold only element children in these lists.
            Assert.All(ChildNames(saved, "/RealTimeDB/VariableList"), n => Assert.Equal("Variable", n));
            Assert.All(ChildNames(saved, "//Structure[Name='Motor']/MemberList"), n => Assert.Equal("Member", n));
            Assert.All(ChildNames(Load(DriverFile("KEB")), "/DriverSettings/StationList"), n => Assert.Equal("Station", n));
        }

        [Fact]
        public void ANewElementSettingIsWrittenWithItsValue()
        {
            var connector = LorlaRex.Instance.MakeProjectConnector(WriteProject());
            // KeepPortOpened is an element key with no @. S1's file lacks that element, so
            // Synchronize has to create it with the text false.
            connector.Drivers[0].Stations[0].Settings["KeepPortOpened"] = "false";

            connector.Synchronize();

            Assert.Equal("false", Load(DriverFile("KEB")).SelectSingleNode("//Station[Name='S1']/KeepPortOpened").InnerText);
        }

        [Fact]
        public void TheStudioWinsWhereBothChangedTheSameThing()
        {
            var connector = LorlaRex.Instance.MakeProjectConnector(WriteProject());
            var keb = connector.Drivers[0];
            // TimeOut is changed here and in the file below, while WaitTime is changed only here.
            keb.Settings["GeneralSettings/@TimeOut"] = "3000";
            keb.Settings["GeneralSettings/@WaitTime"] = "10";
            // Counter is retyped here but deleted from the file below.
            connector.Variables.Single(v => v.Name == "Counter").Type = "Double";
            Edit(DriverFile("KEB"), doc => doc.SelectSingleNode("//GeneralSettings/@TimeOut").Value = "4000");
            Edit(RealTimeDBFile, db =>
            {
                var counter = db.SelectSingleNode("//Variable[Name='Counter']");
                counter.ParentNode.RemoveChild(counter);
            });

            connector.Synchronize();

            // The file's TimeOut of 4000 wins, the local-only WaitTime of 10 is kept, and Counter
            // is gone from both the model and the file despite the local change.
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
