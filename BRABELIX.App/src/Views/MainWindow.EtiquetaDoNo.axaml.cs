using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace BRABELIX.App.Views;

public partial class MainWindow : Window
{
    // Etiqueta de un elemento: texto, descripción emergente y clase "raiz"
    // cuando el elemento es el nodo raíz.
    private static Control CrearEtiqueta()
    {
        var etiqueta = new AccessText();
        // Bindings without a source resolve against the DataContext, so each item's label follows
        // its own item.
        etiqueta.Bind(TextBlock.TextProperty, new Binding("Texto"));
        etiqueta.Bind(ToolTip.TipProperty, new Binding("Descripcion"));
        // The "raiz" class is added while EsRaiz is true and removed when false, so styles
        // selecting that class restyle only the root entry.
        etiqueta.BindClass("raiz", new Binding("EsRaiz"), null);
        return etiqueta;
    }
}
