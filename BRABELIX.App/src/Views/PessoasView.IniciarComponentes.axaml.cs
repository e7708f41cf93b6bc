/*
 * Supplies the partial PessoasView control's InitializeComponent, which loads this control's XAML
 * markup into the current instance through AvaloniaXamlLoader.
 */
using Avalonia.Controls;
using BRABELIX.App.Controles;
using BRABELIX.App.ViewModels;
using BRABELIX.Contratos.Servicos;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Automation;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Metadata;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Conversores;
using BRABELIX.Contratos.Modelos;
using BRABELIX.Contratos.Modelos.Entidades;
using BRABELIX.Contratos.Motores;
using BRABELIX.Data;
using BRABELIX.Import;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace BRABELIX.App.Views;

public partial class PessoasView : UserControl
{
    /// <summary>
    /// Builds the controls, styles and bindings declared in the markup onto this instance, so
    /// anything defined there only exists after this call returns.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
