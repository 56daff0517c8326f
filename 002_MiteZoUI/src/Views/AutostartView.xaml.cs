using System.Runtime.Versioning;
using System.Windows.Controls;

namespace MiteZo.UI.Views;

[SupportedOSPlatform("windows")]
public partial class AutostartView : UserControl { public AutostartView() => InitializeComponent(); }
