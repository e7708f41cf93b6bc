/*
 * Adds an attached property, Ligada, that turns a TextBox into a money field. When the box loses
 * focus, its text is read by DinheiroDigitado.Ler. Readable text is rewritten in pt-BR two-decimal
 * form and any error is cleared. Unreadable text gets a validation error after AtrasoDaRecusa, but
 * only if the text is unchanged and the box is unfocused by then. Any edit clears a shown error,
 * and Formatar applies the same reading and formatting without a control.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BRABELIX.Data.Domain;

namespace BRABELIX.App.Formatacao;

public static class MascaraDeDinheiro
{
    public static readonly AttachedProperty<bool> LigadaProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Ligada", typeof(MascaraDeDinheiro), false);

    public static bool GetLigada(TextBox alvo) => alvo.GetValue(LigadaProperty);
    public static void SetLigada(TextBox alvo, bool valor) => alvo.SetValue(LigadaProperty, valor);

    /// <summary>
    /// N2 in pt-BR uses "." for thousands and "," for decimals, so 1234.5 becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    // O atraso antes de recusar um campo em saída de foco; zerado, a recusa é imediata.
    public static TimeSpan AtrasoDaRecusa { get; set; } = TimeSpan.FromMilliseconds(350);

    static MascaraDeDinheiro()
    {
        // The handler is registered once per type, so every TextBox that sets Ligada goes through
        // AoLigar.
        LigadaProperty.Changed.AddClassHandler<TextBox>(AoLigar);
    }

    private static void AoLigar(TextBox caixa, AvaloniaPropertyChangedEventArgs e)
    {
        // Duas ligações no mesmo campo formatariam e avisariam duas vezes.
        caixa.LostFocus -= AoSair;
        caixa.TextChanged -= AoMudarOTexto;
        if (e.NewValue is true)
        {
            caixa.LostFocus += AoSair;
            caixa.TextChanged += AoMudarOTexto;
        }
    }

    private static void AoMudarOTexto(object? remetente, TextChangedEventArgs e)
    {
        // A later edit removes an earlier refusal, so the message never sits over text it no
        // longer describes.
        if (remetente is TextBox caixa && DataValidationErrors.GetHasErrors(caixa))
            DataValidationErrors.ClearErrors(caixa);
    }

    private static void AoSair(object? remetente, RoutedEventArgs e)
    {
        if (remetente is not TextBox caixa) return;
        var atual = caixa.Text ?? "";
        // A blank or whitespace-only field counts as acceptable and is left as typed.
        if (atual.Trim().Length == 0) { DataValidationErrors.ClearErrors(caixa); return; }
        var leitura = DinheiroDigitado.Ler(atual, true);
        if (!leitura.EhOk)
        {
            // This fallback is used when the reading fails without giving its own message.
            string recusa = leitura.Mensagem ?? "Valor ilegível.";
            if (AtrasoDaRecusa <= TimeSpan.Zero)
            {
                Espalhar();
                return;
            }
            // A recusa só aparece se o texto seguir o mesmo e a caixa não estiver em foco.
            DispatcherTimer.RunOnce(Espalhar, AtrasoDaRecusa);

            void Espalhar()
            {
                if ((caixa.Text ?? "") != atual || caixa.IsFocused) return;
                DataValidationErrors.SetErrors(caixa, new object[] { recusa });
            }
            return;
        }
        var formatado = leitura.Valor.ToString("N2", Br);
        // The comparison skips writing text that is already in canonical form.
        if (formatado != atual) caixa.Text = formatado;
        DataValidationErrors.ClearErrors(caixa);
    }

    public static string? Formatar(string cru)
    {
        // Like AoSair, this returns null instead of a message when the text cannot be read.
        var leitura = DinheiroDigitado.Ler(cru, true);
        return leitura.EhOk ? leitura.Valor.ToString("N2", Br) : null;
    }
}
