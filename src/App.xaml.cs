using System.Windows;

namespace LiteImageExtractor
{
    public partial class App : Application
    {
    }
}
