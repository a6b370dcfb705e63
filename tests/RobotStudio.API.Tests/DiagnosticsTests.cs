/*
 * Checks diagnostic services. The logger's events reach handlers only when MainThread.Drain runs
 * the queued work. Other tests cover measuring-unit conversions and display strings, and the
 * license validator when lookups find nothing and installs and acquisitions are refused. Two more
 * check the layout of the usage log written to a supplied writer and XML downloads from a local
 * HTTP server. Logger events, the license validator and the current culture are process-wide, so
 * each test that touches them unsubscribes, shuts down or restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using RobotStudio.API.Internal;
using Xunit;

namespace RobotStudio.API.Tests
{
    public class DiagnosticsTests : ApiTest
    {
        [Fact]
        public void LoggerKeepsMessagesAndRaisesEventsOnTheMainThread()
        {
            // Messages left by other tests are cleared so that the later count of one message
            // holds.
            Logger.Clear();
            var added = new List<LogMessage>();
            var removed = new List<LogMessage>();
            // Only messages added with bring-to-front set are recorded, so the "Saved" message
            // never reaches added.
            LogMessageAddedEventHandler onAdded = (s, e) => { if (e.BringToFront) added.Add(e.Message); };
            LogMessageRemovedEventHandler onRemoved = (s, e) => removed.Add(e.Message);
            LogMessageActivatedEventHandler onActivated = (s, e) => e.Handled = true;
            Logger.LogMessageAdded += onAdded;
            Logger.LogMessageRemoved += onRemoved;
            Logger.MessageActivated += onActivated;
            try
            {
                var warning = new LogMessage("Low air pressure", "Cell", LogMessageSeverity.Warning);
                Logger.AddMessage(warning, true);
                Logger.AddMessage(new LogMessage("Saved", "Files"));
                // Added events are queued rather than raised inside AddMessage, and Drain delivers
                // them.
                Assert.Empty(added);
                MainThread.Drain();
                Assert.Equal(new[] { warning }, added);

                Logger.RemoveMessage(warning);
                MainThread.Drain();
                Assert.Equal(new[] { warning }, removed);
                // After the warning is removed, only the "Saved" message is left.
                Assert.Single(Logger.GetMessages());

                // Clear with a category removes only the messages of that category.
                Logger.Clear("Files");
                Assert.Empty(Logger.GetMessages("Files"));

                // The activation handler marks the event handled, and the call must complete
                // without throwing.
                Logger.ActivateMessage(this, new LogMessage("Handled elsewhere"));
            }
            finally
            {
                Logger.LogMessageAdded -= onAdded;
                Logger.LogMessageRemoved -= onRemoved;
                Logger.MessageActivated -= onActivated;
            }
        }

        [Fact]
        public void MeasuringUnitsConvertAndValidate()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Invariant culture fixes "." as the decimal separator for the display strings checked
            // below.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // The third argument is the factor to SI and the fourth an offset. 250 mm times
                // 0.001 is 0.25, and 293.15 converted back with factor 1 and offset 273.15 gives
                // 20.
                var mm = new MeasuringUnit("length.mm", 7, 0.001, 0, 2, 3);
                var celsius = new MeasuringUnit("temperature.C", 8, 1, 273.15, 1, 1);
                Assert.Equal(0.25, mm.ConvertToSI(250), 12);
                Assert.Equal(250, mm.ConvertFromSI(0.25), 9);
                Assert.Equal(20, celsius.ConvertFromSI(293.15), 9);
                // The fifth argument sets the default number of decimals, two here, and an
                // explicit count of 3 overrides it.
                Assert.Equal("250.00", mm.ConvertFromSIToDisplayString(0.25));
                Assert.Equal("250.000", mm.ConvertFromSIToDisplayString(0.25, 3));
                Assert.Equal(0.0125, mm.ConvertToSIFromDisplayString("12.5"), 12);
                Assert.Equal("", mm.DisplayName);
                Assert.False(mm.BuiltIn);
                Assert.True(MeasuringUnit.IsValidDisplayCharacter('.'));
                Assert.False(MeasuringUnit.IsValidDisplayCharacter('x'));
                // The rejected string uses only characters that also occur in the accepted one, so
                // the check looks at their order, not just the character set.
                Assert.True(MeasuringUnit.IsValidDisplayString("-1.5e3"));
                Assert.False(MeasuringUnit.IsValidDisplayString("1-e-"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LicensingWithTheRefusingStandIn()
        {
            // Initialize is paired with Shutdown in the finally block, and the last assertion
            // confirms that Initialized drops back to false.
            LicenseValidator.Initialize();
            try
            {
                Assert.True(LicenseValidator.Initialized);
                Assert.Empty(LicenseValidator.GetInstalledLicenses());

                // A failed lookup still sets info, with IsValid false, and leaves a message for
                // GetLastError.
                Assert.False(LicenseValidator.GetLicenseInformation("Premium", out LicenseInformation info));
                Assert.False(info.IsValid);
                Assert.Equal("No license with the requested feature was found.", LicenseValidator.GetLastError());
                Assert.False(LicenseValidator.IsValidLicenseAvailable("Premium"));

                // Installing and acquiring fail by returning false with a message containing
                // "refused". AcquireLicenseToken reports the same refusal by throwing.
                Assert.False(LicenseValidator.InstallLicense(new byte[] { 1, 2, 3 }, out info));
                Assert.Contains("refused", LicenseValidator.GetLastError());

                Assert.False(LicenseValidator.AcquireLicense("Premium", LicenseHoldType.AllowRelease));
                Assert.Contains("refused", LicenseValidator.GetLastError());
                Assert.Throws<RobotStudioLicenseException>(() => LicenseValidator.AcquireLicenseToken("Premium"));
            }
            finally
            {
                LicenseValidator.Shutdown();
            }
            Assert.False(LicenseValidator.Initialized);
        }

        [Fact]
        public void UsageLogRecordsItemsAndEndsOnShutdown()
        {
            var writer = new StringWriter();
            // The usage log goes to a StringWriter so its text can be read back after
            // RobotStudioAPI.Shutdown, which writes the closing sections.
            UsageLogger.InitializeForTest(writer);
            UsageLogger.Log("Command", "Save");
            ApplicationLogger.LogError("Disk full");
            var ex = new InvalidOperationException("Bad state");
            ex.Data["Station"] = "Cell 4";
            ApplicationLogger.LogException(ex, true);
            // Two hundred entries check that every logged item has reached the writer by shutdown.
            for (int i = 0; i < 200; i++)
                UsageLogger.Log("Step", i.ToString(CultureInfo.InvariantCulture));
            RobotStudioAPI.Shutdown();

            // Splitting with StringSplitOptions.None keeps empty lines. So lines[0] is the very
            // first line and lines[end + 1] is the line right after the log end marker.
            string[] lines = writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("RobotStudioUsage|V1", lines[0]);
            Assert.Single(lines, l => l == "----HEADER BEGIN----");
            for (int i = 0; i < 200; i++)
                Assert.Contains(lines, l => l.EndsWith("|Step|" + i.ToString(CultureInfo.InvariantCulture)));
            Assert.Contains(lines, l => l.EndsWith("|Command|Save"));
            Assert.Contains(lines, l => l.EndsWith("|Error|Disk full"));
            // LogException with true marks the entry UserVisible and writes the exception type.
            // Each Data entry follows as its own key=value line, here "Station=Cell 4".
            Assert.Contains(lines, l => l.Contains("|Exception|") && l.EndsWith("|System.InvalidOperationException|UserVisible"));
            Assert.Contains("Station=Cell 4", lines);
            int end = Array.IndexOf(lines, "----LOG END----");
            // The sections close in order: the exception section ends, then the log ends, then
            // statistics begin on the next line.
            Assert.True(end > Array.IndexOf(lines, "----EXCEPTION END----"));
            Assert.Equal("----STATS BEGIN----", lines[end + 1]);
            Assert.Contains("----STATS END----", lines);
        }

        [Fact]
        public void WebHelperDownloadsXmlFromALocalServer()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task server = Task.Run(() =>
            {
                // The server answers two connections in turn, first with valid XML and then with a
                // body that is not XML.
                foreach (string body in new[] { "<catalog><item>gripper</item></catalog>", "not xml" })
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // The request head is read up to its blank line before the reply is
                        // written.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        byte[] content = Encoding.UTF8.GetBytes(body);
                        // Content-Length and Connection: close tell the client where the body
                        // ends.
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nConnection: close\r\nContent-Length: " + content.Length + "\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(content, 0, content.Length);
                    }
                }
            });
            try
            {
                // Loopback downloads work even though internet access is blocked by the
                // configuration.
                XDocument doc = WebHelper.DownloadXmlDocument("http://127.0.0.1:" + port + "/catalog.xml").GetAwaiter().GetResult();
                Assert.Equal("gripper", doc.Root.Element("item").Value);
                Task<XDocument> bad = WebHelper.DownloadXmlDocument("http://127.0.0.1:" + port + "/broken.xml");
                // The parse failure faults the task, and Wait wraps it in an AggregateException
                // whose inner exception is an XmlException.
                Assert.Throws<AggregateException>(() => bad.Wait());
                Assert.IsAssignableFrom<System.Xml.XmlException>(bad.Exception.InnerException);
                // The server task can finish only after both connections were served, and it must
                // do so within ten seconds.
                Assert.True(server.Wait(10000));
            }
            finally
            {
                listener.Stop();
            }
            // BlockInternetAccess is "true" in the test configuration.
            Assert.False(WebHelper.HasInternetConnectivity);
        }
    }
}
