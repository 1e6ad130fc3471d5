/*
 * Keeps application settings in memory and persists them as a flat XML file named by
 * CONFIG_FILE_NAME in the application's base directory. Instance fields hold the server address
 * choice, the recent Ethernet address list, activation details and a sparse-file flag. Static
 * fields hold the usage-report, disk spin-up and e-mail notification options, which every instance
 * shares, so reading any instance overwrites them for all. ReadXml first creates the file from
 * current values when it is absent, then applies each recognised child element on its own, logging
 * and skipping any that fail to parse. SaveXml rewrites the whole file from current values.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Security;
using System.Globalization;


namespace Common
{
    public class InsightConfiguration
    {
        /// <summary>
        /// Saved as its integer value (USB 0, Ethernet 1), so reordering the members changes how
        /// existing files are read.
        /// </summary>
        public enum WellaLinChoice {USB, Ethernet};

        // XML Node names
        const string ROOT_NODE_NAME = "Configuration";
        /// <summary>
        /// These element names form the file format; ReadXml matches them exactly, so renaming one
        /// causes values stored under the old name to be ignored.
        /// </summary>
        const string WELLALIN_IP_NODE_NAME = "WellaLinIp";
        const string WELLALIN_CHOICE_NODE_NAME = "LastWellaLinChoice";
        const string WELLALINS_IPS_NODE_NAME = "LastDSEthernetIPs";

        const string USAGE_REPORTS_NODE_NAME = "UsageReportsChoice";
        const string USAGE_REPORTS_ASK_NODE_NAME = "UsageReportsLastAsked";
        const string DISK_SPINUP_TIMEOUT_NODE_NAME = "DiskSpinupTimeout";

        const string IMAGING_EMAIL_NOTIFICATION_NODE_NAME = "ImagingEmailNotification";

        const string ACTIVATION_CUSTOMER_NAME = "ActivationCustomerName";
        const string ACTIVATION_EMAIL = "ActivationEmail";
        const string ACTIVATION_COMPANY_NAME = "ActivationCompanyName";
        const string ACTIVATION_TELEPHONE = "ActivationTelephone";
        /// <summary>
        /// Recognised on read but never written, and its value is discarded.
        /// </summary>
        const string ACTIVATION_COMMENT = "ActivationComment";

        const string ACTIVATION_DATE_OF_PURCHASE = "ActivationDateOfPurchase";

        const string IMAGING_SETTINGS_CREATE_SPARSED_FILE_IF_POSSIBLE = "ImagingSettingsCreateSparcedFileIfPossible";

        /// <summary>
        /// Used for both stored dates, so only the day survives a save and reload; the time of day
        /// is dropped.
        /// </summary>
        const string DATE_FORMAT = "dd.MM.yyyy";

        /// <summary>
        /// Semicolon-separated; because it begins with a separator, splitting it on ';' yields an
        /// empty first entry before the addresses.
        /// </summary>
        const string DEFAULT_SERVER_IP_LIST = ";10.0.0.177;172.16.0.177;192.168.0.177;169.254.0.177";
        
        // Other constants
        internal const string CONFIG_FILE_NAME = "Insight.cfg";
        public const string DEFAULT_SERVER_IP = "192.168.0.177";

        // OBJECT
        readonly string __FilePath; // Path to configuration file
        string __WellaLinIp;
        string __LastDSEthernetIPs = DEFAULT_SERVER_IP_LIST;
        WellaLinChoice __LastWellaLinChoice;

        static bool __sendUsageReports = false; // global option
        /// <summary>
        /// Null means the usage-report prompt was never recorded as shown, which makes
        /// SendUsageReportsShowWindow ask for it.
        /// </summary>
        static DateTime? __sendUsageReportsWndLastShown = null;

        /// <summary>
        /// Stays at 120 seconds if the stored value is missing or not a valid unsigned integer.
        /// </summary>
        static uint __diskSpinupTimeout = 120;  //[sec], global option
        public static EmailSettings EmailNotifySettings = null; // global option

        bool __ImagingSettingsCreateSparcedFileIfPosssible = true;  //[UI]

        //activation information
        string __ActivationCustomerName;
        string __ActivationEmail;
        string __ActivationCompanyName;
        string __ActivationTelephone;
        /// <summary>
        /// Null is saved as an empty element and read back as null.
        /// </summary>
        DateTime? __ActivationDateOfPurchase;

        public InsightConfiguration()
        {
            __WellaLinIp = DEFAULT_SERVER_IP;
            __LastWellaLinChoice = WellaLinChoice.USB;

            // Resolved against the application base directory rather than the current working
            // directory, so the location does not depend on how the process was started.
            __FilePath = Path.Combine(AppContext.BaseDirectory, CONFIG_FILE_NAME);

            __ActivationCustomerName = "";
            __ActivationEmail = "";
            __ActivationCompanyName = "";
            __ActivationTelephone = "";
        }

        /// <summary>
        /// IP-адрес WellaLin Server
        /// </summary>
        public string WellaLinIp
        {
            // The setter maps null to an empty string and the constructor sets a default, so the
            // backing field is never null here.
            get { return __WellaLinIp.ToString(); }
            set 
            {
                if (value == null)
                    __WellaLinIp = "";
                else
                    __WellaLinIp = value;
            }
        }

        public WellaLinChoice LastWellaLinChoice
        {
            get { return __LastWellaLinChoice; }
            set { __LastWellaLinChoice = value; }
        }

        /// <summary>
        /// Список Ethernet IP адресов через ';'
        /// </summary>
        public string LastDSEthernetIPs
        {
            get { return __LastDSEthernetIPs; }
            set 
            {
                // Null restores the default list, while an empty string is kept as given.
                if (value == null)
                    __LastDSEthernetIPs = DEFAULT_SERVER_IP_LIST;
                else
                    __LastDSEthernetIPs = value;
            }
        }

        /// <summary>
        /// Определяет нужно ли показать диалог отсылки отчетов
        /// </summary>
        /// <returns></returns>
        public static bool SendUsageReportsShowWindow()
        {
            // True only when reports are off and the prompt was never shown or was last shown more
            // than 60 days ago; for example, 61 days gives 61 > 60, so true, while exactly 60 days
            // gives false.
            if (SendUsageReports == false && (SendUsageReportsWndLastShown == null || (DateTime.Now.Subtract(SendUsageReportsWndLastShown.Value).TotalDays > 60)))
                return true;
            else
                return false;
        }

        public static bool SendUsageReports
        {
            get { return __sendUsageReports; }
            set {
                __sendUsageReports = value;
                // Only the first assignment stamps the prompt time, so later changes do not
                // postpone the next prompt; a stamp already loaded from the file is kept.
                if (__sendUsageReportsWndLastShown == null)
                    __sendUsageReportsWndLastShown = DateTime.Now;

            }
        }

        public static DateTime? SendUsageReportsWndLastShown
        {
            get { return __sendUsageReportsWndLastShown; }
            set
            {
                __sendUsageReportsWndLastShown = value;
            }
        }


	    /// <summary>
    	/// Timeout to wait after the disk has spinned-up.
    	/// </summary>
        public static uint DiskSpinupTimeout
        {
            get { return __diskSpinupTimeout; }
            set { __diskSpinupTimeout = value; }
        }


        public string ActivationCustomerName { get { return __ActivationCustomerName; } set { __ActivationCustomerName = value; } }
        public string ActivationEmail { get { return __ActivationEmail; } set { __ActivationEmail = value; } }
        public string ActivationCompanyName { get { return __ActivationCompanyName; } set { __ActivationCompanyName = value; } }
        public string ActivationTelephone { get { return __ActivationTelephone; } set { __ActivationTelephone = value; } }
        public DateTime? ActivationDateOfPurchase { get { return __ActivationDateOfPurchase; } set { __ActivationDateOfPurchase = value; } }

        public bool ImagingSettingsCreateSparcedFileIfPossible { get { return __ImagingSettingsCreateSparcedFileIfPosssible; } set { __ImagingSettingsCreateSparcedFileIfPosssible = value; } }

        /// <summary>
        /// Записать конфигурацию в XML-файл
        /// </summary>
        public void SaveXml()
        {
            // If opening the file fails with an access or argument error, it is ignored without
            // logging and the previous file stays untouched; failures while building or writing
            // the document are logged.
            try
            {
                // FileMode.Create truncates an existing file, so the whole file is rewritten and
                // any element not emitted below disappears from it.
                using (FileStream fs = new FileStream(__FilePath, FileMode.Create, FileAccess.Write))
                {
                    StreamWriter sw = new StreamWriter(fs);
                    try
                    {
                        XmlDocument doc = new XmlDocument();

                        // Настройки <configuration>
                        XmlNode rootNode = doc.CreateElement(ROOT_NODE_NAME);
                        doc.AppendChild(rootNode);

                        // [0] WellaLinIP
                        XmlNode child = doc.CreateElement(WELLALIN_IP_NODE_NAME);
                        child.InnerText = this.WellaLinIp;
                        rootNode.AppendChild(child);

                        child = doc.CreateElement(WELLALIN_CHOICE_NODE_NAME);
                        // Stored as the enum's integer, which ReadXml parses back with
                        // Int32.Parse.
                        child.InnerText = ((int)__LastWellaLinChoice).ToString();
                        rootNode.AppendChild(child);

                        child = doc.CreateElement(WELLALINS_IPS_NODE_NAME);
                        child.InnerText = __LastDSEthernetIPs;
                        rootNode.AppendChild(child);

                        // [3] usage reports options
                        child = doc.CreateElement(USAGE_REPORTS_NODE_NAME); 
                        // bool.ToString writes True or False, which Boolean.Parse in ReadXml
                        // accepts.
                        child.InnerText = __sendUsageReports.ToString();
                        rootNode.AppendChild(child);
                        child = doc.CreateElement(USAGE_REPORTS_ASK_NODE_NAME);
                        child.InnerText = __sendUsageReportsWndLastShown == null ? "" : __sendUsageReportsWndLastShown.Value.ToString(DATE_FORMAT);
                        rootNode.AppendChild(child);

                        //// [4] оповещения о состоянии образа
                        child = doc.CreateElement(DISK_SPINUP_TIMEOUT_NODE_NAME); 
                        child.InnerText = __diskSpinupTimeout.ToString();
                        rootNode.AppendChild(child);
                        
                        // When null, no element is written, and a later ReadXml then leaves the
                        // static value as it was.
                        if (EmailNotifySettings != null)
                        {
                            child = doc.CreateElement(IMAGING_EMAIL_NOTIFICATION_NODE_NAME); 
                            child.InnerText = EmailNotifySettings.GetStringSettings(true);
                            rootNode.AppendChild(child);
                        }

                        child = doc.CreateElement(IMAGING_SETTINGS_CREATE_SPARSED_FILE_IF_POSSIBLE);
                        child.InnerText = __ImagingSettingsCreateSparcedFileIfPosssible.ToString();
                        rootNode.AppendChild(child);

                        // Активация
                        child = doc.CreateElement(ACTIVATION_COMPANY_NAME); 
                        child.InnerText = __ActivationCompanyName; 
                        rootNode.AppendChild(child);

                        child = doc.CreateElement(ACTIVATION_CUSTOMER_NAME); 
                        child.InnerText = __ActivationCustomerName; 
                        rootNode.AppendChild(child);

                        child = doc.CreateElement(ACTIVATION_EMAIL); 
                        child.InnerText = __ActivationEmail; 
                        rootNode.AppendChild(child);

                        child = doc.CreateElement(ACTIVATION_TELEPHONE); 
                        child.InnerText = __ActivationTelephone; 
                        rootNode.AppendChild(child);

                        child = doc.CreateElement(ACTIVATION_DATE_OF_PURCHASE); 
                        child.InnerText = __ActivationDateOfPurchase == null ? "" : __ActivationDateOfPurchase.Value.ToString(DATE_FORMAT); 
                        rootNode.AppendChild(child);

                        // Flush pushes buffered text to the stream before the finally block closes
                        // the writer.
                        doc.Save(sw);
                        sw.Flush();
                    }
                    catch (DirectoryNotFoundException) { }
                    catch (Exception e) { Logger.Log.WriteLine(
                        ROOT_NODE_NAME, Logger.LogSeverity.Error, e.Message + Environment.NewLine + e.StackTrace);
                    } finally { sw.Close(); }
                }
            }
            catch (UnauthorizedAccessException) {}
            catch (ArgumentException) {}
        }

        /// <summary>
        /// Считать конфигурацию из XML-файла
        /// </summary>
        public void ReadXml()
        {
            // A missing file is first written from current values, so defaults exist on disk
            // before loading; if that save fails silently, Load throws and the outer handler logs
            // it.
            if (File.Exists(__FilePath) == false){SaveXml(); }

            try
            {
                XmlDocument doc = new XmlDocument();
                // Disables resolving external resources, such as DTDs or entities referenced by
                // the file, during Load.
                doc.XmlResolver = null;
                
                doc.Load(__FilePath);

                // The root element's name is not checked, so the children of whatever root the
                // file has are read.
                if (doc.DocumentElement != null)
                {
                    XmlNodeList nodeList = doc.DocumentElement.ChildNodes;

                    foreach (XmlNode node in nodeList)
                    {
                        // Each element has its own handler, so one malformed value is logged and
                        // skipped while the rest still load; the affected field keeps its previous
                        // value.
                        try
                        {
                            // Element names that match no case are ignored.
                            switch (node.Name)
                            {                                
                                case WELLALIN_IP_NODE_NAME:    this.WellaLinIp = node.InnerText; break;
                                // Non-numeric text throws FormatException, which the per-element
                                // catch logs.
                                case WELLALIN_CHOICE_NODE_NAME: this.__LastWellaLinChoice = (WellaLinChoice)(Int32.Parse(node.InnerText)); break;
                                // Assigned directly, bypassing the property setter; InnerText is
                                // never null, so an empty element yields an empty list rather than
                                // the default.
                                case WELLALINS_IPS_NODE_NAME: this.__LastDSEthernetIPs = node.InnerText; break;

                                case USAGE_REPORTS_NODE_NAME: __sendUsageReports = Boolean.Parse(node.InnerText); break; 
                                case ACTIVATION_COMPANY_NAME: this.__ActivationCompanyName = node.InnerText; break;
                                case ACTIVATION_CUSTOMER_NAME: this.__ActivationCustomerName = node.InnerText; break;
                                case ACTIVATION_EMAIL: this.__ActivationEmail = node.InnerText; break;
                                case ACTIVATION_TELEPHONE: this.__ActivationTelephone = node.InnerText; break;
                                // комментарий не запоминаем
                                case ACTIVATION_COMMENT: break;
                                // Text must match DATE_FORMAT exactly under the invariant culture
                                // or ParseExact throws; an empty element clears the date to null.
                                case ACTIVATION_DATE_OF_PURCHASE: __ActivationDateOfPurchase = string.IsNullOrEmpty(node.InnerText) ? null : (DateTime?)DateTime.ParseExact(node.InnerText, DATE_FORMAT, CultureInfo.InvariantCulture); break;
                                case USAGE_REPORTS_ASK_NODE_NAME: __sendUsageReportsWndLastShown = string.IsNullOrEmpty(node.InnerText) ? null : (DateTime?)DateTime.ParseExact(node.InnerText, DATE_FORMAT, CultureInfo.InvariantCulture); break;
                                // TryParse rejects negative, non-numeric or out-of-range text,
                                // leaving the previous timeout in place without logging.
                                case DISK_SPINUP_TIMEOUT_NODE_NAME: uint temp_diskSpinupTimeout; if (uint.TryParse(node.InnerText, out temp_diskSpinupTimeout)) __diskSpinupTimeout = temp_diskSpinupTimeout; break;
                                case IMAGING_EMAIL_NOTIFICATION_NODE_NAME:

                                    try
                                    {
                                        // A constructor failure resets the settings to null
                                        // instead of keeping earlier ones, so the next SaveXml
                                        // omits the element.
                                        EmailNotifySettings = new EmailSettings(node.InnerText, true);
                                    }
                                    catch
                                    {
                                        EmailNotifySettings = null;
                                    }

                                    break;

                                case IMAGING_SETTINGS_CREATE_SPARSED_FILE_IF_POSSIBLE:
                                {
                                    // Empty or unparsable text falls back to true, matching the
                                    // field's initial value.
                                    if (string.IsNullOrEmpty(node.InnerText))
                                        __ImagingSettingsCreateSparcedFileIfPosssible = true;
                                    else
                                    {
                                        bool result;
                                        if (bool.TryParse(node.InnerText, out result))
                                            __ImagingSettingsCreateSparcedFileIfPosssible = result;
                                        else
                                            __ImagingSettingsCreateSparcedFileIfPosssible = true;
                                    }
                                    break;
                                }
                        }
                    }
                    catch(Exception e)
                    {
                        Logger.Log.WriteLine(ROOT_NODE_NAME, Logger.LogSeverity.Error, e.Message + Environment.NewLine + e.StackTrace);
                    }
                    }
                }
            }catch(Exception e){ Logger.Log.WriteLine(ROOT_NODE_NAME, Logger.LogSeverity.Error, e.Message + Environment.NewLine + e.StackTrace); }
        } //ReadXml()
    }
}
