/*
 * Supplies the OpenFinanceView control with a message template, two commands and a click handler.
 * The import command lets the user pick one CSV, XML or JSON file from the desktop main window and
 * hands its local path to the OpenFinanceViewModel. The clear command and the click handler pass
 * work on to the view model and the main window.
 */
using BRABELIX.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.Views;

public partial class OpenFinanceView : UserControl
{
    /// <summary>
    /// Each item gets a panel that binds Mensaje, plus a wrapped footnote bound to Detalle that
    /// shows only when TieneDetalle is true.
    /// </summary>
    private static readonly FuncDataTemplate<object> PlantillaMensaje = new((_, _) =>
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Mensaje"),
            TextWrapping = TextWrapping.Wrap
        });
        var detalle = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Detalle"),
            [!Visual.IsVisibleProperty] = new Binding("TieneDetalle")
        };
        detalle.Classes.Add("footnote");
        detalle.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(detalle);
        return panel;
    });

    [RelayCommand] private async Task ImportarArchivoAsync()
    {
        // Only a classic desktop lifetime exposes a main window; under any other lifetime the
        // import does nothing.
        var top = Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime dt ? dt.MainWindow : null;
        if (top == null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importar archivo Open Finance",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Archivos exportados") {
                Patterns = new[] { "*.csv", "*.xml", "*.json" } } }
        });

        // A cancelled picker returns no file, so nothing is processed.
        var f = files.FirstOrDefault();
        if (f == null) return;
        var path = f.Path.LocalPath;
        // If the file has no local path, the path comes from CopyToTempAsync instead; an exception
        // there ends the import quietly.
        if (string.IsNullOrEmpty(path))
            try { path = await f.CopyToTempAsync(); } catch { return; }
        if (string.IsNullOrEmpty(path)) return;
        (DataContext as OpenFinanceViewModel)?.ProcesarArchivoPath(path);
    }

    [RelayCommand] private void Limpiar()
    {
        // Does nothing when DataContext is not an OpenFinanceViewModel.
        if (DataContext is OpenFinanceViewModel vm) vm.Limpiar();
    }

    private void AbrirMesEnDashboard(object? sender, RoutedEventArgs e)
    {
        // Acts only when the hosting top level is a MainWindow, passing this control's hash code
        // and that window to AbrirMesDesde.
        var win = TopLevel.GetTopLevel(this) as MainWindow;
        if (win != null) win.VerRecWin.AbrirMesDesde(this.GetHashCode(), win);
    }
}
