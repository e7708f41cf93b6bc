/*
 * Avalonia user control whose constructor loads its paired markup through InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Media;
using BRABELIX.App.ViewModels;
using BRABELIX.Data;

namespace BRABELIX.App.Views;

public partial class BuscaView : UserControl
{
    public BuscaView() { InitializeComponent(); }
}
