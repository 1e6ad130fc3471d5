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

        public EmailSettings(string settingsString, bool crypted = true)
        {
            int currentPos = 0;
            int nextPos = settingsString.IndexOf(';', currentPos);

            SettingsId = Int32.Parse(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailRecipientName = settingsString.Substring(currentPos, nextPos - currentPos);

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
            EmailSMTPServer = settingsString.Substring(currentPos, nextPos - currentPos);

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailSender = settingsString.Substring(currentPos, nextPos - currentPos);

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailAuthRequired = Int16.Parse(settingsString.Substring(currentPos, nextPos - currentPos));

            currentPos = nextPos + 1;
            nextPos = settingsString.IndexOf(';', currentPos);
            EmailAuthLogin = settingsString.Substring(currentPos, nextPos - currentPos);

            currentPos = nextPos + 1;
            EmailAuthPassword = settingsString.Substring(currentPos);

            if (crypted)
            {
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
                byte[] byteData = Encoding.Unicode.GetBytes(password);
                byte[] byteCryptedData = ProtectedData.Protect(byteData, null, DataProtectionScope.CurrentUser);
                password = Convert.ToBase64String(byteCryptedData);
            }

            string ret = String.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10};{11}", SettingsId, EmailRecipientName, EmailSendOnStart, EmailSendEveryNMinutes, EmailNMinutesIntervalId, EmailSendOnFinish, EmailUseSMTP, EmailSMTPServer, EmailSender, EmailAuthRequired, EmailAuthLogin, password);
            return ret;
        }
    }
}
