using System.Windows;

namespace RRlauncher
{
    public partial class App : Application
    {
    }
}
