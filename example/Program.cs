// The README's example: it plays the host's part, starting the studio stand-in, and then uses
// LorlaRex as a caller would on the folder given on the command line.
using System;
using System.IO;
using System.Linq;
using LorlaRex.Stubs;

namespace LorlaRex.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly one argument, the project folder, is accepted; with any other count the
            // usage line is printed and the exit code is 1.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono LorlaRex.Example.exe <project folder, lowercase>");
                return 1;
            }
            SOLTATROStudioStandIn.Start();

            // GetFullPath makes a relative argument absolute. CreateDirectory creates the folder
            // if it is missing and leaves an existing one as it is.
            var folder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(folder);
            if (!LorlaRex.Instance.CheckIsReady(3))
            {
                Console.WriteLine("The studio is not ready");
                return 1;
            }

            var projectFile = LorlaRex.Instance.NewProject("Empty", "demo", folder, "Win32", 800, 600, "");
            var connector = LorlaRex.Instance.MakeProjectConnector(projectFile);

            // These edits only change the connector's model in memory. They reach the project
            // files when Synchronize runs below.
            var driver = new SOLTATRODriver("KEB");
            driver.Stations.Add(new SOLTATROStation("S1"));
            connector.Drivers.Add(driver);
            var structure = new SOLTATROStructurePrototype("Motor");
            structure.Fields.Add(new SOLTATROStructureField("Speed", "Float"));
            connector.Structures.Add(structure);
            connector.Variables.Add(new SOLTATROVariable("Counter", "Word", string.Empty));
            connector.Variables.Add(new SOLTATROVariable("Samples", "Float[10]", string.Empty));
            // The type "Motor" names the structure added above, so a variable can be typed by a
            // structure's name.
            connector.Variables.Add(new SOLTATROVariable("Motor1", "Motor", string.Empty));
            connector.Synchronize();

            LorlaRex.Instance.Update();
            foreach (var project in LorlaRex.Instance.LoadedProjects)
                Console.WriteLine("Loaded project: {0} ({1})", project.Title, project.Path);
            Console.WriteLine("Active project: {0}", LorlaRex.Instance.ActiveProject.Title);
            foreach (var d in connector.Drivers)
                Console.WriteLine("Driver {0}: stations {1}", d.Name, string.Join(", ", d.Stations.Select(s => s.Name)));
            foreach (var s in connector.Structures)
                Console.WriteLine("Structure {0}: {1}", s.Name, string.Join(", ", s.Fields.Select(f => f.Name + " " + f.Type)));
            foreach (var v in connector.Variables)
                Console.WriteLine("Variable {0}: {1}", v.Name, v.Type);
            // Prints the realtime DB file after Synchronize, showing how the driver, structure and
            // variables were written.
            Console.WriteLine(File.ReadAllText(SOLTATROProjectPath.GetProjectRealTimeDBFilename(projectFile)));

            // Sends the studio the symbols file path together with this driver's name.
            driver.StartImport(Path.Combine(folder, "symbols.xml"));
            connector.CloseProject();
            return 0;
        }
    }
}
