// Stand-in for Windows Media Center's add-in API (a host program that can't be had here): the
// hosting members that the add-ins call. Media Center's main window is a Windows Forms form titled
// "eHome Render Window"; a page is resolved from its assembly's resources and printed, not drawn.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using Microsoft.MediaCenter.UI;

namespace Microsoft.MediaCenter.Hosting
{
    public interface IAddInModule
    {
        void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public class AddInHost : IPropertyObject
    {
        /// <summary>The host in use: the one last created.</summary>
        public static AddInHost Current { get; private set; }

        public AddInHost()
        {
            RenderWindow = new Form { Text = "eHome Render Window", StartPosition = FormStartPosition.Manual,
                Location = new System.Drawing.Point(40, 40), ClientSize = new System.Drawing.Size(1024, 768) };
            MediaCenterEnvironment = new MediaCenterEnvironment();
            ApplicationContext = new ApplicationContext(RenderWindow);
            RenderWindow.Show();
            Application.DoEvents();
            Current = this;
        }

        public Form RenderWindow { get; }
        public MediaCenterEnvironment MediaCenterEnvironment { get; }
        public ApplicationContext ApplicationContext { get; }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Runs the Windows Forms message loop until the application is closed.</summary>
        public void Run()
        {
            if (!ApplicationContext.Closed)
                Application.Run(RenderWindow);
        }
    }

    public class ApplicationContext
    {
        readonly Form window;

        internal ApplicationContext(Form window)
        {
            this.window = window;
            window.FormClosed += delegate { Closed = true; };
        }

        /// <summary>True once CloseApplication was called or the render window was closed.</summary>
        public bool Closed { get; private set; }

        public void CloseApplication()
        {
            Console.WriteLine("CloseApplication");
            End();
        }

        /// <summary>Ends the add-in's run: the render window closes, and with it the message loop.</summary>
        internal void End()
        {
            Closed = true;
            window.Close();
        }
    }

    public class HistoryOrientedPageSession
    {
        /// <summary>The page last gone to; null before the first and after Close.</summary>
        public string CurrentPage { get; private set; }

        bool closed;

        /// <summary>Resolves resx://assembly/base name/resource and throws when it is missing.</summary>
        public void GoToPage(string uri)
        {
            string[] parts = uri.Substring("resx://".Length).Split('/');
            Assembly asm = Assembly.Load(parts[0]);
            if (new ResourceManager(parts[1], asm).GetObject(parts[2]) == null)
                throw new ArgumentException("Page not found: " + uri);
            if (closed)
                return;
            CurrentPage = uri;
            Console.WriteLine("Page: " + uri);
        }

        public void BackPage()
        {
            CurrentPage = null;
        }

        /// <summary>Closing the add-in's page session ends the add-in, as CloseApplication does.</summary>
        public void Close()
        {
            closed = true;
            CurrentPage = null;
            Console.WriteLine("Page session closed");
            AddInHost.Current?.ApplicationContext.End();
        }
    }
}
