/*
 * Holds XML fragment templates for drivers, stations, structures, members and variables, built
 * once by the static constructor into dictionaries keyed by driver or item kind, plus three plain
 * template strings. EmptyXMLItems gives element skeletons without attributes, while the Default
 * members carry starting attribute values. Templates that take a name put a {0} placeholder inside
 * their Name element, and XMLDriversInProject gives the entry that names a driver's library file.
 */
using System;
using System.Collections.Generic;

namespace LorlaRex
{
    public class SOLTATROConstants
    {
        /// <summary>
        /// Field initializers run before the static constructor body, so these dictionaries already
        /// exist when the Init methods fill them.
        /// </summary>
        private static Dictionary<String, String> emptyXMLItems = new Dictionary<string, string>();
        private static Dictionary<String, String> xmlDriversInProject = new Dictionary<string, string>();
        private static Dictionary<String, String> defaultXMLDrivers = new Dictionary<String, String>();
        private static Dictionary<String, String> defaultXMLStations = new Dictionary<String, String>();
        private static String defaultXMLStructure;
        private static String defaultXMLStructureField;
        private static String defaultXMLVariable;

        /// <summary>
        /// Runs once, before the first access to any static member; the Init calls fill independent
        /// tables, so their order does not change the result.
        /// </summary>
        static SOLTATROConstants()
        {
            InitEmptyXMLItems();
            InitDefaultXMLItems();
            InitXMLDriversInProject();
        }

        private static void InitDefaultXMLItems()
        {
            InitDefaultXMLDrivers();
            InitDefaultXMLStations();
            InitDefaultXMLStructure();
            InitDefaultXMLStructureField();
            InitDefaultXMLVariable();
        }

        /// <summary>
        /// Returns the shared dictionary itself, so a change made by one caller is seen by every
        /// later caller; the other dictionary properties behave the same way.
        /// </summary>
        public static Dictionary<String, String> EmptyXMLItems
        {
            get { return emptyXMLItems;}
        }

        private static void InitEmptyXMLItems()
        {
            // Keys join an item kind and a driver with a hash sign, as in Driver#KEB; Structure,
            // Member and Variable have no driver part.
            EmptyXMLItems["Driver#CoDeSys"] = "<DriverSettings><GeneralSettings/><Debug/><CoDeSysSettings/><JobList/><StationList/></DriverSettings>";
            EmptyXMLItems["Driver#KEB"] = "<DriverSettings><GeneralSettings/><Debug/><KEBDriverSettings/><JobList/><StationList/></DriverSettings>"; 
            // {0} marks where the station name goes, while the Driver skeletons carry no name.
            EmptyXMLItems["Station#CoDeSys"] = "<Station><Name>{0}</Name><CoDeSysStationSettings/></Station>";
            // Lists the same child elements, in the same order, as the KEB default station, only
            // without their attributes and values.
            EmptyXMLItems["Station#KEB"] = "<Station><Name>{0}</Name><PortSettings/><PortQueues/><PortTimeouts/><KeepPortOpened/><BridgingEnabled/><KEBStationSettings/><KEBUDPIPSettings/></Station>";
            EmptyXMLItems["Structure"] = "<Structure><Name>{0}</Name><MemberList/></Structure>";
            EmptyXMLItems["Member"] = "<Member><Name>{0}</Name></Member>";
            EmptyXMLItems["Variable"] = "<Variable><Name>{0}</Name><EnableTrace/><EnableNetworkClient/><EnableMapRealTimeToDB/></Variable>";
        }

        public static Dictionary<String, String> XMLDriversInProject
        {
            get { return xmlDriversInProject; }
        }

        private static void InitXMLDriversInProject()
        {
            // Keys are the driver names and match the Name element text, while FileName gives the
            // driver library.
            XMLDriversInProject["CoDeSys"] = "<Driver><Name FileName=\"CoDeSys.dll\">CoDeSys</Name></Driver>";
            XMLDriversInProject["KEB"] = "<Driver><Name FileName=\"KEB.dll\">KEB</Name></Driver>";
        }

        public static Dictionary<String, String> DefaultXMLDrivers
        {
            get { return defaultXMLDrivers; }
        }

        private static void InitDefaultXMLDrivers()
        {
            // The two defaults share every GeneralSettings and Debug value except
            // EnableCOMInterface, true for CoDeSys and false for KEB, and each has its own driver
            // settings element plus empty JobList and StationList.
            DefaultXMLDrivers["CoDeSys"] = "<DriverSettings><GeneralSettings WaitTime=\"0\" TimeOut=\"2000\" SynchroStart=\"false\" MinimumJobThreshold=\"5\" DefRefreshTimeNotInUse=\"0\" EnableCOMInterface=\"true\" PollingTime=\"0\" PollingTimeNotInUse=\"0\" PriorityProtocolThread=\"0\" AggregationLimit=\"0\" DirectWriteIO=\"false\" SetInUseStructureFields=\"false\" SuspendTasksInError=\"true\" ExpandGroup1=\"0\"/><Debug DebugWindow=\"false\" MaxLogEntries=\"10000\" LogFileName=\"\" EnableLogFile=\"false\" ExpandGroup2=\"0\"/><CoDeSysSettings DriverLicenceCode=\"\" ExpandCoDeSysGroup1=\"0\"/><JobList/><StationList/></DriverSettings>";
            DefaultXMLDrivers["KEB"] = "<DriverSettings><GeneralSettings WaitTime=\"0\" TimeOut=\"2000\" SynchroStart=\"false\" MinimumJobThreshold=\"5\" DefRefreshTimeNotInUse=\"0\" EnableCOMInterface=\"false\" PollingTime=\"0\" PollingTimeNotInUse=\"0\" PriorityProtocolThread=\"0\" AggregationLimit=\"0\" DirectWriteIO=\"false\" SetInUseStructureFields=\"false\" SuspendTasksInError=\"true\" ExpandGroup1=\"0\"/><Debug DebugWindow=\"false\" MaxLogEntries=\"10000\" LogFileName=\"\" EnableLogFile=\"false\" ExpandGroup2=\"0\"/><KEBDriverSettings/><JobList/><StationList/></DriverSettings>";
        }

        public static Dictionary<String, String> DefaultXMLStations
        {
            get { return defaultXMLStations; }
        }

        private static void InitDefaultXMLStations()
        {
            // Generic holds only the Name element with its attributes, and EmptyXMLItems has no
            // matching entry.
            DefaultXMLStations["Generic"] = "<Station><Name MaxRetries=\"1\" StateVariable=\"\" ExpandGroup1=\"1\" GenericRxTimeout=\"5000\" GenericTxTimeout=\"5000\">{0}</Name></Station>";
            // IPAddress, PLCAddress and the backup addresses start empty, and Port starts at 1200.
            DefaultXMLStations["CoDeSys"] = "<Station><Name MaxRetries=\"1\" StateVariable=\"\" ExpandGroup1=\"0\">{0}</Name><CoDeSysStationSettings IPAddress=\"\" PLCAddress=\"\" Port=\"1200\" PLCVersion=\"0\" UpdateRate=\"100\" Motorola=\"0\" BufferSize=\"0\" Login=\"1\" Protocol=\"0\" UseDirectReading=\"0\" MaxVarPerCycle=\"50\" BackupServerAddress=\"\" BackupPLCAddress=\"\" SwitchServerTimeout=\"10000\" ExpandCoDeSysGroup1=\"0\"/></Station>";
            // The ampersand in InitStrBridging must stay escaped as &amp;, or the fragment is not
            // well-formed XML.
            DefaultXMLStations["KEB"] = "<Station><Name MaxRetries=\"1\" StateVariable=\"\" ExpandGroup1=\"0\" GenericRxTimeout=\"5000\" GenericTxTimeout=\"5000\">{0}</Name><PortSettings PortId=\"0\" BaudRate=\"9600\" ByteSize=\"7\" Parity=\"2\" StopBits=\"0\" FlowControl=\"0\" ExpandSerialGroup1=\"0\"/><PortQueues SizeReceivingQueue=\"4096\" SizeTransmissionQueue=\"4096\" ExpandSerialGroup2=\"0\"/><PortTimeouts RxTimeout=\"5000\" TxTimeout=\"5000\" CdTimeout=\"2000\" CtsTimeout=\"5000\" DsrTimeout=\"5000\" ExpandSerialGroup3=\"0\"/><KeepPortOpened>true</KeepPortOpened><BridgingEnabled PortIdBridging=\"0\" BaudRateBridging=\"115200\" ByteSizeBridging=\"8\" ParityBridging=\"0\" StopBitsBridging=\"0\" FlowControlBridging=\"0\" SizeReceivingQueueBridging=\"4096\" SizeTransmissionQueueBridging=\"4096\" CdTimeoutBridging=\"2000\" CtsTimeoutBridging=\"5000\" DsrTimeoutBridging=\"5000\" DispBridgingDialog=\"false\" NoCarrierDelayBridging=\"100\" ConnectStrBridging=\"CONNECT\" DisconnectStrBridging=\"NO CARRIER\" InitStrBridging=\"AT&amp;FS0=1\" OKStrBridging=\"OK\" ExpandSerialGroup5=\"0\">false</BridgingEnabled><KEBStationSettings ID=\"0\" KEBCommunicationType=\"1\"/><KEBUDPIPSettings KEBUDPIPAddress=\"0.0.0.0\" KEBUDPIPPort=\"8000\"/></Station>";
        }

        public static String DefaultXMLStructure
        {
            get { return defaultXMLStructure; }
        }

        private static void InitDefaultXMLStructure()
        {
            // Description starts as an empty attribute and MemberList as an empty element.
            defaultXMLStructure = "<Structure><Name Description=\"\">{0}</Name><MemberList/></Structure>";
        }

        public static String DefaultXMLStructureField
        {
            get { return defaultXMLStructureField; }
        }

        private static void InitDefaultXMLStructureField()
        {
            // Uses the same Type value as DefaultXMLVariable.
            defaultXMLStructureField = "<Member><Name Type=\"4\">{0}</Name></Member>";
        }

        public static String DefaultXMLVariable
        {
            get { return defaultXMLVariable; }
        }

        private static void InitDefaultXMLVariable()
        {
            // EnableTrace, EnableNetworkClient and EnableMapRealTimeToDB all start at 0, and
            // DurationDays starts at 65535.
            defaultXMLVariable = "<Variable><Name Type=\"4\" AreaType=\"1\" Address=\"0\" Bit=\"0\" Shared=\"0\" Retentive=\"0\">{0}</Name><EnableTrace DurationDays=\"65535\">0</EnableTrace><EnableNetworkClient>0</EnableNetworkClient><EnableMapRealTimeToDB>0</EnableMapRealTimeToDB></Variable>";
        }
    }
}
