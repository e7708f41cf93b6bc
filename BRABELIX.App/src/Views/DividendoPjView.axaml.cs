/*
 * Avalonia user control whose constructor only builds the content declared in its paired XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class DividendoPjView : UserControl
{
    public DividendoPjView()
    {
        // Without this call the XAML-declared children are never created and the control renders
        // empty.
        InitializeComponent();
    }
}
