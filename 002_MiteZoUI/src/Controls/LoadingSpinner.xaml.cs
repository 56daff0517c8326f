/*
 * Code-behind for a spinner control; the constructor only loads its markup and adds no behavior.
 */
using System.Runtime.Versioning;
using System.Windows.Controls;

namespace MiteZo.UI.Controls;

/// <summary>Rotating ring spinner.</summary>
[SupportedOSPlatform("windows")]
public partial class LoadingSpinner : UserControl
{
    public LoadingSpinner()
    {
        InitializeComponent();
    }
}
