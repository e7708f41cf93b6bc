/*
 * Declares a partial Avalonia user control that holds a fixed set of string keys and exposes two
 * boolean styled properties that XAML, styles and bindings can set.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;

namespace BRABELIX.App.Views;
public partial class ExtratoTroncoView : UserControl
{
    /// <summary>
    /// Ordinal comparison makes lookups exact and case-sensitive, so "Tronco-Marcar" would not
    /// match "tronco-marcar".
    /// </summary>
    private static readonly HashSet<string> GestosDaLinha = new(StringComparer.Ordinal)
    {
        "tronco-marcar",
        "tronco-conferir-frente",
        "tronco-categorizar",
        "tronco-editar",
        "tronco-excluir",
        "tronco-conciliado",
        "tronco-desunir",
        "tronco-etiquetar",
        "tronco-anexar",
    };

    /// <summary>
    /// Registered without a default value, so it starts as false until markup, a style or a binding
    /// sets it.
    /// </summary>
    public static readonly StyledProperty<bool> OcupaOEspacoProperty =
        AvaloniaProperty.Register<ExtratoTroncoView, bool>(nameof(OcupaOEspaco));

    public static readonly StyledProperty<bool> AlturaLivreProperty =
        AvaloniaProperty.Register<ExtratoTroncoView, bool>(nameof(AlturaLivre));

    /// <summary>
    /// Reads and writes go through the property system, so this wrapper and any style or binding
    /// share one value.
    /// </summary>
    public bool OcupaOEspaco
    {
        get => GetValue(OcupaOEspacoProperty);
        set => SetValue(OcupaOEspacoProperty, value);
    }

    public bool AlturaLivre
    {
        get => GetValue(AlturaLivreProperty);
        set => SetValue(AlturaLivreProperty, value);
    }
}
