namespace SelnoBex
{
    /// <summary>
    /// Logica de interacao para App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
    }
}
