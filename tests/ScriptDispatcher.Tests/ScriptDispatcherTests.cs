/*
 * Runs the real ScriptDispatcher through Init, Start, ProcessXmlMessage and Cleanup, then checks
 * what it writes to standard output and to its log file. Each test object copies the
 * SS_ScriptDispatcher.* files beside the assembly and points RootPath and SmartSystemPath at a
 * fresh temporary root. Dispose calls Cleanup if Start succeeded, writes the saved files back and
 * deletes the root. Tests that need a running dispatcher go through Started, so any settings a
 * test wants must be written before that call, because Start reads them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Intermec.SmartSystems.Services
{
    // Each test runs the real ScriptDispatcher; the registry lives under MONO_REGISTRY_PATH (see README.md).
    public class ScriptDispatcherTests : IDisposable
    {
        /// <summary>
        /// The folder of the assembly that holds ScriptDispatcher; the tests read, overwrite and
        /// delete the settings and schema files found there.
        /// </summary>
        static readonly string Dir = Path.GetDirectoryName(typeof(ScriptDispatcher).Assembly.Location);
        static readonly string Settings = Path.Combine(Dir, "SS_ScriptDispatcher.xml");
        /// <summary>
        /// Asks for the Context of instance 1001. The answer holds the event message while that
        /// event is being handled, and Not Found once it is finished.
        /// </summary>
        const string ContextMessage = "<Event Action=\"Get\"><Subsystem Name=\"ScriptDispatcher\"><Group Name=\"Script\"><Field Name=\"Context\" Instance=\"1001\"/></Group></Subsystem></Event>";
        /// <summary>
        /// Five Startup/Normal queries. Off is disabled, First and Second match device CK30, Never
        /// matches nothing, and Last matches any message with a Field. The expected results show
        /// that Second's Continue="false" ends the chain, so CK30 starts first and second only.
        /// CK31 starts only last, and an event with no Field starts none.
        /// </summary>
        const string Queries = @"<ScriptDispatcher><EventList><Event Type=""Startup"" SubType=""Normal""><QueryList>
<Query Name=""Off"" Type=""CScript"" ScriptName=""off.vbs"" CmdLine="""" Enabled=""false"" Continue=""true"">true()</Query>
<Query Name=""First"" Type=""CScript"" ScriptName=""first.vbs"" CmdLine=""%//Field[@Name='Device']% [%//Field[@Name='None']%]"" Enabled=""true"" Continue=""true"">//Field[@Name='Device']='CK30'</Query>
<Query Name=""Never"" Type=""CScript"" ScriptName=""never.vbs"" CmdLine="""" Enabled=""true"" Continue=""true"">false()</Query>
<Query Name=""Second"" Type=""CScriptD"" ScriptName=""second.vbs"" CmdLine=""x"" Enabled=""true"" Continue=""false"">//Field[@Name='Device']='CK30'</Query>
<Query Name=""Last"" Type=""CScript"" ScriptName=""last.vbs"" CmdLine="""" Enabled=""true"" Continue=""true"">boolean(//Field)</Query>
</QueryList></Event></EventList></ScriptDispatcher>";

        /// <summary>
        /// Field initialisers run before the constructor body, so m_texts lines up with this list
        /// index by index.
        /// </summary>
        readonly string[] m_files = Directory.GetFiles(Dir, "SS_ScriptDispatcher.*");
        readonly string[] m_texts;
        /// <summary>
        /// Ends in a slash because Log and Create build paths by plain concatenation.
        /// </summary>
        readonly string m_root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        ScriptDispatcher m_sd;
        bool m_started;

        public ScriptDispatcherTests()
        {
            m_texts = m_files.Select(File.ReadAllText).ToArray();
        }

        public void Dispose()
        {
            // True only after Started's Start returned true. A test that calls Cleanup itself
            // clears it first, so Cleanup is not called twice.
            if (m_started)
            {
                m_sd.Cleanup();
            }
            // Also restores files that a test deleted, because the list was taken before the test
            // ran.
            for (int i = 0; i < m_files.Length; i++)
            {
                File.WriteAllText(m_files[i], m_texts[i]);
            }
            // The root always exists here, because every test calls Create, and Create makes
            // root/Logs.
            Directory.Delete(m_root, true);
        }

        string Log
        {
            get { return m_root + "Logs/SS_Scrpt_Dsptch.log"; }
        }

        /// <summary>
        /// Writes logging (1 or 0) to the SS_Scrpt_Dsptch value before the dispatcher is built.
        /// </summary>
        ScriptDispatcher Create(int logging)
        {
            Directory.CreateDirectory(m_root + "Logs");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intermec\SmartSystem\Server").SetValue("RootPath", m_root);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intermec\SmartSystem").SetValue("SmartSystemPath", m_root);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intermec\SmartSystem\Logging").SetValue("SS_Scrpt_Dsptch", logging);
            return m_sd = new ScriptDispatcher();
        }

        ScriptDispatcher Started()
        {
            Create(1);
            // The assignment happens before Assert checks it, so Dispose sees Start's real result
            // even if the assertion fails.
            Assert.True(m_started = m_sd.Start());
            return m_sd;
        }

        // What the sub-service hands the server (Send, LogEvent) while action runs.
        static string Output(Action action)
        {
            // Swaps Console.Out for a buffer. The finally block puts the real writer back even if
            // action throws.
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        static string EnableMessage(string action, string name, string value)
        {
            // Builds a Get or Set for the Enable flag of the Startup/Normal query named by name.
            return "<Event Action=\"" + action + "\"><Subsystem Name=\"ScriptDispatcher\"><Group Name=\"Enable\"><Field Name=\"Type\">Startup</Field>"
                + "<Field Name=\"SubType\">Normal</Field><Field Name=\"Name\">" + name + "</Field><Field Name=\"Enable\">" + value + "</Field></Group></Subsystem></Event>";
        }

        /// <summary>
        /// LMApi always reports a count of 0, so Init must fail with Critical event 205150 whatever
        /// the logging setting. A log file should exist only when logging is 1.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void Init_EndsAtLicenceRefusal(int logging)
        {
            ScriptDispatcher sd = Create(logging);
            bool ok = true;
            string output = Output(() => ok = sd.Init());

            Assert.False(ok);
            Assert.Equal("LogEvent: Critical 205150 ScriptDispatcher::Init", output.Trim());
            Assert.Equal(logging == 1, File.Exists(Log));
            if (logging == 1)
            {
                string log = File.ReadAllText(Log);
                Assert.Contains("Not Licensed - Exiting", log);
                // The log must stop at the licence refusal, before any Script Dir entry.
                Assert.DoesNotContain("Script Dir", log);
            }
        }

        [Fact]
        public void Start_LoadsShippedSettings_CleanupEndsWatcher()
        {
            ScriptDispatcher sd = Started();
            // Reads the private watcher thread by reflection so the test can check that Cleanup
            // ends it.
            Thread watcher = (Thread)typeof(ScriptDispatcher).GetField("m_ScriptWatcherThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sd);
            Assert.True(watcher.IsAlive);

            m_started = false;
            Assert.True(sd.Cleanup());
            Assert.False(watcher.IsAlive);
        }

        /// <summary>
        /// Cases: schema missing gives 205134, settings missing gives 205133, and settings with
        /// Events in place of EventList give 205132. All are expected as Major events from
        /// ScriptDispatcher::Init.
        /// </summary>
        [Theory]
        [InlineData("xsd", null, "205134")]
        [InlineData("xml", null, "205133")]
        [InlineData("xml", "<ScriptDispatcher><Events/></ScriptDispatcher>", "205132")]
        public void Start_FailsWithEvent(string file, string content, string id)
        {
            string path = Path.Combine(Dir, "SS_ScriptDispatcher." + file);
            if (content == null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, content);
            }
            ScriptDispatcher sd = Create(1);
            bool ok = true;
            string output = Output(() => ok = sd.Start());

            Assert.False(ok);
            Assert.StartsWith("LogEvent: Major " + id + " ScriptDispatcher::Init", output);
        }

        [Fact]
        public void EnabledFlag_GetSetAndNotFound()
        {
            ScriptDispatcher sd = Started();

            // AutoDeploy.vbs is read from the shipped settings as enabled. The Set must change the
            // settings file on disk.
            string get = Output(() => sd.ProcessXmlMessage(EnableMessage("Get", "AutoDeploy.vbs", "")));
            Assert.Contains("<Event Action=\"RespGet\">", get);
            Assert.Contains("<Field Name=\"Enable\">true</Field>", get);

            string set = Output(() => sd.ProcessXmlMessage(EnableMessage("Set", "AutoDeploy.vbs", "false")));
            Assert.Contains("<Event Action=\"RespSet\">", set);
            Assert.Contains("Enabled=\"false\"", File.ReadAllText(Settings));

            string missing = Output(() => sd.ProcessXmlMessage(EnableMessage("Get", "Missing.vbs", "")));
            Assert.Contains("<Field Name=\"Enable\"><Error>Not Found</Error></Field>", missing);
        }

        [Theory]
        [InlineData("CK30", "first.vbs,second.vbs")]
        [InlineData("CK31", "last.vbs")]
        [InlineData(null, "")]
        public void Event_RunsFirstMatchingQueryAndChains(string device, string started)
        {
            // Written before Started so that Start loads these queries.
            File.WriteAllText(Settings, Queries);
            ScriptDispatcher sd = Started();
            string message = "<Event><Subsystem Name=\"Startup\"><Group Name=\"Normal\">"
                + (device == null ? "" : "<Field Name=\"Device\">" + device + "</Field>") + "</Group></Subsystem></Event>";
            sd.ProcessXmlMessage(message);

            string answer = Output(() => sd.ProcessXmlMessage(ContextMessage));
            Assert.Contains(device == null ? "<Error>Not Found</Error>" : "<Field Name=\"Context\" Instance=\"1001\">" + message + "</Field>", answer);
            // Polls up to 40 times at 500 ms, about 20 seconds, until the context reads Not Found,
            // meaning the chain of scripts has ended.
            for (int i = 0; i < 40 && !answer.Contains("<Error>Not Found</Error>"); i++)
            {
                Thread.Sleep(500);
                answer = Output(() => sd.ProcessXmlMessage(ContextMessage));
            }
            Assert.Contains("<Error>Not Found</Error>", answer);

            string log = File.ReadAllText(Log);
            // The lazy .*? stops at the first script name on each line, and the matches come out
            // in log order.
            MatchCollection matched = Regex.Matches(log, @"Query Matched, exe - CScript\.exe, CmdLine - .*?(\w+\.vbs)");
            Assert.Equal(started, string.Join(",", matched.Cast<Match>().Select(m => m.Groups[1].Value)));
            Assert.DoesNotMatch("ExitCode = [1-9]", log);
            if (device == "CK30")
            {
                // A CScript query runs with //B //NoLogo, the quoted script path under
                // Dir\Scripts, instance 00001001 and the expanded CmdLine. The unmatched XPath
                // placeholder expands to nothing, which gives "[]". The CScriptD query Second
                // passes its script name, the next instance 00001002 and its CmdLine x.
                Assert.Contains("CmdLine - //B //NoLogo \"" + Dir + "\\Scripts\\first.vbs\" 00001001 CK30 []", log);
                Assert.Contains("CmdLine - second.vbs 00001002 x", log);
            }
        }
    }
}
