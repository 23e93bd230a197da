using Windows.UI.Xaml;

namespace GadgePiTemplate
{
    /// <summary>
    /// The app's start: there is no App.xaml, so the XAML compiler generates no Main.
    /// </summary>
    public static class Program
    {
        static void Main(string[] args)
        {
            Application.Start(p => new App());
        }
    }
}
