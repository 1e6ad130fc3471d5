/*
 * Tests the settings types in Common. It covers EmailSettings written to and read from a
 * ';'-joined string, both plain and encrypted, and InsightConfiguration saved to and read from its
 * file. That includes the static EmailNotifySettings shared by all instances. ClassChecker,
 * Wildcard and OSVersionInfo are checked briefly against known answers.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Common;
using Common.OSVersionInfo;
using Xunit;

namespace Tests.Common
{
    public class SettingsTests
    {
        /// <summary>
        /// The password holds a ';' and a space, to test how separators inside a value are handled.
        /// </summary>
        static EmailSettings Sample()
        {
            return new EmailSettings(3, "Operator", 1, 0, 2, 1, 1, "smtp.local", "unit@local", 1, "login", "p;ss word");
        }

        [Fact]
        public void EmailSettingsRoundTripPlainAndCrypted()
        {
            string plain = Sample().GetStringSettings(false);
            // The plain form keeps the password as written, ';' included, and reading it back
            // still returns the whole password.
            Assert.Equal("3;Operator;1;0;2;1;1;smtp.local;unit@local;1;login;p;ss word", plain);
            Assert.Equal("p;ss word", new EmailSettings(plain, false).EmailAuthPassword);
            // Recipients and login both contain ';', and the login also has a literal "%3B"; all
            // of them must survive the round trip unchanged.
            var several = new EmailSettings(3, "a@local;b@local", 1, 0, 2, 1, 1, "smtp.local", "unit@local", 1, "lo;gin%3B", "pw");
            var read = new EmailSettings(several.GetStringSettings(false), false);
            Assert.Equal(("a@local;b@local", "lo;gin%3B", (short)1, "pw"),
                (read.EmailRecipientName, read.EmailAuthLogin, read.EmailAuthRequired, read.EmailAuthPassword));

            string crypted = Sample().GetStringSettings(true);
            Assert.DoesNotContain("ss word", crypted);
            var back = new EmailSettings(crypted, true);
            Assert.Equal("p;ss word", back.EmailAuthPassword);
            Assert.Equal("smtp.local", back.EmailSMTPServer);
            Assert.Equal((short)2, back.EmailNMinutesIntervalId);

            // Replaces the last four characters with whichever of "AAAA" or "BBBB" differs from
            // them, so the tail always changes; ThrowsAny also accepts derived exception types.
            string tampered = crypted.Substring(0, crypted.Length - 4) + (crypted.EndsWith("AAAA") ? "BBBB" : "AAAA");
            Assert.ThrowsAny<CryptographicException>(() => new EmailSettings(tampered, true));
        }

        [Fact]
        public void ConfigurationSavesAndReadsBack()
        {
            // The file sits next to the test binaries and is deleted first, so ReadXml starts from
            // a missing file.
            string file = Path.Combine(AppContext.BaseDirectory, "Insight.cfg");
            File.Delete(file);
            try
            {
                var config = new InsightConfiguration();
                config.ReadXml(); // no file yet: writes the defaults
                Assert.True(File.Exists(file));
                Assert.Equal(InsightConfiguration.DEFAULT_SERVER_IP, config.WellaLinIp);

                config.WellaLinIp = "127.0.0.1";
                config.LastWellaLinChoice = InsightConfiguration.WellaLinChoice.Ethernet;
                config.ActivationCompanyName = "Lab";
                config.ActivationDateOfPurchase = new DateTime(2026, 3, 4);
                config.ImagingSettingsCreateSparcedFileIfPossible = false;
                InsightConfiguration.EmailNotifySettings = Sample();
                config.SaveXml();

                // EmailNotifySettings is static, so it is cleared before reading to show the value
                // comes from the file, and cleared again in finally.
                InsightConfiguration.EmailNotifySettings = null;
                var read = new InsightConfiguration();
                read.ReadXml();
                Assert.Equal("127.0.0.1", read.WellaLinIp);
                Assert.Equal(InsightConfiguration.WellaLinChoice.Ethernet, read.LastWellaLinChoice);
                Assert.Equal("Lab", read.ActivationCompanyName);
                Assert.Equal(new DateTime(2026, 3, 4), read.ActivationDateOfPurchase);
                Assert.False(read.ImagingSettingsCreateSparcedFileIfPossible);
                Assert.Equal("p;ss word", InsightConfiguration.EmailNotifySettings.EmailAuthPassword);
            }
            finally
            {
                InsightConfiguration.EmailNotifySettings = null;
                File.Delete(file);
            }
        }

        public class Marked : Attribute { }

        class Checked
        {
            [Marked] public int Good { get; set; }
            public int Bad { get; set; }
        }

        [Fact]
        public void ClassCheckerListsPropertiesWithoutTheAttribute()
        {
            // Only the property lacking the attribute is listed.
            Assert.Equal(new[] { "Bad" }, ClassChecker.CheckCompulsaryPropertyAttributes(typeof(Checked), typeof(Marked)));
            Assert.Throws<ArgumentNullException>(() => ClassChecker.CheckCompulsaryPropertyAttributes(typeof(Checked), null));
        }

        [Fact]
        public void WildcardMatchesWholeNames()
        {
            // * becomes .*, the dot is escaped, and the pattern is anchored at both ends to match
            // whole names.
            Assert.Equal(@"^.*\.cs$", Wildcard.WildcardToRegex("*.cs"));
            Assert.Matches(new Wildcard("disk?.img"), "disk1.img");
            // ? stands for exactly one character, so two digits do not match.
            Assert.DoesNotMatch(new Wildcard("disk?.img"), "disk12.img");
            // The given RegexOptions are applied, here making the match ignore case.
            Assert.Matches(new Wildcard("DISK*", RegexOptions.IgnoreCase), "disk.img");
        }

        [Fact]
        public void OSVersionInfoDescribesThisSystem()
        {
            Assert.Equal(Environment.Is64BitOperatingSystem ? 64 : 32, OSVersionInfo.Bits);
            Assert.False(String.IsNullOrEmpty(OSVersionInfo.Name));
            Assert.Contains(System.Runtime.InteropServices.RuntimeInformation.OSDescription, OSVersionInfo.NameAndEdition);
            // The report contains the major and minor version as the class itself reports them.
            Assert.Contains("Version " + OSVersionInfo.MajorVersion + "." + OSVersionInfo.MinorVersion, OSVersionInfo.GetOSInfoReport());
        }
    }
}
