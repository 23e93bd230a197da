using GadgePiTemplate.GadgePiTemplate_1_3_XamlTypeInfo;
using System;
using System.Diagnostics;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Navigation;

// The Blank Application template is documented at http://go.microsoft.com/fwlink/?LinkId=402347&clcid=0x409

namespace GadgePiTemplate
{
    /// <summary>
    /// Application entry object; it also serves XAML type metadata itself through
    /// IXamlMetadataProvider.
    /// </summary>
    public sealed class App : Application, IXamlMetadataProvider
    {
        /// <summary>
        /// Guards InitializeComponent so its debug handlers are attached only once.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks"," 14.0.0.0")]
        private bool _contentLoaded;
        private XamlTypeInfoProvider _provider;
        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            // Must run before anything else so the debug handlers exist for the whole app
            // lifetime.
            this.InitializeComponent();
            this.Suspending += OnSuspending;
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used such as when the application is launched to open a specific file.
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {

            // The frame-rate overlay appears only while a debugger is attached.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                this.DebugSettings.EnableFrameRateCounter = true;
            }
            // On a repeat activation the window already holds a frame, which is reused rather than
            // replaced.
            Frame rootFrame = Window.Current.Content as Frame;

            // Do not repeat app initialization when the Window already has content,
            // just ensure that the window is active
            if (rootFrame == null)
            {
                // Create a Frame to act as the navigation context and navigate to the first page
                rootFrame = new Frame();

                // Any failed page navigation is turned into an exception naming the page type.
                rootFrame.NavigationFailed += OnNavigationFailed;

                // No state is restored after termination, so the app always starts fresh.
                if (e.PreviousExecutionState == ApplicationExecutionState.Terminated)
                {
                }

                // Place the frame in the current Window
                Window.Current.Content = rootFrame;
            }

            // During prelaunch the app neither navigates nor activates its window; that happens on
            // the later real launch.
            if (e.PrelaunchActivated == false)
            {
                // Navigates only when the frame is empty, so an existing page is kept when the app
                // is launched again.
                if (rootFrame.Content == null)
                {
                    // When the navigation stack isn't restored navigate to the first page,
                    // configuring the new page by passing required information as a navigation
                    // parameter
                    rootFrame.Navigate(typeof(MainPage), e.Arguments);
                }
                // Ensure the current window is active
                Window.Current.Activate();
            }
        }

        /// <summary>
        /// Invoked when Navigation to a certain page fails
        /// </summary>
        /// <param name="sender">The Frame which failed navigation</param>
        /// <param name="e">Details about the navigation failure</param>
        void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            throw new Exception("Failed to load Page " + e.SourcePageType.FullName);
        }

        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        private void OnSuspending(object sender, SuspendingEventArgs e)
        {
            // The deferral is completed at once because there is no state to save.
            var deferral = e.SuspendingOperation.GetDeferral();
            deferral.Complete();
        }

        /// <summary>
        /// Initializes the component.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks"," 14.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            // Attach debug handlers for binding failures and unhandled exceptions
            this.DebugSettings.BindingFailed += (sender, args) => { Debug.WriteLine(args.Message);};
            this.UnhandledException += (sender, e) => { if (Debugger.IsAttached) Debugger.Break(); };

        }

        /// <summary>
        /// Returns the Xaml Type Info for a give type
        /// </summary>
        /// <param name="type">Type of the object</param>
        /// <returns></returns>

        public IXamlType GetXamlType(Type type)
        {
            // The metadata provider is created lazily on first use and shared by both lookup
            // overloads.
            if (_provider == null)
            {
                _provider = new XamlTypeInfoProvider();
            }

            return _provider.GetXamlTypeByType(type);
        }
        /// <summary>
        /// Returns the Xaml Type Info for a give type
        /// </summary>
        /// <param name="fullName">Name of the type</param>
        /// <returns></returns>
        public IXamlType GetXamlType(string fullName)
        {
            if (_provider == null)
            {
                _provider = new XamlTypeInfoProvider();
            }

            return _provider.GetXamlTypeByName(fullName);
        }
        /// <summary>
        /// Returns all Xmlns definitions in the project
        /// </summary>
        /// <returns></returns>
        public XmlnsDefinition[] GetXmlnsDefinitions()
        {
            // No Xmlns definitions are declared, so an empty array is returned instead of null.
            return new XmlnsDefinition[0];
        }
    }
}
