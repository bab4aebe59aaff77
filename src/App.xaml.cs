using System.Windows;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
/// 
namespace UpdFW_MTK
{
    public partial class App : Application
    {
    }
}
