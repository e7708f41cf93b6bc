using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Formatacao;

public static class MascaraDeData
{
    public static readonly AttachedProperty<bool> LigadaProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Ligada", typeof(MascaraDeData), false);

    public static bool GetLigada(TextBox alvo) => alvo.GetValue(LigadaProperty);
    public static void SetLigada(TextBox alvo, bool valor) => alvo.SetValue(LigadaProperty, valor);

    // O mesmo atraso do dinheiro — a saída do campo é a hora da recusa, não do meio do
    // dígito ("06/10" numa pausa do teclado não é um mês recusado, é um dia ainda sendo
    // digitado).
    public static TimeSpan AtrasoDaRecusa { get; set; } = TimeSpan.FromMilliseconds(350);

    static MascaraDeData()
    {
        // The handler runs on every change of Ligada, both when it is turned on and when it is
        // turned off.
        LigadaProperty.Changed.AddClassHandler<TextBox>(AoLigar);
    }

    private static void AoLigar(TextBox caixa, AvaloniaPropertyChangedEventArgs e)
    {
        // Duas ligações no mesmo campo duplicariam o aviso de recusa.
        caixa.TextChanged -= AoMudarOTexto;
        caixa.LostFocus -= AoSair;
        if (e.NewValue is true)
        {
            caixa.TextChanged += AoMudarOTexto;
            caixa.LostFocus += AoSair;
        }
    }

    public static string? RecusaAoSair(string? texto) => DataDoDominio.RecusaDigitada(texto, "data");

    /// <summary>
    /// The refusal is worked out now from the text as it is on leaving the field, and shown only
    /// after the delay.
    /// </summary>
    private static void AoSair(object? remetente, RoutedEventArgs e)
    {
        if (remetente is not TextBox caixa) return;
        var atual = caixa.Text ?? "";
        var recusa = RecusaAoSair(atual);
        if (recusa is null) { DataValidationErrors.ClearErrors(caixa); return; }
        if (AtrasoDaRecusa <= TimeSpan.Zero)
        {
            Espalhar();
            return;
        }
        // The text is kept in "atual", so a later edit or a return to the field cancels the
        // pending refusal.
        DispatcherTimer.RunOnce(Espalhar, AtrasoDaRecusa);

        void Espalhar()
        {
            // The refusal is dropped if the user came back or typed during the delay.
            if ((caixa.Text ?? "") != atual || caixa.IsFocused) return;
            DataValidationErrors.SetErrors(caixa, new object[] { recusa });
        }
    }

    private static void AoMudarOTexto(object? remetente, TextChangedEventArgs e)
    {
        if (remetente is not TextBox caixa) return;
        // Any earlier refusal is cleared as soon as the user edits.
        if (DataValidationErrors.GetHasErrors(caixa)) DataValidationErrors.ClearErrors(caixa);
        var texto = caixa.Text;
        if (string.IsNullOrEmpty(texto)) return;
        var formatado = Formatar(texto);
        // The text is assigned only when it changes, so the TextChanged raised by our own
        // assignment ends here.
        if (formatado is null || formatado == texto) return;
        caixa.Text = formatado;
        // After rewriting, the caret goes to the end so typing continues after the inserted slash.
        caixa.CaretIndex = formatado.Length;
    }

    // Os dígitos digitados viram DD/MM/AAAA; um dia e um mês de um só dígito antes da
    // barra ganham o zero à esquerda.
    public static string? Formatar(string cru)
    {
        // A "DD/MM-" start is turned back into bare digits: "06/10-x" becomes "0610-x". That
        // result holds a '-', so the next pass returns null and leaves it as it is.
        var comSufixo = Regex.Match(cru, @"^(\d{2})/(\d{2})-");
        if (comSufixo.Success)
            return comSufixo.Groups[1].Value + comSufixo.Groups[2].Value + cru.Substring(5);

        foreach (var letra in cru)
        {
            if (!char.IsDigit(letra) && letra != '/') return null;
        }

        var partes = cru.Split('/');
        // A day or month is padded only once a slash follows it: "6/10" becomes "0610", then
        // "06/10". The last part is still being typed and keeps its length.
        var digitos = string.Concat(partes.Select((p, i) =>
            i < 2 && i < partes.Length - 1 && p.Length == 1 ? "0" + p : p));
        if (digitos.Length == 0) return null;
        // Digits beyond DDMMAAAA are dropped: "010120245" becomes "01/01/2024".
        if (digitos.Length > 8) digitos = digitos.Substring(0, 8);

        if (digitos.Length <= 2) return digitos;
        if (digitos.Length <= 4) return digitos.Substring(0, 2) + "/" + digitos.Substring(2);
        return $"{digitos.Substring(0, 2)}/{digitos.Substring(2, 2)}/{digitos.Substring(4)}";
    }
}
