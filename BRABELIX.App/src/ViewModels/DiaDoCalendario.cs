/*
 * Describes one cell of the calendar grid: it holds the day's date, balance text and bands, and
 * derives display flags and a screen-reader label from them. Unposted bands count as commitments.
 */
namespace BRABELIX.App.ViewModels;

using System.Text;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;
using Plural = BRABELIX.App.Services.Plural;

/// <summary>
/// Um dia da grade.
/// </summary>
public sealed record DiaDoCalendario(
    string DataIso,
    int Dia,
    bool DoMes,
    bool EhHoje,
    string SaldoFmt,
    bool SaldoNegativo,
    IReadOnlyList<FaixaDoDia> Faixas,
    bool MostraSaldo = true,
    bool SaldoEmDestaque = true)
{
    public string DiaFmt => Dia.ToString();
    /// <summary>
    /// True for any unposted band or any posted reminder, so a day whose bands are all posted
    /// non-reminders shows nothing.
    /// </summary>
    public bool TemAlgo => Faixas.Any(f => !f.EhLancado || f.EhLembrete);
    public bool TemCompromisso => Faixas.Any(f => !f.EhLancado);
    public bool ForaDoMes => !DoMes;

    /// <summary>
    /// Saldo quieto é saldo que não está em destaque. Vira o estilo que apaga ele.
    /// </summary>
    public bool SaldoQuieto => !SaldoEmDestaque;

    public string NomeAcessivel
    {
        get
        {
            var b = new StringBuilder();
            b.Append("Abrir o dia ").Append(DataDoDominio.ParaTela(DataIso));
            // Only unposted bands are counted, so a day flagged only by a posted reminder gets a
            // count of zero.
            b.Append(TemAlgo
                ? ": " + Plural.De(Faixas.Count(f => !f.EhLancado), "compromisso", "compromissos")
                : ": nenhum compromisso");
            var s = Faixas.FirstOrDefault(f => f.EhLancado);
            // Only the first posted band is described; any later posted bands are left out of the
            // label.
            if (s is not null) b.Append(", ").Append(s.Descricao).Append(" somando ").Append(s.ValorFmt);
            b.Append(", saldo projetado ").Append(SaldoFmt);
            return b.ToString();
        }
    }
}
