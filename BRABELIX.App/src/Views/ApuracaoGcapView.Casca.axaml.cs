using Avalonia.Controls;
using Avalonia.Interactivity;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Shell da tela Apuração GCAP.
/// Code-behind minimo: o formulario fica no XAML.
/// </summary>
public partial class ApuracaoGcapView : UserControl
{
}
