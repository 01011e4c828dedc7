// Stand-in for the SOLTATRO HMI studio: not the real program, only the side of it that LorlaRex
// talks to (its mutexes, its memory maps and its "LorlaRex" window), run in the caller's process
// so that the library's jobs can run where the studio can't be had.
namespace LorlaRex.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.MemoryMappedFiles;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    public class SOLTATROStudioStandIn
    {
        public class Project
        {
            public string Title;
            public string Path;
            public bool IsActive;
        }

        private delegate IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr CreateStandInWindow(string className, WindowProc proc);

        [DllImport("user32.dll")]
        private static extern uint RegisterWindowMessage(string name);

        private static SOLTATROStudioStandIn running;

        private readonly List<Mutex> mutexes = new List<Mutex>();
        private readonly MemoryMappedFile projectsInfo;
        private readonly WindowProc windowProc;
        private readonly uint ipcMessage;

        private SOLTATROStudioStandIn()
        {
            Projects = new List<Project>();
            Commands = new List<LorlaRexICPMessage>();
            mutexes.Add(new Mutex(false, "Local\\SOLTATROProjectsConnectorMutex"));
            mutexes.Add(new Mutex(false, "Local\\SOLTATROStudioReady"));
            projectsInfo = MemoryMappedFile.CreateNew("Local\\ProjectsInfoPHMIMMF", 8192);
            ipcMessage = RegisterWindowMessage("SOLTATROProjectsConnectorIPCMessage");
            windowProc = OnMessage;
            CreateStandInWindow("LorlaRex", windowProc);
        }

        /// <summary>
        /// Starts the studio once per process; later calls return the one already running.
        /// </summary>
        public static SOLTATROStudioStandIn Start()
        {
            if (running == null)
                running = new SOLTATROStudioStandIn();
            return running;
        }

        public List<Project> Projects { get; private set; }

        /// <summary>
        /// Every command received, in order.
        /// </summary>
        public List<LorlaRexICPMessage> Commands { get; private set; }

        public string LastImportPath { get; private set; }

        public string LastImportDriver { get; private set; }

        private IntPtr OnMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg != ipcMessage)
                return IntPtr.Zero;

            var command = (LorlaRexICPMessage)wParam.ToInt64();
            Commands.Add(command);
            switch (command)
            {
                case LorlaRexICPMessage.REFRESH_PROJECT_INFO:
                    var info = new XElement("ProjectsInfo", Projects.Select(p => new XElement("Project",
                        new XAttribute("IsActive", p.IsActive ? 1 : 0),
                        new XElement("ProjectTitle", p.Title),
                        new XElement("PathProject", p.Path))));
                    Write(projectsInfo, info.ToString());
                    break;
                case LorlaRexICPMessage.OPEN_PROJECT:
                    var openPath = ReadRequest()["Path"].InnerText;
                    Activate(Path.GetFileNameWithoutExtension(openPath.TrimEnd('/', '\\')), openPath);
                    break;
                case LorlaRexICPMessage.CREATE_NEW_PROJECT:
                    CreateProject();
                    break;
                case LorlaRexICPMessage.START_IMPORT:
                    var import = ReadRequest();
                    LastImportPath = import["Path"].InnerText;
                    LastImportDriver = import["Driver"].InnerText;
                    break;
                case LorlaRexICPMessage.CLOSE_PROJECT:
                    Projects.RemoveAll(p => p.IsActive);
                    break;
            }
            // SAVE_ALL_PROJECTS: the stand-in holds no unsaved edits, so there is nothing to write.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Writes the new project's files as the request asks (the license is only kept in the
        /// project file) and answers with the project file's path.
        /// </summary>
        private void CreateProject()
        {
            var request = ReadRequest();
            var title = request["Title"].InnerText;
            var folder = request["Path"].InnerText;
            var projectFile = Path.Combine(folder, title + ".hmiprj");

            Directory.CreateDirectory(Path.Combine(folder, "resources", title));
            request.OwnerDocument.Save(projectFile);
            File.WriteAllText(Path.Combine(folder, title + ".hmirealtimedb"),
                "<RealTimeDB><DriverList/><StructureList/><VariableList/></RealTimeDB>");

            using (var mmf = MemoryMappedFile.OpenExisting("Local\\NewProjectInfoPHMIMMF"))
            {
                Write(mmf, projectFile);
            }
            Activate(title, projectFile);
        }

        private void Activate(string title, string path)
        {
            Projects.RemoveAll(p => p.Path == path);
            Projects.ForEach(p => p.IsActive = false);
            Projects.Add(new Project { Title = title, Path = path, IsActive = true });
        }

        private static XmlElement ReadRequest()
        {
            using (var mmf = MemoryMappedFile.OpenExisting("Local\\NewProjectInfoPHMIMMF"))
            using (var reader = new StreamReader(mmf.CreateViewStream()))
            {
                var doc = new XmlDocument();
                doc.LoadXml(reader.ReadToEnd().TrimEnd('\0'));
                return doc.DocumentElement;
            }
        }

        private static void Write(MemoryMappedFile mmf, string text)
        {
            using (var view = mmf.CreateViewAccessor())
            {
                var bytes = new byte[view.Capacity];
                Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
                view.WriteArray(0, bytes, 0, bytes.Length);
            }
        }
    }
}
