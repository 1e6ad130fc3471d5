/*
 * Tests the static Helper methods in Common. They cover byte copies between arrays, Segments and
 * packed structures; hex string conversion; address and mask checks; a TCP port probe and an error
 * report posted to local test servers; zip entry reads; a script run; deep cloning; and the power
 * request calls. The network tests get their ports from the OS and start their own servers on
 * loopback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace Tests.Common
{
    /// <summary>
    /// Joins the FixedPortsCollection, so xUnit does not run it in parallel with the other classes
    /// in that collection.
    /// </summary>
    [Collection(FixedPortsCollection.NAME)]
    public class HelperTests
    {
        /// <summary>
        /// Pack = 1 places the 4-byte Build right after the 2-byte Version with no padding, six
        /// bytes in all, matching the array passed to BytesToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct Header
        {
            public ushort Version;
            public uint Build;
        }

        [Fact]
        public void CopiesBytesThroughSegmentsAndStructures()
        {
            var seg = new Segment(4);
            Helper.CopyBytesToSegment(new byte[] { 1, 2, 3, 4 }, seg);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Helper.CopyBytesFromSegment(seg));

            // The third argument limits the copy to two bytes at the start of the segment, so the
            // last two bytes keep 3 and 4.
            Helper.CopyBytesToSegment(new byte[] { 9, 9, 9, 9 }, seg, 2);
            Assert.Equal(new byte[] { 9, 9, 3, 4 }, Helper.CopyBytesFromSegment(seg));

            // Little-endian: bytes 02 01 give 0x0102, and 10 00 00 00 give 16.
            var header = (Header)Helper.BytesToStructure(new byte[] { 0x02, 0x01, 0x10, 0, 0, 0 }, typeof(Header));
            Assert.Equal(0x0102, header.Version);
            Assert.Equal(16u, header.Build);

            var a = new Segment(1024);
            var b = new Segment(512);
            a.FillRandomly();
            // Copies a's second 512-byte half into b, so a's sector 1 and b's sector 0 hold the
            // same bytes.
            b.FillFrom(a, 512, 0, 512);
            Assert.True(Helper.SectorsAreEqual(a, 1, b, 0));
            // The three-argument overload is expected to report inequality, because a's first half
            // is random data unrelated to b.
            Assert.False(Helper.SectorsAreEqual(a, b, 0));
        }

        [Fact]
        public void ConvertsAndFormatsHex()
        {
            // Spaces are skipped and lowercase digits are accepted.
            Assert.Equal(new List<byte> { 0x0A, 0xFF }, Helper.ConvertHexStringToByteArray("0A ff"));
            // An odd number of digits cannot form whole bytes and throws.
            Assert.Throws<ArgumentException>(() => Helper.ConvertHexStringToByteArray("ABC"));
            Assert.Throws<ArgumentNullException>(() => Helper.ConvertHexStringToByteArray(null));
            Assert.Equal("AA-BB-CC", Helper.FormatHexString("AA BBCC", "-"));
            // Each digit pair is a character code: "4142" gives "AB", and the next line does the
            // reverse.
            Assert.Equal("AB", Helper.ConvertHexStringToHexByteString("4142"));
            Assert.Equal("41 42", Helper.ConvertStringToHexByteString("AB"));
            // Plural suffix: "s" for 2 and empty for 1.
            Assert.Equal("s", Helper.GetNumericEnding(2));
            Assert.Equal("", Helper.GetNumericEnding(1));
        }

        [Fact]
        public void ValidatesAddressesAndMasks()
        {
            Assert.True(Helper.IsIPAddressValid("10.1.2.3"));
            Assert.False(Helper.IsIPAddressValid("10.1.2.300"));
            Assert.False(Helper.IsIPAddressValid(""));
            Assert.True(Helper.IsIPmaskValid("10.0.0.0/255.255.255.0"));
            Assert.False(Helper.IsIPmaskValid("10.0.0.0/255.0.255.0"));
            Assert.False(Helper.IsIPmaskValid("garbage"));
            // The regex finds an address inside surrounding text, not only as a whole string.
            Assert.Matches(Helper.GetIpAddressRegex(), "unit at 127.0.0.1 answers");
        }

        [Fact]
        public void ChecksTcpPortAndPostsErrorReport()
        {
            // Port 0 lets the OS choose a free port, which is then read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                Assert.True(Helper.CheckTCPPortAvaliable(new IPEndPoint(IPAddress.Loopback, port), 2000));
                // Accepts the connection the check left pending; a Receive of 0 bytes means the
                // peer has already closed it.
                using (Socket checker = listener.AcceptSocket())
                {
                    checker.ReceiveTimeout = 5000;
                    Assert.Equal(0, checker.Receive(new byte[1])); // the check closed its connection
                }
            }
            finally
            {
                listener.Stop();
            }
            // Once the listener has stopped, nothing accepts on the port and the check returns
            // false.
            Assert.False(Helper.CheckTCPPortAvaliable(new IPEndPoint(IPAddress.Loopback, port), 500));
            // A zero timeout is rejected as out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => Helper.CheckTCPPortAvaliable(new IPEndPoint(IPAddress.Loopback, port), 0));

            var http = new HttpListener();
            int httpPort = FreePort();
            string url = "http://127.0.0.1:" + httpPort + "/erp/";
            http.Prefixes.Add(url);
            http.Start();
            try
            {
                // A background server answers exactly one request and returns the body it
                // received, for the assertion below.
                Task<string> server = Task.Run(() =>
                {
                    HttpListenerContext ctx = http.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes("received");
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                    return body;
                });
                Assert.Equal("received", Helper.SendMail("disk & error", "line1\nline2", url));
                // The first argument goes percent-encoded into err, and the second goes unencoded
                // into autolog.
                Assert.Equal("err=disk%20%26%20error&autolog=line1\nline2", server.Result);
            }
            finally
            {
                http.Stop();
            }
        }

        [Fact]
        public void ReadsFileFromZip()
        {
            string zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            // The writer is disposed before the archive, so the entry is complete when the zip is
            // closed and then read.
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("fw/version.txt").Open()))
                writer.Write("1.02");
            try
            {
                Assert.Equal("1.02", Helper.ReadFileFromZip(zipPath, "fw/version.txt"));
                // A missing entry yields null rather than an exception.
                Assert.Null(Helper.ReadFileFromZip(zipPath, "missing.txt"));
            }
            finally
            {
                File.Delete(zipPath);
            }
        }

        [Fact]
        public void RunsPythonScript()
        {
            string script = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".py");
            File.WriteAllText(script, "result = str(a + b)\n");
            try
            {
                var vars = new Dictionary<string, object> { { "a", 2 }, { "b", 3 } };
                // a and b are put into the script's scope, and the variable named result is read
                // back as "5".
                Assert.Equal("5", Helper.RunPythonScript(vars, "result", script));
                // A variable with an empty name is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => Helper.RunPythonScript(new Dictionary<string, object> { { "", 1 } }, "result", script));
            }
            finally
            {
                File.Delete(script);
            }
        }

        /// <summary>
        /// Marked Serializable; this is the type passed to DeepClone below.
        /// </summary>
        [Serializable]
        class Settings
        {
            public string Name;
            public List<int> Values;
        }

        [Fact]
        public void DeepClonesAnObjectGraph()
        {
            var original = new Settings { Name = "unit", Values = new List<int> { 1, 2 } };
            Settings copy = Helper.DeepClone(original);
            // NotSame shows the list was copied, not shared with the original.
            Assert.NotSame(original.Values, copy.Values);
            Assert.Equal("unit", copy.Name);
            Assert.Equal(new[] { 1, 2 }, copy.Values);
        }

        [Fact]
        public void PreventsAndAllowsSleep()
        {
            Assert.True(Helper.PreventSleepMode());
            Assert.True(Helper.PreventMonitorOff());
            Assert.True(Helper.PreventSleepAndMonitor());
            // DenyPowerPreventions runs last, after the three prevention calls, and also returns
            // true.
            Assert.True(Helper.DenyPowerPreventions());
        }

        /// <summary>
        /// Asks the OS for a free loopback port, then closes the listener so the caller can bind
        /// that port itself.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
