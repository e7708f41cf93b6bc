using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BRABELIX.App.ViewModels;
using BRABELIX.App.Services;

namespace BRABELIX.App.Views
{
    public partial class ApuracaoCriptoView : UserControl
    {
    }
}
