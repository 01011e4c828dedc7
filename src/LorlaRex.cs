/*
 * Drives a running studio process from another process. Most operations lock a session-wide named
 * mutex, find the studio window, write an XML request into a shared memory mapping when they have
 * one, and send a registered window message whose wParam selects the command. SendMessage blocks
 * until the studio has handled the message, so the code can read the studio's answer from shared
 * memory right after the call. Project listings come back through a separate mapping and are
 * parsed into SOLTATROProjectInfo entries, held in a list that Update rebuilds. CheckIsReady can
 * be polled first, to wait until the studio signals readiness through another named mutex.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Xml;
using System.Xml.XPath;
using System.Threading;

namespace LorlaRex
{
    /// <summary>
    /// Singleton that talks to the running studio. Every request is a registered window message
    /// sent to the studio's "LorlaRex" window. Any payload goes through a named shared-memory
    /// mapping, so wParam carries the command code and lParam is always 0.
    /// </summary>
    public sealed class LorlaRex
    {
        /// <summary>
        /// Set by the type's static initialization, so the constructor's round trip to the studio
        /// has run before Instance first returns; a failure there is only printed, and the instance
        /// is still usable with an empty list.
        /// </summary>
        private static readonly LorlaRex instance = new LorlaRex();

        /// <summary>
        /// Filled only by ReadMemoryMappedFile, which appends, so callers of the loader must start
        /// from an empty list or entries are duplicated.
        /// </summary>
        private List<SOLTATROProjectInfo> loadedProjects;

        /// <summary>
        /// The same string yields the same message id in every process, which is how client and
        /// studio agree on the message; a result of 0 means registration failed.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint RegisterWindowMessage(string lpString);
     
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
      
        /// <summary>
        /// Synchronous: it returns only after the target window procedure has processed the
        /// message, which is what lets callers read replies from shared memory straight afterwards.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        #region Public Methods

        private LorlaRex()
        {
            loadedProjects = new List<SOLTATROProjectInfo>();
            try
            {
                // The lookup throws, for example when the studio has not created its connector
                // mutex yet, and the catch keeps the singleton constructible in that case.
                LoadProjectsInfoFromSOLTATRO();
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public static LorlaRex Instance
        {
            get
            {
                return instance;
            }
        }

        public SOLTATROProjectInfo ActiveProject
        {
            get
            {
                try
                {
                    // First throws when no entry is active or the list is empty, and the catch
                    // turns that into null; with several active entries the earliest one read
                    // wins.
                    return LoadedProjects.First(x => x.IsActive);
                }
                catch
                {
                    return null;
                }
            }
        }

        public IList<SOLTATROProjectInfo> LoadedProjects
        {
            get
            {
                // Returns the live list, not a copy, so a later Update clears and refills the same
                // object callers already hold.
                return loadedProjects;
            }
        }

        public void Update()
        {
            try
            {
                // If the reload then throws, the list stays empty or holds only the entries parsed
                // before the failure.
                LoadedProjects.Clear();
                LoadProjectsInfoFromSOLTATRO();
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
            
        public SOLTATROProjectConnector MakeProjectConnector(SOLTATROProjectInfo projectInfo)
        {
            // projectInfo must not be null; only its Path is used.
            return MakeProjectConnector(projectInfo.Path);
        }

        public SOLTATROProjectConnector MakeProjectConnector(String projectPath)
        {
            // The connector is built before the studio is asked to open the path, and OpenProject
            // returns silently when the message id or window is missing, so a connector comes back
            // even then.
            SOLTATROProjectConnector projectConnector = new SOLTATROProjectConnector(projectPath);
            OpenProject(projectPath);
            
            return projectConnector;
        }

        public String NewProject(String wizardID, String projectName,  String projectDirectory, String platformID, Int32 screenResolution_X, Int32 screenResolution_Y, String license)
        {

            // Opened outside the try, so if the studio has not created this mutex the exception
            // reaches the caller instead of being caught here.
            Mutex soltatroProjectsConnectorMutex = Mutex.OpenExisting("Local\\SOLTATROProjectsConnectorMutex");

            String returnValue = null;

            try
            {
                // Held for the whole exchange, so other calls that take the same mutex cannot
                // overwrite the shared request mapping between writing the request and reading the
                // reply.
                soltatroProjectsConnectorMutex.WaitOne();
                
                //Register IPC
                uint WM_PHMICOMMAND = RegisterWindowMessage("SOLTATROProjectsConnectorIPCMessage");
                // Each early return still runs the finally block, which releases the mutex taken
                // above, and the method then yields null.
                if (WM_PHMICOMMAND == 0)
                {
                    return returnValue;
                }

                //Find IPC Window
                IntPtr hWnd = FindWindow("LorlaRex", String.Empty);
                if (hWnd == IntPtr.Zero)
                {
                    return returnValue;
                }

                //create project XML
                XmlDocument doc = new XmlDocument();

                //(1) the xml declaration is recommended, but not mandatory
                XmlDeclaration xmldecl;
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);

                //(2) string.Empty makes cleaner code
                XmlElement root = doc.DocumentElement;
                // Project is the single root; its children follow in the order Title, Path,
                // Wizard, Platform, ScreenResolutionWidth, ScreenResolutionHeight, License. Text
                // nodes are escaped on save, so a name such as A&B is written as A&amp;B.
                XmlElement project = doc.CreateElement(string.Empty, "Project", string.Empty);
                doc.AppendChild(project);

                XmlElement projectTitle = doc.CreateElement(string.Empty, "Title", string.Empty);
                XmlText projectTitleText = doc.CreateTextNode(projectName);
                projectTitle.AppendChild(projectTitleText);
                project.AppendChild(projectTitle);

                XmlElement projectPath = doc.CreateElement(string.Empty, "Path", string.Empty);
                XmlText projectPathText = doc.CreateTextNode(projectDirectory);
                projectPath.AppendChild(projectPathText);
                project.AppendChild(projectPath);                    

                XmlElement wizardId = doc.CreateElement(string.Empty, "Wizard", string.Empty);
                XmlText wizardIdText = doc.CreateTextNode(wizardID);
                wizardId.AppendChild(wizardIdText);
                project.AppendChild(wizardId);

                XmlElement platformId = doc.CreateElement(string.Empty, "Platform", string.Empty);
                XmlText platformIdText = doc.CreateTextNode(platformID);
                platformId.AppendChild(platformIdText);
                project.AppendChild(platformId);

                XmlElement screenResX = doc.CreateElement(string.Empty, "ScreenResolutionWidth", string.Empty);
                // Example: a width of 1280 becomes the text 1280; the height below is written the
                // same way.
                XmlText screenResXText = doc.CreateTextNode(screenResolution_X.ToString());
                screenResX.AppendChild(screenResXText);
                project.AppendChild(screenResX);

                XmlElement screenResY = doc.CreateElement(string.Empty, "ScreenResolutionHeight", string.Empty);
                XmlText screenResYText = doc.CreateTextNode(screenResolution_Y.ToString());
                screenResY.AppendChild(screenResYText);
                project.AppendChild(screenResY);

                XmlElement licenseFile = doc.CreateElement(string.Empty, "License", string.Empty);
                XmlText licenseFileText  = doc.CreateTextNode(license);
                licenseFile.AppendChild(licenseFileText);
                project.AppendChild(licenseFile);

                //Write project XML in MemoryMappedFile "Local\NewProjectInfoPHMIMMF"
                using (MemoryMappedFile mmf = MemoryMappedFile.CreateOrOpen("Local\\NewProjectInfoPHMIMMF", 8192))
                {
                    // The mapping is 8192 bytes and serves the create, open and import requests
                    // alike; a serialized document longer than that cannot be written, because a
                    // view stream cannot grow past its capacity.
                    using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor())
                    {
                        // explicitly clear memory because it's not guaranteed by MMF
                        for (Int32 i = 0; i < accessor.Capacity; ++i)
                        {
                            // Zeroing first makes every byte after the XML a NUL, which the
                            // read-back strips with TrimEnd; without it, the tail of an earlier,
                            // longer request would be read back as part of the reply.
                            accessor.Write(i, (byte)0);
                        }

                        using (MemoryMappedViewStream stream = mmf.CreateViewStream())
                        {
                            using (StreamWriter writer = new StreamWriter(stream))
                            {
                                doc.Save(writer);
                                // The studio handles the command before SendMessage returns, so
                                // when the read below starts the mapping holds whatever the studio
                                // left there as its reply.
                                SendMessage(hWnd, WM_PHMICOMMAND, new IntPtr((int)LorlaRexICPMessage.CREATE_NEW_PROJECT), new IntPtr(0));

                                //Read MemoryMappedFile "Local\NewProjectInfoPHMIMMF"
                                using (MemoryMappedViewStream readStream = mmf.CreateViewStream())
                                {
                                    using (StreamReader reader = new StreamReader(readStream))
                                    {
                                        returnValue = reader.ReadToEnd();
                                        // ReadToEnd returns the whole view, padding included, so
                                        // trailing NULs and newlines are trimmed; a reply made
                                        // only of those becomes an empty string and then null.
                                        returnValue = returnValue.TrimEnd('\0', '\n');
                                        if(returnValue == String.Empty)
                                        {
                                            returnValue = null;
                                        }                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Release and close run on every path after the wait, including the early returns
                // that yield null.
                if(soltatroProjectsConnectorMutex != null)               
                {
                    soltatroProjectsConnectorMutex.ReleaseMutex();
                    soltatroProjectsConnectorMutex.Close();
                }
            }

            return returnValue;
        }

        #endregion

        #region Internal Methods
       
        /// <summary>
        /// Same locking, lookup and mapping steps as NewProject, with a Project document that holds
        /// only a Path element.
        /// </summary>
        private void OpenProject(String projectPath)
        {
            Mutex soltatroProjectsConnectorMutex = Mutex.OpenExisting("Local\\SOLTATROProjectsConnectorMutex");

            try
            {
                soltatroProjectsConnectorMutex.WaitOne();

                //Register IPC
                uint WM_PHMICOMMAND = RegisterWindowMessage("SOLTATROProjectsConnectorIPCMessage");
                if (WM_PHMICOMMAND == 0)
                {
                    return;
                }

                //Find IPC Window
                IntPtr hWnd = FindWindow("LorlaRex", String.Empty);
                if (hWnd == IntPtr.Zero)
                {
                    return;
                }

                //create project XML
                XmlDocument doc = new XmlDocument();

                //(1) the xml declaration is recommended, but not mandatory
                XmlDeclaration xmldecl;
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);

                //(2) string.Empty makes cleaner code
                XmlElement root = doc.DocumentElement;
                XmlElement project = doc.CreateElement(string.Empty, "Project", string.Empty);
                doc.AppendChild(project);

                XmlElement projectPathElement = doc.CreateElement(string.Empty, "Path", string.Empty);
                XmlText projectPathText = doc.CreateTextNode(projectPath);
                projectPathElement.AppendChild(projectPathText);
                project.AppendChild(projectPathElement);
                
                //Write project XML in MemoryMappedFile "Local\NewProjectInfoPHMIMMF"
                using (MemoryMappedFile mmf = MemoryMappedFile.CreateOrOpen("Local\\NewProjectInfoPHMIMMF", 8192))
                {
                    using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor())
                    {
                        // explicitly clear memory because it's not guaranteed by MMF
                        for (Int32 i = 0; i < accessor.Capacity; ++i)
                        {
                            accessor.Write(i, (byte)0);
                        }

                        using (MemoryMappedViewStream stream = mmf.CreateViewStream())
                        {
                            using (StreamWriter writer = new StreamWriter(stream))
                            {
                                doc.Save(writer);
                                // Nothing is read back afterwards, so the caller learns neither
                                // success nor failure from the studio.
                                SendMessage(hWnd, WM_PHMICOMMAND, new IntPtr((int)LorlaRexICPMessage.OPEN_PROJECT), new IntPtr(0));
                            }
                        }
                    }
                }
            }
            finally
            {
                if (soltatroProjectsConnectorMutex != null)
                {
                    soltatroProjectsConnectorMutex.ReleaseMutex();
                    soltatroProjectsConnectorMutex.Close();
                }
            }
        }

        /// <summary>
        /// Reuses the new-project mapping: the Path element carries the symbol configuration file
        /// rather than a project directory, and Driver carries driver.Name, so driver must not be
        /// null.
        /// </summary>
        public void StartImport(SOLTATRODriver driver, String symbolConfigFile)
        {
            Mutex soltatroProjectsConnectorMutex = Mutex.OpenExisting("Local\\SOLTATROProjectsConnectorMutex");

            try
            {
                soltatroProjectsConnectorMutex.WaitOne();

                //Register IPC
                uint WM_PHMICOMMAND = RegisterWindowMessage("SOLTATROProjectsConnectorIPCMessage");
                if (WM_PHMICOMMAND == 0)
                {
                    return;
                }

                //Find IPC Window
                IntPtr hWnd = FindWindow("LorlaRex", String.Empty);
                if (hWnd == IntPtr.Zero)
                {
                    return;
                }

                //create import project XML
                XmlDocument doc = new XmlDocument();

                //(1) the xml declaration is recommended, but not mandatory
                XmlDeclaration xmldecl;
                xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);

                //(2) string.Empty makes cleaner code
                XmlElement root = doc.DocumentElement;
                XmlElement project = doc.CreateElement(string.Empty, "Project", string.Empty);
                doc.AppendChild(project);

                XmlElement projectPath = doc.CreateElement(string.Empty, "Path", string.Empty);
                XmlText projectPathText = doc.CreateTextNode(symbolConfigFile);
                projectPath.AppendChild(projectPathText);
                project.AppendChild(projectPath);

                XmlElement projectDriver = doc.CreateElement(string.Empty, "Driver", string.Empty);
                XmlText projectDriverText = doc.CreateTextNode(driver.Name);
                projectDriver.AppendChild(projectDriverText);
                project.AppendChild(projectDriver);

                //Write project XML in MemoryMappedFile "Local\NewProjectInfoPHMIMMF"
                using (MemoryMappedFile mmf = MemoryMappedFile.CreateOrOpen("Local\\NewProjectInfoPHMIMMF", 8192))
                {
                    using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor())
                    {
                        // explicitly clear memory because it's not guaranteed by MMF
                        for (Int32 i = 0; i < accessor.Capacity; ++i)
                        {
                            accessor.Write(i, (byte)0);
                        }

                        using (MemoryMappedViewStream stream = mmf.CreateViewStream())
                        {
                            using (StreamWriter writer = new StreamWriter(stream))
                            {
                                doc.Save(writer);
                                SendMessage(hWnd, WM_PHMICOMMAND, new IntPtr((int)LorlaRexICPMessage.START_IMPORT), new IntPtr(0));
                            }
                        }
                    }
                }
            }
            finally
            {
                if (soltatroProjectsConnectorMutex != null)
                {
                    soltatroProjectsConnectorMutex.ReleaseMutex();
                    soltatroProjectsConnectorMutex.Close();
                }
            }
        }

        /// <summary>
        /// Polls once a second for the studio's readiness mutex, which is opened only to test that
        /// it exists and is never waited on. Example: waitSeconds 3 gives at most three attempts
        /// and about three seconds of sleep when the mutex never appears; waitSeconds 0 or less
        /// returns false without trying.
        /// </summary>
        public bool CheckIsReady(Int32 waitSeconds)
        {
            bool ret = false;

            Mutex mutex = null;

            Int32 timeCounter = 0;

            while(timeCounter < waitSeconds)
            {
                // try to open the mutex
                try
                {
                    mutex = Mutex.OpenExisting("Local\\SOLTATROStudioReady");
                    ret = true;
                    break;
                }
                catch (Exception)
                {
                    // failed to open the mutex
                }

                timeCounter++;
                // The sleep also follows the last failed attempt, so a full timeout lasts about
                // waitSeconds seconds.
                Thread.Sleep(1000);
            }

            if (mutex != null)
            {
                // mutex is non-null only after a successful open, so this closes the handle used
                // for the existence test.
                mutex.Close();
            }

            return ret;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Called with the list already empty, by the constructor or after Update clears it,
        /// because ReadMemoryMappedFile only appends.
        /// </summary>
        private void LoadProjectsInfoFromSOLTATRO()
        {
            Mutex soltatroProjectsConnectorMutex = Mutex.OpenExisting("Local\\SOLTATROProjectsConnectorMutex");

            try
            { 
                soltatroProjectsConnectorMutex.WaitOne();
                //Register IPC
                uint WM_PHMICOMMAND = RegisterWindowMessage("SOLTATROProjectsConnectorIPCMessage");
                if (WM_PHMICOMMAND == 0)
                {
                    return;
                }

                //Find IPC Window
                IntPtr hWnd = FindWindow("LorlaRex", String.Empty);
                // When the window is missing the list is left untouched; otherwise the refresh is
                // sent and the reply mapping is read while the mutex is still held, so no other
                // call taking it can interleave.
                if (hWnd == IntPtr.Zero)
                {
                    return;
                }

                //Ask for the projects info
                SendMessage(hWnd, WM_PHMICOMMAND, new IntPtr((int)LorlaRexICPMessage.REFRESH_PROJECT_INFO), new IntPtr(0));

                //Read MemoryMappedFile "Local\ProjectsInfoPHMIMMF"    
                ReadMemoryMappedFile();
            }
            finally
            {
                if (soltatroProjectsConnectorMutex != null)
                {
                    soltatroProjectsConnectorMutex.ReleaseMutex();
                    soltatroProjectsConnectorMutex.Close();
                }
            }
        }

        /// <summary>
        /// The studio must have created the mapping named ProjectsInfoPHMIMMF; OpenExisting throws
        /// otherwise.
        /// </summary>
        private void ReadMemoryMappedFile()
        {
            String xmlString;

            using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting("Local\\ProjectsInfoPHMIMMF"))
            {
                using (MemoryMappedViewStream stream = mmf.CreateViewStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        xmlString = reader.ReadToEnd();
                        // The padding after the document comes back as NUL characters, which are
                        // trimmed before parsing.
                        xmlString = xmlString.TrimEnd('\0', '\n');
                    }
                }
            }

            var stringReader = new StringReader(xmlString);
            // DTDs are rejected and no external resources are resolved while the reply is parsed.
            var xPathDocument = new XPathDocument(XmlReader.Create(stringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
            var xPathNavigator = xPathDocument.CreateNavigator();
            var nodeIter = xPathNavigator.Select(@"/ProjectsInfo/Project");
            while (nodeIter.MoveNext())
            {
                // Each Project node needs ProjectTitle and PathProject children and an integer
                // IsActive attribute; a missing node makes SelectSingleNode return null and fails
                // on Value, and a non-integer throws from int.Parse. Example: IsActive values 1
                // and 2 count as active, 0 does not.
                loadedProjects.Add(new SOLTATROProjectInfo(nodeIter.Current.SelectSingleNode(@"ProjectTitle").Value, nodeIter.Current.SelectSingleNode(@"PathProject").Value, int.Parse(nodeIter.Current.SelectSingleNode(@"@IsActive").Value) != 0));
            }   
        }

        /// <summary>
        /// Command 1 carries no payload, so only the message is sent. The call does nothing when
        /// the studio window is not found.
        /// </summary>
        internal void SaveAllProjectsInSOLTATRO()
        {
            //Find IPC Window
            IntPtr hWnd = FindWindow("LorlaRex", String.Empty);
            if (hWnd != IntPtr.Zero)
            {
                //Register IPC
                uint WM_PHMICOMMAND = RegisterWindowMessage("SOLTATROProjectsConnectorIPCMessage");
                // No connector mutex is taken here, unlike the commands that use the shared
                // mapping.
                SendMessage(hWnd, WM_PHMICOMMAND, new IntPtr((int)LorlaRexICPMessage.SAVE_ALL_PROJECTS), new IntPtr(0));
            }
        }

        /// <summary>
        /// Passes no project path, so which project is closed is up to the studio; like saving, it
        /// takes no mutex and sends nothing when the window is absent.
        /// </summary>
        internal void CloseProject()
        {
            // Find IPC Window
            IntPtr hWnd = FindWindow("LorlaRex", String.Empty);
            if (hWnd != IntPtr.Zero)
            {
                //Register IPC
                uint WM_PHMICOMMAND = RegisterWindowMessage("SOLTATROProjectsConnectorIPCMessage");
                SendMessage(hWnd, WM_PHMICOMMAND, new IntPtr((int)LorlaRexICPMessage.CLOSE_PROJECT), new IntPtr(0));
            }
        }

        #endregion
    }
}
