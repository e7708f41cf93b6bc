using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BRABELIX.App.ViewModels;
namespace BRABELIX.App.Views
{
    public partial class ExtratoTroncoView : UserControl
    {
    }
}
