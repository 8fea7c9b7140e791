/*
 * Sets up the application when it starts. The constructor loads App.xaml and sends exceptions from
 * three process-wide sources to CrashLog. OnLaunched creates the main window and passes it to
 * Program.Attach. It then either hides the window to the tray or activates it, and starts
 * AppServices without waiting for it. The IXamlMetadataProvider members all forward to one
 * provider instance that is created on first use, which the XAML runtime queries for type
 * information.
 */
#pragma warning disable 162
#pragma warning disable 219
#pragma warning disable 414

namespace RalvoLin
{
    /// <summary>
    /// App
    /// </summary>
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.RalvoLin_AppVtableClasses.RalvoLin_AppWinRTTypeDetails))]
    public class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {

        /// <summary>
        /// Holds the window created in OnLaunched, which is used there to activate it when the app
        /// does not start hidden.
        /// </summary>
        private global::Microsoft.UI.Xaml.Window _window;

        /// <summary>
        /// Guards InitializeComponent: once set, later calls return at once instead of loading
        /// App.xaml a second time.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private bool _contentLoaded;

        /// <summary>
        /// App
        /// </summary>
        public App()
        {
            // App.xaml is loaded before the handlers below are registered, so an exception thrown
            // during that load does not reach CrashLog through them.
            this.InitializeComponent();
            // Logs exceptions from the UI thread. Handled stays false, so the framework's normal
            // unhandled-exception behaviour still follows the log write.
            this.UnhandledException += (object _, global::Microsoft.UI.Xaml.UnhandledExceptionEventArgs args) =>
            {
                CrashLog.Write(args.Exception);
                args.Handled = false;
            };
            // Catches exceptions on other threads. ExceptionObject is typed as object, so the cast
            // yields null when it is not an Exception, and CrashLog.Write then receives null.
            global::System.AppDomain.CurrentDomain.UnhandledException += (object _, global::System.UnhandledExceptionEventArgs args) =>
                CrashLog.Write(args.ExceptionObject as global::System.Exception);
            // Catches faulted tasks whose exceptions were never awaited, such as the discarded
            // StartAsync task below. SetObserved is not called here.
            global::System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (object _, global::System.Threading.Tasks.UnobservedTaskExceptionEventArgs args) =>
                CrashLog.Write(args.Exception);
        }
    
        /// <summary>
        /// Invoked when the application is launched
        /// </summary>
        /// <param name="args">Details about the launch request and process</param>
        protected override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // True only when some argument equals "--tray" exactly, with case-sensitive
            // comparison. Element 0 of GetCommandLineArgs is the executable path, which will not
            // match.
            bool startHidden = global::System.Linq.Enumerable.Any(
                global::System.Environment.GetCommandLineArgs(), arg => arg == "--tray");
            var mainWindow = new MainWindow();
            _window = mainWindow;
            // Runs before the branch, so the window is attached whether it starts hidden or shown.
            Program.Attach(mainWindow);
            if (startHidden)
            {
                // In this branch Activate is not called, so the window is not shown at launch.
                mainWindow.HideToTray();
            }
            else
            {
                _window.Activate();
            }

            // Called on the UI thread, which matters because StartAsync captures this thread's
            // DispatcherQueue for its refresh loop. The task is discarded, so launch does not wait
            // for it. A fault in it reaches only the UnobservedTaskException handler above.
            _ = AppServices.Current.StartAsync();
        }

        /// <summary>
        /// Invoked to create the application instance.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        internal static void XamlGeneratedCreateApplicationInstance()
        {
            _XamlGeneratedCreateApplicationInstance();
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private static void _XamlGeneratedCreateApplicationInstance()
        {
            // The new instance is not stored here; its constructor loads the markup and hooks up
            // the crash handlers.
            new global::RalvoLin.App();
        }

        /// <summary>
        /// InitializeComponent()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///App.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }

        /// <summary>
        /// Gets the generated XAML metadata provider.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private global::RalvoLin.RalvoLin_App_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                // Creates the provider on first access and reuses it for every later call.
                if (__appProvider == null)
                {
                    __appProvider = new global::RalvoLin.RalvoLin_App_XamlTypeInfo.XamlMetaDataProvider();
                    }
                return __appProvider;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private global::RalvoLin.RalvoLin_App_XamlTypeInfo.XamlMetaDataProvider __appProvider;

        /// <summary>
        /// GetXamlType(Type type)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            // Each lookup, by Type or by full name, is answered by the shared provider instance.
            return _AppProvider.GetXamlType(type);
        }

        /// <summary>
        /// GetXamlType(String fullName)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        /// <summary>
        /// GetXmlnsDefinitions()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            // Namespace definitions also come from that same provider.
            return _AppProvider.GetXmlnsDefinitions();
        }

    }
}
