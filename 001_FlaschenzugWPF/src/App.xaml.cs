using System.Windows;

namespace Flaschenzug_WPF;

// ##############################################################

public partial class App : Application
{
}
