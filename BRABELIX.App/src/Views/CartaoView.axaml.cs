/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class CartaoView : UserControl
{
    public CartaoView()
    {
        InitializeComponent();
    }
}
