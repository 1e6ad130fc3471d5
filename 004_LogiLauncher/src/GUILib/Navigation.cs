using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace GUILib
{
    /// <summary>
    /// A page asks its host to navigate: to a page by id (with parameters) or to a page object.
    /// </summary>
    public delegate void SuiteNavEvent(SuiteNavEventArgs e);

    public class SuiteNavEventArgs : EventArgs
    {
        public SuiteNavEventArgs(string pageId, Dictionary<string, object> parms)
        {
            PageId = pageId;
            Parameters = parms;
        }

        public SuiteNavEventArgs(Page page)
        {
            Page = page;
        }

        public SuiteNavEventArgs(string pageId)
            : this(pageId, null)
        {
        }

        public string PageId { get; private set; }
        public Page Page { get; private set; }
        public Dictionary<string, object> Parameters { get; private set; }
    }

    /// <summary>
    /// Why a page is left.
    /// </summary>
    public enum NavigateOutReason
    {
        User
    }

    /// <summary>
    /// What the host shares with its pages.
    /// </summary>
    public class PageContext
    {
    }

    /// <summary>
    /// The user interface language the user chose; null or empty means the system's.
    /// </summary>
    public static class LanguageOverride
    {
        public static string Language { get; set; }
    }
}
