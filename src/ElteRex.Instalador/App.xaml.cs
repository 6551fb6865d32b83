using System.Windows;

namespace ElteRex.Instalador
{
    public partial class App : Application
    {
    }
}
