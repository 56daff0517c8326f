using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using MiteZo.Core.Models;
using MiteZo.UI.Services;

namespace MiteZo.UI.ViewModels;

[SupportedOSPlatform("windows")]
public partial class DashboardViewModel : ObservableObject
{
    public DashboardViewModel(AppServices services) { }
    public void ApplySnapshot(SystemSnapshot? snapshot) { }
}
