/*
 * Turns a support reply into display text, labelling when it arrived in local pt-BR date and time,
 * or with a plain label if its timestamp doesn't parse.
 */
using System.Globalization;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

// Uma resposta do suporte: o texto e quando ela chegou
public sealed record RespostaDoRelatoVM(string Texto, string Quando)
{
    public static RespostaDoRelatoVM De(RespostaDoRelato r)
    {
        // AssumeUniversal reads an offset-less timestamp as UTC, so "2024-03-05T18:30" becomes
        // local time before formatting.
        var orig = DateTimeOffset.TryParse(r.Em, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? "Resposta do suporte · " + d.ToLocalTime().ToString("dd/MM/yyyy", PtBr) + " às " + d.ToLocalTime().ToString("HH:mm", PtBr) : "Resposta do suporte";
        return new RespostaDoRelatoVM(r.Texto, orig);
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
