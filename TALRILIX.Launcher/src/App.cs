namespace TALRILIX.Launcher
{
    public partial class App : global::Microsoft.UI.Xaml.Application
    {
        private global::Microsoft.UI.Xaml.Window? window;

        internal static global::Microsoft.UI.Xaml.Window? ActiveWindow { get; private set; }

        public App()
        {
            this.UnhandledException += (_, e) =>
            {
                Program.SmokeFailure(e.Exception);
            };
            InitializeComponent();
        }

        protected override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            try
            {
                this.window = new MainWindow();
                App.ActiveWindow = this.window;
                this.window.Activate();
            }
            catch (global::System.Exception ex)
            {
                Program.SmokeFailure(ex);
                throw;
            }
        }
    }
}
