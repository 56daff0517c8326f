using System.Windows;

namespace MiteZo.UI;

public partial class App : Application
{
}
