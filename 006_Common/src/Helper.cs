/*
 * Collects unrelated static utilities: copying bytes between managed arrays and unmanaged Segment
 * memory, hex-string conversions, IP address and mask checks, network reachability probes, posting
 * a report over HTTP, reading a zip entry, running an IronPython script, a shared random
 * generator, Windows power-state requests and deep cloning by binary serialization. The only
 * mutable state the methods share is the Random instance. The hex helpers build on
 * ConvertHexStringToByteArray, and all the power methods go through SetThreadExecutionState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Ionic.Zip;
using Microsoft.Scripting.Hosting;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace Common
{
    public static class Helper
    {
        private const string TORVIRIX_WEBSITE_URL = "torvirix.example";
        private const string GOOGLE_WEBSITE_URL = "google.com";

        #region Byte copy
        /// <summary>
        /// Copies into the unmanaged memory at data.Data. A length of -1 copies the whole array;
        /// any other value copies that many leading bytes. Nothing checks the segment's size, so
        /// the caller must make sure the target can hold that many bytes.
        /// </summary>
        public static void CopyBytesToSegment(byte[] /*in*/ byteData, Segment /*out*/ data, int length = -1)
        {
            if (byteData == null)
                throw new System.ArgumentNullException("byteData");

            if (data == null)
                throw new System.ArgumentNullException("data");

            if (length == -1)
                Marshal.Copy(byteData, 0, data.Data, byteData.Length);
            else
                Marshal.Copy(byteData, 0, data.Data, length);
        }

        /// <summary>
        /// Compares one 512-byte sector from each segment as 64 eight-byte words and returns false
        /// at the first difference. Sector n starts at byte n * 512, so sectorNo1 = 3 covers bytes
        /// 1536 to 2047. The offsets are not checked against the segments' bounds.
        /// </summary>
        public static bool SectorsAreEqual(Segment block1, int sectorNo1, Segment block2, int sectorNo2)
        {
            for (int i = 0; i < 64; i++)
            {
                if (Marshal.ReadInt64(block1.Data, i * 8 + sectorNo1 * 512) != Marshal.ReadInt64(block2.Data, i * 8 + sectorNo2 * 512))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Performs the same comparison as the overload above, using one sector number for both
        /// segments.
        /// </summary>
        public static bool SectorsAreEqual(Segment block1, Segment block2, int sectorNo)
        {
            for (int i = 0; i < 64; i++)
            {
                if (Marshal.ReadInt64(block1.Data, i * 8 + sectorNo * 512) != Marshal.ReadInt64(block2.Data, i * 8 + sectorNo * 512))
                    return false;
            }

            return true;
        }

        public static byte[] CopyBytesFromSegment(Segment data)
        {
            // A null segment yields an empty array rather than an exception. Otherwise the array
            // is sized from data.Size and filled from data.Data.
            if (data == null)
                return new byte[]{};

            var byteData = new byte[data.Size];
            Marshal.Copy(data.Data, byteData, 0, (int)data.Size);

            return byteData;
        }

        #endregion

        #region Structure processing
        public static object BytesToStructure(byte[] byteData, Type structureType)
        {
            object result = null;
            // The array is pinned so the garbage collector cannot move it while PtrToStructure
            // reads from its address. The finally block frees the handle even if the read throws.
            // The array must be at least as long as the marshalled size of structureType.
            GCHandle handler = GCHandle.Alloc(byteData, GCHandleType.Pinned);
            try
            {
                result = Marshal.PtrToStructure(handler.AddrOfPinnedObject(), structureType);
            }
            finally
            {
                if (handler.IsAllocated)
                    handler.Free();
            }
            

            return result;
        }
        #endregion

        #region RegExp
        public static Regex GetIpAddressRegex()
        {
            var regex = new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
            return regex;
        }
        #endregion

        public static bool CheckInternetConnection()
        {
            bool connection = false;

            var request = new Ping();
            try
            {
                // The second host is pinged only when the first ping does not succeed. A
                // PingException from either ping, such as a failed name lookup, is swallowed and
                // leaves the result false.
                PingReply pingReply = request.Send(TORVIRIX_WEBSITE_URL);

                if (pingReply != null && pingReply.Status == IPStatus.Success)
                    connection = true;
                else
                {
                    var request2 = new Ping();
                    PingReply pingReply2 = request2.Send(GOOGLE_WEBSITE_URL);

                    if (pingReply2 != null && pingReply2.Status == IPStatus.Success)
                        connection = true;
                }
            }
            catch (PingException) {}

            return connection;
        }

        

        [DebuggerNonUserCode]
        public static bool CheckTCPPortAvaliable(IPEndPoint ep, int timeoutMillis)
        {
            Contract.Requires<ArgumentNullException>(ep != null);
            Contract.Requires<ArgumentOutOfRangeException>(ep.Port > 0 && ep.Port < 65536);
            Contract.Requires<ArgumentOutOfRangeException>(timeoutMillis > 0);
            
            bool success = false;
            try
            {
                TcpClient tc = new TcpClient();

                // Starts an asynchronous connect and waits at most timeoutMillis for it to finish.
                // A signalled handle only means the attempt ended, so EndConnect decides whether
                // it succeeded, and a refused connection sets success back to false. Any other
                // exception is swallowed and the method returns false.
                IAsyncResult ar = tc.BeginConnect(ep.Address, ep.Port, null, null);
                success = ar.AsyncWaitHandle.WaitOne(timeoutMillis, false);

                if (success)
                {
                    try
                    {
                        tc.EndConnect(ar);
                    }
                    catch
                    {
                        success = false;
                    }
                    tc.Close();
                }
                else
                {
                    tc.Close();
                }
                ar.AsyncWaitHandle.Close();
            }
            catch (Exception)
            {}

            return success;
        }

        public static List<byte> ConvertHexStringToByteArray(string hexText)
        {
            Contract.Requires<System.ArgumentNullException>(hexText != null);

            // Spaces are removed before the length check, so "0A FF" becomes "0AFF" and yields
            // [0x0A, 0xFF]. An odd number of hex digits throws ArgumentException, and a non-hex
            // pair makes byte.Parse throw FormatException.
            hexText = hexText.Replace(" ", ""); // replace space
            if (hexText.Length % 2 == 1)
                throw new ArgumentException("hexText must be odd number");

            List<byte> resultStringList = new List<byte>();
            while (hexText.Length > 0)
            {
                string hexBinary = hexText.Substring(0, 2);
                hexText = hexText.Substring(2);

                byte b = byte.Parse(hexBinary, System.Globalization.NumberStyles.HexNumber);
                resultStringList.Add(b);
            }

            return resultStringList;
        }

        public static string FormatHexString(string hexText, string delimiter = " ")
        {
            Contract.Requires<System.ArgumentNullException>(hexText != null);

            string result = hexText.Replace(" ", "");
            // The step skips two digits plus the delimiter just inserted. For "0AFF10" with a
            // space delimiter: inserting at 2 gives "0A FF10", inserting at 5 gives "0A FF 10",
            // and i = 8 ends the loop.
            for (int i = 2; i < result.Length; i += (2 + delimiter.Length))
                result = result.Insert(i, delimiter);
            result.Trim();

            return result;
        }

        public static string ConvertHexStringToHexByteString(string hexText)
        {
            Contract.Requires<System.ArgumentNullException>(hexText != null);

            List<byte> list = ConvertHexStringToByteArray(hexText);

            string res = "";
            // Each byte becomes the char with that code, so "4142" gives "AB".
            foreach (byte oneByte in list)
                res += (char)oneByte;

            return res;
        }

        public static string ConvertStringToHexByteString(string text, string delimiter = " ")
        {
            Contract.Requires<System.ArgumentNullException>(text != null);
            Contract.Requires<System.ArgumentNullException>(delimiter != null);

            string res = "";
            foreach (char c in text.ToCharArray())
            {
                // Each char is cast to byte and written as two upper-case hex digits followed by
                // the delimiter. The trailing delimiter is then removed, so "AB" gives "41 42". An
                // empty input gives an empty string.
                res = res + ( (byte)c ).ToString("X2") + delimiter;
            }

            if (delimiter.Length > 0 && res.Length > 0) res = res.Remove(res.Length - delimiter.Length);

            return res;
        }

        public static string GetNumericEnding(int number)
        {
            return GetNumericEnding((long)number);
        }

        public static string GetNumericEnding(long number)
        {
            // Returns "s" unless the last decimal digit is 1: 1 and 21 give "", while 0, 2 and 12
            // give "s". For negative numbers the remainder is negative, so -1 gives "s".
            if (number % 10 != 1)
                return "s";
            else
                return "";
        }

        public static bool IsIPAddressValid(string ipAddress)
        {
            if (String.IsNullOrEmpty(ipAddress))
                return false;

            IPAddress iPAddressOut;
            // TryParse accepts IPv6 text as well as IPv4, so both count as valid.
            var retVal = IPAddress.TryParse(ipAddress, out iPAddressOut);

            return retVal;
        }

        public static bool IsIPmaskValid(string s)
        {
            try
            {
                // Expects the form "address/mask" with a dotted mask. A missing '/', a null string
                // or an unparsable part throws inside the try, and the method returns false.
                var parts = s.Split('/');
                IPAddress.Parse(parts[0]);
                
                uint mask = 0;
                foreach (var part in BitConverter.GetBytes((uint)IPAddress.Parse(parts[1]).Address))
                    mask = (mask << 8) + part;

                if (mask > 0)
                {
                    for (int i = 0; i < 32; ++i)
                    {
                        if ((mask & 0xC0000000) == 0x40000000) // saves only 1st 2 binary signs
                            return false;
                        mask <<= 1;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends mail. Because of low perfomance, it works properly only in separate thread.
        /// </summary>
        /// <param name="dataToSend">dataToSend != null</param>
        /// <param name="autoLog">can be null</param>
        /// <param name="url">Uri url != null, MUST XE ALWAYS http://reports.example/cgi-bin/erp.py</param>
        /// <returns></returns>
        public static string SendMail(string dataToSend, string autoLog = null, string url = "http://reports.example/cgi-bin/erp.py")
        {
            Contract.Requires<System.ArgumentNullException>(dataToSend != null);

            string result = "";

            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                // The report is sent as the form field err and is fully percent-encoded. The
                // autolog field is added only when it contains non-blank text.
                var escapedErrorLog = Uri.EscapeDataString(dataToSend);

                string data = String.Format("err={0}", escapedErrorLog);

                if (!String.IsNullOrWhiteSpace(autoLog))
                {
                    data += "&autolog=" + CustomUriEscape(autoLog);
                }

                var encoding = new UTF8Encoding();
                byte[] byteData = encoding.GetBytes(data);
                request.ContentLength = byteData.LongLength;

                var newStream = request.GetRequestStream();
                newStream.Write(byteData, 0, byteData.Length);
                newStream.Close();

                // The response body is returned as the result. Any exception, whether from the
                // request or the response, is caught and its text returned instead, so callers get
                // a string either way and cannot tell the two cases apart by type.
                var response = request.GetResponse();
                Stream stream1 = response.GetResponseStream();
                StreamReader sr = new StreamReader(stream1);
                result = sr.ReadToEnd();

                response.Close();
                sr.Close();
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Escapes each line separately and rejoins the lines with a raw '\n', so "a b\nc" becomes
        /// "a%20b\nc". The line breaks stay unencoded in the posted body.
        /// </summary>
        private static string CustomUriEscape(string autoLog)
        {
            var words = autoLog.Split('\n');
            for (int n = 0; n < words.Length; n++)
                words[n] = Uri.EscapeDataString(words[n]);
            return string.Join("\n", words);
        }

        public static string ReadFileFromZip(string zipFilePath, string fileToRead)
        {
            Contract.Requires<System.ArgumentNullException>(!String.IsNullOrEmpty(zipFilePath));
            Contract.Requires<System.ArgumentNullException>(!String.IsNullOrEmpty(fileToRead));
            Contract.Requires<System.ArgumentNullException>(File.Exists(zipFilePath));

            string sContents = null;
            using (ZipFile zip = ZipFile.Read(zipFilePath))
            {
                // Entry names are compared with exact, case-sensitive equality. The first matching
                // entry is read in full and decoded as ASCII; if no entry matches, the method
                // returns null.
                foreach (ZipEntry entry in zip)
                {
                    if (entry.FileName == fileToRead)
                    {
                        using (var csr = entry.OpenReader())
                        {
                            var bs = new byte[csr.Length];
                            csr.ReadExactly(bs, 0, bs.Length);
                            sContents = Encoding.ASCII.GetString(bs);

                            break;
                        }
                    }
                }
            }

            return sContents;
        }

        /// <summary>
        /// Result-value should be named 'result'!!!
        /// </summary>
        /// <param name="nameToValueMap">nameToValueMap != null</param>
        /// <param name="resultVariableName">resultVariableName != null</param>
        /// <param name="scriptFile">!String.IsNullOrEmpty(scriptFile)</param>
        /// <returns></returns>
        public static object RunPythonScript(
            Dictionary<string, object> nameToValueMap, 
            string resultVariableName, 
            string scriptFile)
        {
            Contract.Requires<System.ArgumentNullException>(nameToValueMap != null);
            Contract.Requires<System.ArgumentNullException>(resultVariableName != null);
            Contract.Requires<System.ArgumentException>(!String.IsNullOrEmpty(scriptFile));

            // A new Python engine and scope are created on every call, so no variables carry over
            // between runs.
            var engine = IronPython.Hosting.Python.CreateEngine();
            var sourceFile = engine.CreateScriptSourceFromFile(scriptFile);
            var runtime = engine.Runtime;
            var scope = runtime.CreateScope();

            foreach (var parameterName in nameToValueMap.Keys)
            {
                if (parameterName == "")
                    throw new System.ArgumentException("One of parameter name is empty");

                var val = nameToValueMap[parameterName];
                scope.SetVariable(parameterName, val);
            }

            // The script runs in the prepared scope, and the result variable is then read back as
            // a string. Reading a name the script did not set throws.
            sourceFile.Execute<string>(scope);
            var result = scope.GetVariable<string>(resultVariableName);
            return result;
        }

        #region Random
        /// <summary>
        /// A single Random instance is shared by every caller of GetRandom, so successive calls
        /// draw from one sequence.
        /// </summary>
        static System.Random __Generator = new System.Random();

        public static System.Random GetRandom()
        {
            return __Generator;
        }
        #endregion

        #region Sleep mode
        /// <summary>
        /// Enables away mode and prevents the system from sleeping.
        /// </summary>
        /// <returns>true if success, false otherwise</returns>
        public static bool PreventSleepMode()
        {
            // SetThreadExecutionState returns the previous state, or 0 on failure. When the
            // request that includes away mode fails, it is retried without away mode, and that
            // second result decides the return value.
            if ((SetThreadExecutionState(EXECUTION_STATE.ES_AWAYMODE_REQUIRED | EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED) == 0))
            {
                return (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED) != 0);
            }

            return true;
        }

        /// <summary>
        /// Forces the display to be on by resetting the display idle timer. 
        /// </summary>
        /// <returns>true if success, false otherwise</returns>
        public static bool PreventMonitorOff()
        {
            return (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED) != 0);
        }

        /// <summary>
        /// Enables away mode and forces the system to be in the working state by resetting the system idle timer
        /// and prevents the display from being turned off by resetting the display idle timer. 
        /// </summary>
        /// <returns>true if success, false otherwise</returns>
        public static bool PreventSleepAndMonitor()
        {
            if ((SetThreadExecutionState(EXECUTION_STATE.ES_AWAYMODE_REQUIRED | EXECUTION_STATE.ES_CONTINUOUS | 
                EXECUTION_STATE.ES_DISPLAY_REQUIRED | EXECUTION_STATE.ES_SYSTEM_REQUIRED) == 0))
            {
                return (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED | EXECUTION_STATE.ES_SYSTEM_REQUIRED) != 0);
            }

            return true;
        }

        /// <summary>
        /// Enable power saving
        /// </summary>
        /// <returns>true if success, false otherwise</returns>
        public static bool DenyPowerPreventions()
        {
            // Passing only ES_CONTINUOUS clears the system and display requirements set by the
            // methods above. Each of those methods also sets ES_CONTINUOUS, so its request lasts
            // until a call like this one changes it.
            return (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS) != 0);
        }

        [Flags]
        private enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);
        #endregion

        #region Serialization

        /// <summary>
        /// Serializes obj into memory and reads it back, which gives an independent copy of the
        /// whole object graph. Every type in the graph must be marked [Serializable], or Serialize
        /// throws.
        /// </summary>
        public static T DeepClone<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(ms, obj);
                ms.Position = 0;

                return (T)formatter.Deserialize(ms);
            }
        }

        #endregion
    }
}
