using Avalonia;
using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>
/// Máscara de data numa caixa de texto: quem digita só os números (<c>01022025</c>) vê a data
/// com as barras (<c>01/02/2025</c>). O que não é dígito nem barra é ignorado na montagem.
/// </summary>
public static class MascaraDeData
{
    public static readonly AttachedProperty<bool> LigadaProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Ligada", typeof(MascaraDeData));

    public static bool GetLigada(TextBox t) => t.GetValue(LigadaProperty);
    public static void SetLigada(TextBox t, bool ligada) => t.SetValue(LigadaProperty, ligada);

    static MascaraDeData()
    {
        // The mask itself is Formatacao.MascaraDeData (it formats digit by digit, also after the
        // first slash, and refuses a bad date on leaving the field).
        LigadaProperty.Changed.AddClassHandler<TextBox>((t, e) =>
            BRABELIX.App.Formatacao.MascaraDeData.SetLigada(t, e.NewValue is true));
    }
}

/// <summary>
/// Máscara de CPF (<c>000.000.000-00</c>) ou, com <c>Cnpj</c> ligado, de CNPJ
/// (<c>00.000.000/0000-00</c>): aplicada quando a caixa tem todos os dígitos do documento.
/// </summary>
public static class MascaraDeDocumento
{
    public static readonly AttachedProperty<bool> LigadaProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Ligada", typeof(MascaraDeDocumento));

    public static readonly AttachedProperty<bool> CnpjProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Cnpj", typeof(MascaraDeDocumento));

    public static bool GetLigada(TextBox t) => t.GetValue(LigadaProperty);
    public static void SetLigada(TextBox t, bool ligada) => t.SetValue(LigadaProperty, ligada);
    public static bool GetCnpj(TextBox t) => t.GetValue(CnpjProperty);
    public static void SetCnpj(TextBox t, bool cnpj) => t.SetValue(CnpjProperty, cnpj);

    static MascaraDeDocumento()
    {
        LigadaProperty.Changed.AddClassHandler<TextBox>((t, e) =>
        {
            if (e.NewValue is true) t.TextChanged += Formatar;
            else t.TextChanged -= Formatar;
        });
    }

    private static void Formatar(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox t || t.Text is not { Length: > 0 } texto) return;
        var digitos = new string(texto.Where(char.IsDigit).ToArray());
        if (digitos != texto) return;
        string? formatado = (GetCnpj(t), digitos.Length) switch
        {
            (false, 11) => $"{digitos[..3]}.{digitos[3..6]}.{digitos[6..9]}-{digitos[9..]}",
            (true, 14) => $"{digitos[..2]}.{digitos[2..5]}.{digitos[5..8]}/{digitos[8..12]}-{digitos[12..]}",
            _ => null,
        };
        if (formatado is null) return;
        t.Text = formatado;
        t.CaretIndex = formatado.Length;
    }
}

/// <summary>
/// Ponto de quebra do layout: o <see cref="ScrollViewer"/> ganha a classe <c>larga</c> enquanto
/// a sua largura for pelo menos <c>Largura</c>, e os estilos da tela põem as colunas lado a lado.
/// </summary>
public static class PontoDeQuebra
{
    public static readonly AttachedProperty<double> LarguraProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("Largura", typeof(PontoDeQuebra));

    public static double GetLargura(Control c) => c.GetValue(LarguraProperty);
    public static void SetLargura(Control c, double largura) => c.SetValue(LarguraProperty, largura);

    static PontoDeQuebra()
    {
        LarguraProperty.Changed.AddClassHandler<Control>((c, _) =>
        {
            c.SizeChanged -= Aplicar;
            c.SizeChanged += Aplicar;
        });
    }

    private static void Aplicar(object? sender, SizeChangedEventArgs e)
    {
        if (sender is Control c)
            c.Classes.Set("larga", e.NewSize.Width >= GetLargura(c));
    }
}

/// <summary>
/// Máscara de dinheiro: ao sair da caixa, o valor digitado (<c>1234,5</c>) fica no formato
/// brasileiro com duas casas (<c>1.234,50</c>). O que não se lê como número fica como está.
/// </summary>
public static class MascaraDeDinheiro
{
    public static readonly AttachedProperty<bool> LigadaProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Ligada", typeof(MascaraDeDinheiro));

    public static bool GetLigada(TextBox t) => t.GetValue(LigadaProperty);
    public static void SetLigada(TextBox t, bool ligada) => t.SetValue(LigadaProperty, ligada);

    static MascaraDeDinheiro()
    {
        LigadaProperty.Changed.AddClassHandler<TextBox>((t, e) =>
        {
            if (e.NewValue is true) t.LostFocus += Formatar;
            else t.LostFocus -= Formatar;
        });
    }

    private static void Formatar(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        if (sender is TextBox { Text: { Length: > 0 } texto } t
            && decimal.TryParse(texto, System.Globalization.NumberStyles.Number, br, out var valor))
            t.Text = valor.ToString("N2", br);
    }
}

/// <summary>
/// O preço unitário de uma cripto: ao sair do campo, o número digitado volta com o milhar e
/// ao menos duas casas, guardando até oito (as frações de centavo do preço de uma cripto).
/// </summary>
public static class MascaraDePrecoDeCripto
{
    public static readonly AttachedProperty<bool> LigadaProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Ligada", typeof(MascaraDePrecoDeCripto));

    public static bool GetLigada(TextBox t) => t.GetValue(LigadaProperty);
    public static void SetLigada(TextBox t, bool ligada) => t.SetValue(LigadaProperty, ligada);

    static MascaraDePrecoDeCripto()
    {
        LigadaProperty.Changed.AddClassHandler<TextBox>((t, e) =>
        {
            if (e.NewValue is true) t.LostFocus += Formatar;
            else t.LostFocus -= Formatar;
        });
    }

    private static void Formatar(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        if (sender is TextBox { Text: { Length: > 0 } texto } t
            && decimal.TryParse(texto, System.Globalization.NumberStyles.Number, br, out var valor))
            t.Text = valor.ToString("#,##0.00######", br);
    }
}
