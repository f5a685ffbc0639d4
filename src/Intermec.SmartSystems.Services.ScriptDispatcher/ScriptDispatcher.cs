/*
 * Runs as a managed sub-service that, once licensed, loads a schema-validated XML settings file of
 * event queries and launches CScript processes for incoming event messages. ProcessXmlMessage
 * handles Get requests (for a running script's context or for a query's Enabled flag) and Set
 * requests that change that flag and rewrite the file. A Set request, or any message other than
 * Get, is then matched against the queries for its Type and SubType. Each launch gets a new
 * context number and a ScriptContext in m_ScriptContexts. The watcher thread polls those processes
 * and, when one exits with its Continue flag set, resumes matching from the next query. Init must
 * run first, because Start sets the directories, settings document and watcher thread that
 * everything else uses; Cleanup stops the watcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using System.Reflection;

using Microsoft.Win32;
using Intermec.DeviceManagement.License;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Security.AccessControl;

namespace Intermec.SmartSystems.Services
{

    public class ScriptDispatcher : ManagedSubService
    {
        /// <summary>
        /// Signalled by FindAndRun after each launch and by Cleanup, so the watcher wakes before
        /// its wait times out.
        /// </summary>
        AutoResetEvent m_Thread_are = new AutoResetEvent(false);
        /// <summary>
        /// The lazy .*? makes "%a% x %b%" yield two tokens rather than one spanning both;
        /// FixUpCmdLine treats each token's inner text as an XPath.
        /// </summary>
        private Regex m_rx = new Regex(@"\%.*?\%", RegexOptions.Compiled);

        /// <summary>
        /// Last context number handed out; FindAndRun pre-increments it, so the first script gets
        /// 1001, written as 00001001 on its command line.
        /// </summary>
        uint m_context = 1000;
        string m_sCScriptExe = "CScript.exe";
        /// <summary>
        /// CScript switches for batch mode and no banner, put in front of the script path for
        /// queries whose Type does not end in "D".
        /// </summary>
        string m_sCScriptCmdLine = "//B //NoLogo";
        /// <summary>
        /// ScriptContext entries for launched scripts: added by FindAndRun, searched by Get Context
        /// requests, removed by the watcher once a script exits without chaining.
        /// </summary>
        ArrayList m_ScriptContexts = new ArrayList();

        #region private variables, etc
        private const string SS_ROOT_PATH_KEY       = @"SOFTWARE\Intermec\SmartSystem";
        private const string SS_ROOT_PATH_VALUE     = "SmartSystemPath";

        private const string SS_LOGGING_KEY    = @"SOFTWARE\Intermec\SmartSystem\Logging";

        /// <summary>
        /// -1 means not read yet; LogPrintf reads it from the registry once, uses 0 if that fails,
        /// and writes only while it is positive.
        /// </summary>
        private int LoggingEnabled = -1;

        private const string SS_SERVER_PATH_KEY     = @"SOFTWARE\Intermec\SmartSystem\Server";
        private const string SS_SERVER_ROOT_PATH_VALUE = "RootPath";

        private string m_ModuleDir;
        private string m_ScriptDir;

        private bool m_running;
 
        /// <summary>
        /// Milliseconds: the watcher's idle wait, and the longest time Cleanup waits for the
        /// watcher to end.
        /// </summary>
        private const int m_ScriptWatcherTimeout = 10000;

        private const string m_szSCHEMA_FILE     = "SS_ScriptDispatcher.xsd";
        private const string m_szSETTINGS_FILE   = "SS_ScriptDispatcher.xml";
 
        /// <summary>
        /// GetSetEnabledFlag fills the three %...% tokens with text fields from the message to
        /// select the Enabled attribute of one query.
        /// </summary>
        private const string m_EnableXPath = @"/ScriptDispatcher/EventList/Event[@Type='%Type%'][@SubType='%SubType%']/QueryList/Query[@Name='%Name%']/@Enabled";
 

        /// <summary>
        /// Loaded once by LoadSettings; read for each event and changed in place, then saved, by
        /// Set requests.
        /// </summary>
        private XmlDocument m_XmlSettings;
        private Thread m_ScriptWatcherThread;
        #endregion

        #region LogPrintf
        private string szLogFilePath;
        private string szLogFileName;
        /// <summary>
        /// The first call reads the enable flag and log path from the registry and caches them;
        /// later calls only format and append one timestamped line. Every failure is swallowed, so
        /// logging never throws to its callers.
        /// </summary>
        private void LogPrintf(string msgFmt, params Object[] list)
        {
            if( LoggingEnabled < 0 )
            {
                try
                {
                    RegistryKey regKeyLog = Registry.LocalMachine.OpenSubKey(SS_LOGGING_KEY, RegistryKeyPermissionCheck.Default, RegistryRights.QueryValues );
                    // A missing key makes OpenSubKey return null and a missing or non-integer
                    // value fails the cast; either way the catch turns logging off.
                    LoggingEnabled = (Int32) regKeyLog.GetValue("SS_Scrpt_Dsptch");
                    regKeyLog.Close();
                }
                catch
                {
                    LoggingEnabled = 0;
                }

                try
                {
                    RegistryKey rkey = Registry.LocalMachine;
                    // Get the path of SmartSystem from the registry
                    rkey = rkey.OpenSubKey(SS_ROOT_PATH_KEY, RegistryKeyPermissionCheck.Default, RegistryRights.QueryValues);
                    szLogFilePath = rkey.GetValue(SS_ROOT_PATH_VALUE).ToString(); 
                    rkey.Close();

                    // The root path is joined as stored, so it must end with a backslash for the
                    // log to land in its Logs folder.
                    szLogFileName= szLogFilePath+@"Logs\SS_Scrpt_Dsptch.log";
                }
                catch
                {
                    // Fallback used whenever the root path cannot be read.
                    szLogFileName = @"c:\SS_Scrpt_Dsptch.log";
                }
            }
            if (LoggingEnabled > 0)
            {
                try
                {
                    // A format error is caught like a write error, and the line is lost.
                    string l_szMsg = string.Format(msgFmt, list);
                    string l_szDate = DateTime.Now.ToString();
                    FileStream fs = new FileStream(szLogFileName, FileMode.Append, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(fs);
                    writer.WriteLine(l_szDate + ":" + l_szMsg);
                    writer.Close();
                    fs.Close();
                }
                catch
                {
                }
            }
        }
        #endregion

        #region override Methods
        public override bool Init()
        {
            LogPrintf("Init - {0}", "SS_Scrpt_Dsptch");

            string szKeyPath = String.Empty;

            RegistryKey rkey = Registry.LocalMachine;
            rkey = rkey.OpenSubKey(SS_SERVER_PATH_KEY, RegistryKeyPermissionCheck.Default, RegistryRights.QueryValues);
            szKeyPath = rkey.GetValue(SS_SERVER_ROOT_PATH_VALUE).ToString() + "pakKeys.txt";
            rkey.Close();

            //-----------------------check license
            int iLicCount = -1;
            try
            {
                LMApi lmapi;
                // We are looking for a license that is wide open except that they have an expiration date.
                // Since we can request licensing using an expiration date we need to tell the license 
                // system what version we think we are.  Since we don't increment the config version very
                // often we will instead determine our version based on our license due date.  Since the
                // license only lasts for one year, and we give a 3 year buffer we can safely determine
                // what version we are based on where we are in the 3 year version.

                DateTime versionDate = getDateBasedVersion(); // License date possiblity;

                lmapi = new LMApi();
                // The version argument is the date from getDateBasedVersion as year, a dot, then
                // two-digit month and day.
                iLicCount = lmapi.GetLicenseCount("ss.autodeploy", versionDate.ToString("yyyy.MMdd"));
            }
            catch (Exception ex)
            {
                // A thrown license check and a count of zero or less both log the same critical
                // event and return false, so Start never runs.
                LogEvent(IManagedSubService.SS_SEVERITY_TYPE.Critical, 205150, "ScriptDispatcher::Init", 0, 0, null, null);
                LogPrintf(" Failed Checking License - Exiting\r\n"+ex);
                return false;
            }

            if (iLicCount <= 0)
            {
                LogEvent(IManagedSubService.SS_SEVERITY_TYPE.Critical, 205150, "ScriptDispatcher::Init", 0, 0, null, null);
                LogPrintf(" Not Licensed - Exiting");
                return false;
            }
            else
            {
                LogPrintf("Licensed - Continuing");
            }
            // Only a licensed service reaches Start; its result becomes Init's result.
            return Start();
        }

        /// <summary>
        /// Paths come from the folder holding this assembly: schema and settings live there, and
        /// scripts run from its Scripts subfolder.
        /// </summary>
        internal bool Start()
        {
            //-------------------set module and script paths
            m_ModuleDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            m_ModuleDir += "\\";

            m_ScriptDir = m_ModuleDir + "Scripts" ;
            LogPrintf(" Script Dir = {0}", m_ScriptDir);

            //-----------------------load settings
            if (!LoadSettings())
            {
                // On a settings failure the watcher thread is never created.
                return false;
            }
             
            //-----------------------Start Watcher thread
            m_running = true ;
            // m_running is set before the thread starts; otherwise the watcher's while loop would
            // exit at once.
            m_ScriptWatcherThread = new Thread(ScriptWatcher);
            m_ScriptWatcherThread.Name = "ScriptWatcherThread";
            m_ScriptWatcherThread.Start();

            LogPrintf("  Init Complete");
            return true;
        }




        /// <summary>
        /// Each of three steps (schema, open, parse) logs its own event and returns false on
        /// failure. Start then stops.
        /// </summary>
        private Boolean LoadSettings()
        {
            XmlReaderSettings settings = new XmlReaderSettings();

            settings.ValidationType = ValidationType.Schema;

            try
            {
                settings.Schemas.Add("", m_ModuleDir + m_szSCHEMA_FILE);
            }
            catch
            {
                string[] strData = new string[1];
                strData[0] = m_ModuleDir + m_szSCHEMA_FILE;
                LogEvent(IManagedSubService.SS_SEVERITY_TYPE.Major, 205134, "ScriptDispatcher::Init", 0, 0, null, strData);
                LogPrintf("  Init Failed to add schema {0}", strData[0]);
                return false;
            }


            // CloseInput makes reader.Close also close the file stream, so the settings file is
            // not held open after loading.
            settings.CloseInput = true;

            XmlReader reader;
            try
            {
                reader = XmlReader.Create(m_ModuleDir + m_szSETTINGS_FILE, settings);
            }
            catch
            {
                string[] strData = new string[1];
                strData[0] = m_ModuleDir + m_szSETTINGS_FILE;

                LogEvent(IManagedSubService.SS_SEVERITY_TYPE.Major, 205133, "ScriptDispatcher::Init", 0, 0, null, strData);
                LogPrintf("  Init Failed to load settings xml - {0}", strData[0]);
                return false;
            }

            m_XmlSettings = new XmlDocument();

            try
            {
                // Because ValidationType is Schema with no handler, a document that breaks the
                // schema throws here too and takes the parse-failure branch.
                m_XmlSettings.Load(reader);
            }
            catch
            {
                reader.Close();
                string[] strData = new string[1];
                strData[0] = m_ModuleDir + m_szSETTINGS_FILE;

                LogEvent(IManagedSubService.SS_SEVERITY_TYPE.Major, 205132, "ScriptDispatcher::Init", 0, 0, null, strData);
                LogPrintf("  Init Failed parse Settings xml - {0}", strData[0]);
                return false;
            }

            reader.Close();

            return true;
        }


        /// <summary>
        /// Overwrites the settings file with the in-memory document, as indented UTF-8.
        /// </summary>
        private Boolean SaveSettings()
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.CloseOutput = true;
                settings.Encoding = System.Text.Encoding.UTF8;
                settings.Indent = true;

                XmlWriter writer = XmlWriter.Create(m_ModuleDir + m_szSETTINGS_FILE, settings);

                m_XmlSettings.Save(writer);
                writer.Close();
            }
            catch
            {
                // Any exception from creating or writing the file becomes a false return.
                return false;
            }
            return true;
        }

        public override bool ProcessXmlMessage(string sXmlMessage)
        {

            //here, your service can process messages that it receives (from the local Subscription Service)
            XmlDocument doc = new XmlDocument();
            // With no resolver, DTDs and external references in the message are not fetched while
            // it loads.
            doc.XmlResolver = null;

            

            LogPrintf("Received Message");
             
            // LoadXml throws on malformed input, and the exception goes to the caller.
            doc.LoadXml(sXmlMessage); 


            #region Check for Get message
            // Selecting the Action attribute node lets SendContextInfo and GetSetEnabledFlag
            // overwrite it in place to turn the request into its reply.
            XmlNode action = doc.SelectSingleNode("/Event[@Action=\"Get\"]/@Action");
            
            if (action != null)
            {
                LogPrintf("  Action Message - Get" );
                
                // The Instance attribute carries the decimal context number given out at launch.
                XmlNode field = doc.SelectSingleNode("/Event/Subsystem/Group/Field[@Name=\"Context\"]");

                if (field != null)
                {
                    string strContext = field.Attributes["Instance"].InnerText;
                    LogPrintf("  Lookup Context - {0} " , strContext);

                    Int32 l_context = Int32.Parse(strContext);
                   
                    bool found = false;
                    // The int is widened for comparison with the uint field, so "1001" finds the
                    // context launched as 00001001.
                    foreach (ScriptContext sc in m_ScriptContexts)
                    {

                        if (sc.m_context == l_context)
                        {
                            LogPrintf("  Lookup Context Found - {0} ", strContext);
                            found = true;
                            SendContextInfo(doc, action, field, sc);
                            break;
                        }

                    }
                    if (!found)
                    {
                        LogPrintf("  Lookup Context Failed - {0} ", strContext);
                        SendContextInfo(doc, action, field, null);
                    }


                }
                // One Get message can hold both a Context field and an Enable group; each sends
                // its own reply, so two messages may go out.
                field = doc.SelectSingleNode("/Event/Subsystem/Group[@Name=\"Enable\"]");

                if (field != null)
                {
                    GetSetEnabledFlag(doc, action, field, false);
                }

                // Get requests never reach query matching.
                return true;
            }
            #endregion
            else
            {

                #region check for Set message
                // After updating the flag, a Set message falls through to matching like any other
                // event.
                action = doc.SelectSingleNode("/Event[@Action=\"Set\"]/@Action");
                if (action != null)
                {
                    LogPrintf("  Action Message - Set");

                    XmlNode field = doc.SelectSingleNode("/Event/Subsystem/Group[@Name=\"Enable\"]");

                    if (field != null)
                    {
                        GetSetEnabledFlag(doc, action, field, true);
                    }
                }
                #endregion
                #region setup query
                string sType = null;
                string sSubType = null;

                XmlNode Query;

                LogPrintf("  Get Query variables");

                string query;

                try
                {
                    // The root's first child supplies Type through its Name attribute, and that
                    // child's first child may supply SubType the same way. For Type "Startup" and
                    // SubType "Normal" the query becomes
                    // //Event[@Type="Startup"][@SubType="Normal"]/QueryList/Query.
                    Query = doc.DocumentElement.FirstChild;
                    XmlNode queryChild = Query.FirstChild;

                    sType = Query.SelectSingleNode("@Name").Value;

                    if (queryChild != null)
                    {
                        try
                        {
                            // A first child with no Name attribute, such as a text node, leaves
                            // SubType null.
                            sSubType = queryChild.SelectSingleNode("@Name").Value;
                        }
                        catch { }
                    }

                   

                    // Without a SubType the predicate is left out, so queries of every SubType
                    // under that Type are selected, in document order.
                    if(sSubType!=null)
                        query = @"//Event[@Type=""" + sType + @"""][@SubType=""" + sSubType + @"""]/QueryList/Query";
                    else
                        query = @"//Event[@Type=""" + sType + @"""]/QueryList/Query";
                }
                catch
                {
                    LogPrintf("  Failed to parse Message for query {0}", sXmlMessage);
                    LogEvent(IManagedSubService.SS_SEVERITY_TYPE.Critical, 205142, "ScriptDispatcher::ProcessXmlMessage", 0, 0, null, null);
                    return false;
                }

                LogPrintf(@"  Query = {0}", query);

                // FindAndRun starts from the first query and launches at most one script per call.
                XmlNodeList querys = m_XmlSettings.SelectNodes(query);
                FindAndRun(null,0,querys, doc);

                return true;

                #endregion
            }
        }

        #endregion Overrides

        #region GetLicencseInformation
        /// <summary>
        /// Reads the informational version. The first six digits of its third dot-separated part
        /// are taken as year (plus 2000), month and day. If the attribute is absent or parsing
        /// throws, the defaults stay.
        /// </summary>
        internal static DateTime getDateBasedVersion()
        {
            // Check license info
            Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            object[] attributes = asm.GetCustomAttributes(true);
            int accessControlYear = 2006;
            int accessControlMonth = 11;
            int accessControlDay = 17;


            try
            {
                foreach (object attribute in attributes)
                {
                    if (attribute is AssemblyInformationalVersionAttribute)
                    {
                        AssemblyInformationalVersionAttribute asmInfoVersionAttr = attribute as AssemblyInformationalVersionAttribute;
                        String informationalVersion = asmInfoVersionAttr.InformationalVersion;
                        // A version with fewer than three parts throws at locTime[2]; the catch
                        // then keeps the defaults.
                        String[] locTime = informationalVersion.Split(new String[] { "." }, StringSplitOptions.None);
                        String timeString = locTime[2];
                        accessControlYear = Convert.ToInt32(timeString.Substring(0, 2)) + 2000;
                        accessControlMonth = Convert.ToInt32(timeString.Substring(2, 2));
                        accessControlDay = Convert.ToInt32(timeString.Substring(4, 2));
                        break;
                    }
                }
            }
            // If anything goes wrong with this we will ignore it and go with the default licensed.
            catch (Exception)
            {
            }
            // This constructor is outside the try, so parsed values out of range, such as month
            // 13, throw to Init, whose catch treats it as a license failure.
            DateTime licenseVersion = new DateTime(accessControlYear, accessControlMonth, accessControlDay);
            return licenseVersion;
        }
        #endregion

        /// <summary>
        /// Reads the Type, SubType, Name and Enable fields of the group and locates that query's
        /// Enabled attribute. Get copies the attribute into the Enable field; Set copies the field
        /// into the attribute and saves. The request, renamed RespGet or RespSet, is sent back as
        /// the reply.
        /// </summary>
        private void GetSetEnabledFlag(XmlDocument doc, XmlNode action, XmlNode field, bool fSet)
        {

            bool bNotFound = false;
            XmlNode Name;
            XmlNode Type;
            XmlNode SubType;
            string type;
            string subtype;
            string name;
            string xpath;

            XmlNode enable = null;
            XmlAttribute enableattr = null;
            //      <Field Name="Enable">
            //        <Field Name="Type">Startup</Field>
            //        <Field Name="SubType">Normal</Field>
            //        <Field Name="Name">AutoDeploy.vbs</Field>
            //        <Field Name="Enable">true</Field>
            LogPrintf("GetSetEnabledFlag - start");


            try
            {
                LogPrintf("GetSetEnabledFlag - field xml = {0}" , field.InnerXml);
                Type = field.SelectSingleNode("./Field[@Name='Type']");
                type = Type.InnerText;

                SubType = field.SelectSingleNode("./Field[@Name='SubType']");
                subtype = SubType.InnerText;

                Name = field.SelectSingleNode("./Field[@Name='Name']");
                name = Name.InnerText;
                
                enable = field.SelectSingleNode("./Field[@Name='Enable']");
                string enableString = enable.InnerText;

                // Plain text substitution: Type "Startup", SubType "Normal", Name "AutoDeploy.vbs"
                // give
                // ...Event[@Type='Startup'][@SubType='Normal']/QueryList/Query[@Name='AutoDeploy.vbs']/@Enabled.
                xpath = m_EnableXPath.Replace("%Type%", type);
                xpath = xpath.Replace("%SubType%", subtype);
                xpath = xpath.Replace("%Name%", name);

                LogPrintf("GetSetEnabledFlag - XPath = {0}" , xpath);

                // The template ends in /@Enabled, so a hit is always an attribute.
                enableattr = (XmlAttribute)m_XmlSettings.SelectSingleNode(xpath);

                if (enableattr == null)
                {
                    // An unmatched path and any exception above both end as Not Found.
                    bNotFound = true ;
                }

            }
            catch (Exception e)
            {
                LogPrintf("GetSetEnabledFlag - Exception" + e.ToString());
                bNotFound = true ;
            }

            if (!fSet)
            {
                LogPrintf("GetSetEnabledFlag - RespGet");

                // Renamed before the found check, so error replies are still marked as responses.
                action.Value = "RespGet";

                if (!bNotFound)
                {
                    enable.InnerText = enableattr.Value;
                }
            }
            else
            {
                LogPrintf("GetSetEnabledFlag - RespSet");

                action.Value = "RespSet";
                if (!bNotFound)
                {
                    // The text is copied verbatim; FindAndRun skips a query only when Enabled is
                    // exactly "false", so "False" or "0" leaves it enabled.
                    enableattr.Value = enable.InnerText;
                    SaveSettings();
                }
            }

            if (bNotFound)
            {
                LogPrintf("GetSetEnabledFlag - Not Found error");

                // The error replaces the content of the Enable field.
                enable.InnerXml = @"<Error>Not Found</Error>";
            }

            LogPrintf("GetSetEnabledFlag - sending");

            // The reply is the request document as changed in place.
            string sMessage = doc.InnerXml;
            Send(sMessage);
            LogPrintf("GetSetEnabledFlag - exit");
          
        }


        /// <summary>
        /// Walks querys from iQryOffset, evaluating each enabled query's text as a boolean XPath
        /// over the event document. The first true one launches its script and records or updates a
        /// context. If none matches, an existing context's chain flag is cleared so the watcher
        /// will drop it.
        /// </summary>
        private void FindAndRun(ScriptContext sc, int iQryOffset, XmlNodeList querys, XmlDocument doc)
        {

            //      get variables needed to locate processes they want run.
            //        SubscriptionService type = Process name

            string query=null;

            LogPrintf("FindAndRun - CreateNav Object");

            XPathNavigator nav = doc.CreateNavigator();

            bool bMatch = false;        

            // Starting at iQryOffset lets a chained context resume after the query that launched
            // the previous script.
            for (int iQuery = iQryOffset;
                    iQuery < querys.Count;
                    iQuery++)
            {
                XmlNode Query = querys[iQuery];

                //skip disabled queries
                if (Query.Attributes["Enabled"].Value == @"false")
                    continue;

                query = Query.InnerText.Trim();

                // The query text must evaluate to a boolean, for example count(/Event/X) > 0; the
                // unboxing cast throws for node-set, number or string results.
                bMatch = (bool) nav.Evaluate(query);

                if (bMatch)
                {
                    LogPrintf("FindAndRun - Query true");

                    XmlNode ScriptName = Query.SelectSingleNode("@ScriptName");
                    XmlNode CmdLineAttr = Query.SelectSingleNode("@CmdLine");

                    // m_context advances on every launch. A chained launch reuses sc, whose
                    // m_context keeps the number from its first launch.
                    string CmdLine = FixUpCmdLine(doc, CmdLineAttr, ++m_context, ScriptName.InnerText,Query);

                    // Run The Process
                    ProcessStartInfo ps = new ProcessStartInfo();
                    ps.Arguments = CmdLine;
                    ps.CreateNoWindow = true;
                    ps.ErrorDialog = false;
                    ps.FileName = m_sCScriptExe;
                    ps.UseShellExecute = false;
                    ps.Verb = "Run";
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    // Scripts run from the Scripts folder, so "D"-type queries, which pass only
                    // the bare script name, find it there.
                    ps.WorkingDirectory = m_ScriptDir;

                    LogPrintf("  Query Matched, exe - {0}, CmdLine - {1}", m_sCScriptExe, CmdLine);
                    try
                    {
                        Process proc = Process.Start(ps);
                        if (sc == null)
                        { 
                            // Chaining is on only when Continue is exactly "true".
                            sc = new ScriptContext(m_context, doc, proc, querys, iQuery, (Query.Attributes["Continue"].Value == @"true"));
                            m_ScriptContexts.Add(sc);
                        }
                        else
                        {
                            sc.m_proc = proc;
                            sc.m_iQueryOffset = iQuery;
                            sc.m_fChain = (Query.Attributes["Continue"].Value == @"true");
                        }
                        // Wakes the watcher so it switches to its one-second poll at once.
                        m_Thread_are.Set();

                    }
                    catch
                    {
                        // A failed start leaves sc unchanged and bMatch true, so a chained context
                        // is not cleared here.
                        string[] strData = new string[3];
                        strData[0] = m_sCScriptExe;
                        strData[1] = CmdLine;
                        strData[2] = m_ScriptDir;
                        LogEvent(IManagedSubService.SS_SEVERITY_TYPE.Critical, 205142, "ScriptDispatcher::ProcessXmlMessage", 0, 0, null, strData);
                        LogPrintf("  Failed to Start Script - {0}, {1}, {2}", strData[0], strData[1], strData[2]);
                    }
                    // At most one script is launched per call.
                    break;
                }
                else
                {
                    LogPrintf("  Query did not match");
                }
                
            }

            // bMatch holds only the last evaluated result, so it is false exactly when nothing was
            // launched, including when every query was disabled or the offset was past the end.
            if (!bMatch && sc != null)
            {
                sc.m_fChain = false;
            }

        }
    
        /// <summary>
        /// Clears m_running, then signals so the watcher wakes and leaves its loop without
        /// finishing its wait. Running scripts are not stopped.
        /// </summary>
        public override bool Cleanup()
        {
            m_running = false;
            m_Thread_are.Set();
            m_ScriptWatcherThread.Join(m_ScriptWatcherTimeout);
            return true;
        }
    

        /// <summary>
        /// Fills the Context field with the event document that started the script, or a Not Found
        /// error, and sends the request back as RespGet.
        /// </summary>
        private void SendContextInfo(XmlDocument doc, XmlNode action, XmlNode field, ScriptContext sc)
        {
            action.Value = "RespGet";
            if (sc != null)
            {
                field.InnerXml = sc.m_doc.InnerXml;
            }
            else
            {
                field.InnerXml = @"<Error>Not Found</Error>";
            }
            string sMessage = doc.InnerXml;
            Send(sMessage);
        }

        private string FixUpCmdLine(XmlDocument doc, XmlNode CmdLineAttr, uint context, string scriptFileName, XmlNode query)
        {
            string ActionType = query.Attributes["Type"].InnerText;

            // A Type ending in "D" gets only the script name and context in front. Any other gets
            // the CScript switches and the quoted full script path.
            bool CscriptPrependNameAndContext = ActionType.EndsWith("D");

            string CmdLine = CmdLineAttr.Value;
            StringBuilder sbCmdLine = new StringBuilder(CmdLine);

            // Matches come from the unchanged text. For "-t %/Event/@Action%" on an event whose
            // Action is "Notify", the result is "-t Notify".
            MatchCollection mc = m_rx.Matches(sbCmdLine.ToString());

            foreach (Match m in mc)
            {
                string key = m.Groups[0].Value;
                // Every % is removed, so a token's XPath cannot itself contain %.
                XmlNode valueNode = doc.SelectSingleNode(key.Replace("%", ""));
                if (valueNode != null)
                {
                    // StringBuilder.Replace replaces all copies, so a token used twice is filled
                    // on its first match and later matches find nothing left.
                    sbCmdLine.Replace(key, valueNode.InnerText);
                }
                else
                {
                    // A token that selects nothing becomes an empty string.
                    sbCmdLine.Replace(key, @"");
                }
            }

            if (CscriptPrependNameAndContext)
            {
                // D8 pads the context, so context 1001 gives "Script.vbs 00001001 " followed by
                // the filled line.
                sbCmdLine.Insert(0,scriptFileName + @" " + context.ToString("D8") + @" ");
            }
            else
            {
                // Quoting keeps a Scripts path containing spaces as one argument.
                sbCmdLine.Insert(0,m_sCScriptCmdLine + @" " + @"""" + m_ScriptDir + @"\" + scriptFileName + @""" " + context.ToString("D8") + @" ");
            }

            return sbCmdLine.ToString();
        }

        /// <summary>
        /// Waits 10 seconds while no contexts exist and 1 second otherwise; a signal ends either
        /// wait early. An exited process with chaining set goes back to FindAndRun with the same
        /// context. Any other exited process has its context removed.
        /// </summary>
        private void ScriptWatcher()
        {
            LogPrintf("ScriptWatcher - START");

            while (m_running)
            {
                int iTimeout= m_ScriptWatcherTimeout;
                int iCount = m_ScriptContexts.Count;
                if( iCount > 0)
                    iTimeout = 1000;

                m_Thread_are.WaitOne(iTimeout, false);
                iCount = m_ScriptContexts.Count;
                if (iCount > 0)
                {
                    LogPrintf("Checking {0} Script Contexts", iCount);
                    for (int i = 0; i < iCount; i++)
                    {
                        ScriptContext sc = (ScriptContext)m_ScriptContexts[i];
                        LogPrintf(" Context {0}", sc.m_context);

                        if (sc.m_proc.HasExited)
                        {
                            LogPrintf( " *** Script Complete - Context - {0},ExitCode = {1}", sc.m_context, sc.m_proc.ExitCode );

                            if (sc.m_fChain)
                            {
                                // The pre-increment moves past the query whose script just ended.
                                // If nothing later matches, FindAndRun clears m_fChain, and a
                                // later pass removes the context.
                                FindAndRun(sc, ++sc.m_iQueryOffset, sc.m_querys, sc.m_doc);
                            }
                            else
                            {
                                m_ScriptContexts.Remove(sc);
                                // iCount follows the shorter list, so the loop bound stays inside
                                // it.
                                iCount--;
                                i=0;
                            }

                            if (iCount == 0)
                            {
                                // With no contexts left, this pass ends early.
                                break;
                            }
                        }

                    }
                }
            }

        }
    }

    /// <summary>
    /// Per-script state: context number, the event document that triggered it, its process, the
    /// matched query list, the offset of the launching query, and whether to continue with later
    /// queries after it exits. FindAndRun updates the fields in place when chaining.
    /// </summary>
    class ScriptContext
    {
        public uint         m_context;
        public XmlDocument  m_doc;
        public Process      m_proc;
        public XmlNodeList  m_querys;
        public int          m_iQueryOffset;
        public bool         m_fChain;

        public ScriptContext(uint ctx, XmlDocument doc, Process proc, XmlNodeList querys, int iQueryOffset, bool fChain)
        {
            m_context = ctx;
            m_proc = proc;
            m_doc = doc;
            m_querys = querys;
            m_iQueryOffset = iQueryOffset;
            m_fChain = fChain;
        }


    }



}
