/*
 * Base page for the suite's screens: it carries a page id, optional parameters and a context, and
 * asks its host to navigate by raising NavEvent instead of navigating itself. Hyperlinks name
 * their target through the attached NewPage property and route their click to Navigate. Code can
 * also call CustomNavigate with a page id and parameters, or with a ready page. Subclasses fill in
 * the empty virtual hooks such as Initialize, UpdateContent and OnPageParamsChanges, and override
 * NavigateOut, which the reason overload calls after storing the reason.
 */
namespace GUILib
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using Common;

    public class DRSuitePage : Page
    {
        /// <summary>
        /// Attached properties with Hyperlink as owner, so links inside a page can carry a target.
        /// The page's own NewWindow and NewPage properties read and write the same properties on
        /// the page itself.
        /// </summary>
        public static readonly DependencyProperty NewWindowProperty = 
            DependencyProperty.RegisterAttached("NewWindow", typeof(string), typeof(Hyperlink), new PropertyMetadata());
        
        public static readonly DependencyProperty NewPageProperty = 
            DependencyProperty.RegisterAttached("NewPage", typeof(string), typeof(Hyperlink), new PropertyMetadata());


        public static readonly DependencyProperty PageIdProperty = 
            DependencyProperty.Register("PageId", typeof(string), typeof(DRSuitePage), new PropertyMetadata());
		
		public event SuiteNavEvent NavEvent;
        
        private PageContext pageContext = null;
        private Dictionary<string, object> pageParams = null;        
		private bool skipNavigation = false;
        private NavigateOutReason navigationOutReason = NavigateOutReason.User;

        /// <summary>
        /// Stores the reason before calling the virtual NavigateOut, so an override can read it
        /// through NavigateOutReason; the base version returns true.
        /// </summary>
        public bool NavigateOut(NavigateOutReason reason)
        {
            this.navigationOutReason = reason;
            return NavigateOut();
        }
        public virtual bool NavigateOut()
		{
			return true;
		}
		
		public NavigateOutReason NavigateOutReason { 
			get { return navigationOutReason; }
			set { navigationOutReason = value; }
			
		}

        public virtual void Initialize()
        {
        }

        public DRSuitePage()
        {
            // Display mode lays out this page's text with pixel-aligned metrics.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        }

        public virtual void OnCurrentDeviceChanged()
        {
        }

        public virtual void UpdateContent()
        {
        }        

        protected virtual void OnPageParamsChanges()
        {        
        }

		
		
        public void CustomNavigate(String page_id, Dictionary<string, object> parms)
		{
			this.OnSuiteNavEvent(new SuiteNavEventArgs(page_id, parms));
		}

        public void CustomNavigate(System.Windows.Controls.Page new_page)
        {
            this.OnSuiteNavEvent(new SuiteNavEventArgs(new_page));
        }

        /// <summary>
        /// Does nothing when no handler is attached; handlers receive only the arguments, not the
        /// sender.
        /// </summary>
        protected virtual void OnSuiteNavEvent(SuiteNavEventArgs e)
		{
			if (NavEvent != null)
			{
				NavEvent(e);
			}
		}
		

        /// <summary>
        /// Click handler for hyperlinks: it raises NavEvent with the link's NewPage value and does
        /// nothing when that value is null.
        /// </summary>
        public void Navigate(object sender, RoutedEventArgs e)
		{
            Hyperlink link = sender as Hyperlink;	

			GetNewWindow(link);

            String new_page = GetNewPage(link);

            if (new_page != null)
			{
                this.OnSuiteNavEvent(new SuiteNavEventArgs(new_page));
                return;

            }
		}

        public static void SetNewWindow(DependencyObject element, String value)
		{
			element.SetValue(NewWindowProperty, value);
		}
		
		
        public static String GetNewWindow(DependencyObject element)
		{
			return (String) element.GetValue(NewWindowProperty);
		}
		
		
        public static void SetNewPage(DependencyObject element, String value)
		{
			element.SetValue(NewPageProperty, value);
		}
		
		
        public static String GetNewPage(DependencyObject element)
		{
			return (String) element.GetValue(NewPageProperty);
		}
		


        public static void SetPageId(DependencyObject element, String value)
		{
			element.SetValue(PageIdProperty, value);
		}
		
		
        public static String GetPageId(DependencyObject element)
		{
			return (String) element.GetValue(PageIdProperty);
		}
		
		

        public string NewPage
        {
            get { return (string) GetValue(NewPageProperty); }    
            set { SetValue(NewPageProperty, value); }
        }

        public string NewWindow
        {
            get { return (string) GetValue(NewWindowProperty); }    
            set { SetValue(NewWindowProperty, value); }
        }
		
        public string PageId
        {
            get { return (string) GetValue(PageIdProperty); }    
            set { SetValue(PageIdProperty, value); }
        }


        public PageContext PageContext
        {
            get { return this.pageContext; }
            set { this.pageContext = value; }
        }

        /// <summary>
        /// Any assignment, null included, calls OnPageParamsChanges after the field is stored, so
        /// the override sees the new value.
        /// </summary>
        public Dictionary<string, object> PageParams
        {
            get { return this.pageParams; } 
            set 
            { 
                this.pageParams = value;
                OnPageParamsChanges();
            }
        }
		
        public bool SkipNavigation
        {
            get { return this.skipNavigation; }
            set { this.skipNavigation = value; }
        }
	}
}
