using System.Windows;

namespace ZenreDor
{
    public partial class App : Application
    {
    }
    
}
