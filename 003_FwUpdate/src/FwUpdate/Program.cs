/*
 * Creates the suite application and main window, shows the window, then runs the application with
 * it.
 */
using System;
using System.Windows;
using MainApplication;
using GUILib;

namespace FwUpdate
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            SuiteApplication app = new SuiteApplication();
            wnd_Main mwin = new wnd_Main();
            mwin.Show();
            app.Run(mwin);

        }
    }
}
