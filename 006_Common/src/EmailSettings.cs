/*
 * Holds one set of e-mail notification settings and converts it to and from a single
 * semicolon-separated line of twelve fields. The string constructor parses that line field by
 * field in a fixed order, and GetStringSettings writes the fields back in the same order. The
 * free-text fields pass through Escape and Unescape so that an embedded ';' survives the round
 * trip. The password is the last field and can be stored encrypted with Windows DPAPI for the
 * current user, so a line written with crypt true must be read back with crypted true under the
 * same user account.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public class EmailSettings
    {
        #region Attributes

        public int SettingsId { get; set; }
        public string EmailRecipientName { get; set; }
        public short EmailSendOnStart { get; set; }
        public short EmailSendEveryNMinutes { get; set; }
        public short EmailNMinutesIntervalId { get; set; }
        public short EmailSendOnFinish { get; set; }
        public short EmailUseSMTP { get; set; }
        public string EmailSMTPServer { get; set; }
        public string EmailSender { get; set; }
        public short EmailAuthRequired { get; set; }
        public string EmailAuthLogin { get; set; }
        public string EmailAuthPassword { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Fields are read left to right, each one up to the next ';'. If the line has fewer than
        /// eleven separators, IndexOf returns -1, the Substring length becomes negative and an
        /// ArgumentOutOfRangeException is thrown. A non-numeric value in a numeric field makes
        /// Parse throw FormatException.
        /// </summary>
        public EmailSettings(string settingsString, bool crypted = true)
        {
            int currentPos = 0;
            int nextPos = settingsString.IndexOf(';', currentPos);

            SettingsId = Int32.Parse(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailRecipientName = Unescape(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailSendOnStart = Int16.Parse(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailSendEveryNMinutes = Int16.Parse(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailNMinutesIntervalId = Int16.Parse(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailSendOnFinish = Int16.Parse(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailUseSMTP = Int16.Parse(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailSMTPServer = Unescape(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailSender = Unescape(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailAuthRequired = Int16.Parse(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailAuthLogin = Unescape(settingsString.Substring(currentPos, nextPos - currentPos));

            // The password takes everything after the eleventh ';' and is not unescaped, so it may
            // itself contain ';'. A Base64 value written by GetStringSettings contains neither ';'
            // nor '%'.
            currentPos = nextPos + 1;
            EmailAuthPassword = settingsString.Substring(currentPos);

            if (crypted)
            {
                // The stored value is Base64 text of DPAPI output. Decoding or unprotecting throws
                // if the line was written unencrypted or by another Windows user.
                byte[] bytePasword = ProtectedData.Unprotect(Convert.FromBase64String(EmailAuthPassword), null, DataProtectionScope.CurrentUser);
                EmailAuthPassword = Encoding.Unicode.GetString(bytePasword);
            }
        }


        public EmailSettings(int settingsId, string emailRecipientName, short emailSendOnStart, short emailSendEveryNMinutes, short emailNMinutesIntervalId, short emailSendOnFinish, short emailUseSMTP, string emailSMTPServer, string emailSender, short emailAuthRequired, string emailAuthLogin, string emailAuthPassword)
        {
            SettingsId = settingsId;
            EmailRecipientName = emailRecipientName;
            EmailSendOnStart = emailSendOnStart;
            EmailSendEveryNMinutes = emailSendEveryNMinutes;
            EmailNMinutesIntervalId = emailNMinutesIntervalId;
            EmailSendOnFinish = emailSendOnFinish;
            EmailUseSMTP = emailUseSMTP;
            EmailSMTPServer = emailSMTPServer;
            EmailSender = emailSender;
            EmailAuthRequired = emailAuthRequired;
            EmailAuthLogin = emailAuthLogin;
            EmailAuthPassword = emailAuthPassword;
        }

        #endregion

        public string GetStringSettings(bool crypt = true)
        {
            string password = EmailAuthPassword;

            if (crypt)
            {
                // The password is encrypted as UTF-16 bytes, which matches the Encoding.Unicode
                // decoding in the constructor.
                byte[] byteData = Encoding.Unicode.GetBytes(password);
                byte[] byteCryptedData = ProtectedData.Protect(byteData, null, DataProtectionScope.CurrentUser);
                password = Convert.ToBase64String(byteCryptedData);
            }

            // The field order here must match the parse order in the string constructor. A null
            // text field is written as empty, so it reads back as an empty string rather than
            // null.
            string ret = String.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10};{11}", SettingsId, Escape(EmailRecipientName), EmailSendOnStart, EmailSendEveryNMinutes, EmailNMinutesIntervalId, EmailSendOnFinish, EmailUseSMTP, Escape(EmailSMTPServer), Escape(EmailSender), EmailAuthRequired, Escape(EmailAuthLogin), password);
            return ret;
        }

        // The text fields may hold ';' (several recipients): it is written as %3B, and '%' as %25.
        private static string Escape(string value)
        {
            // '%' is escaped first, so a literal "%3B" in the input becomes "%253B" and is not
            // later read as an escaped ';'. For example, "50%;x" becomes "50%25%3Bx".
            return value?.Replace("%", "%25").Replace(";", "%3B");
        }

        private static string Unescape(string value)
        {
            // The replacements run in the reverse order of Escape: "50%25%3Bx" becomes "50%25;x"
            // and then "50%;x". Unlike Escape, this method throws on a null value.
            return value.Replace("%3B", ";").Replace("%25", "%");
        }
    }
}
