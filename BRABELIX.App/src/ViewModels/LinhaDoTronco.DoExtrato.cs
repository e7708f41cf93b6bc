using System.Globalization;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A statement row of the trunk built from a stored entry. The cells follow the trunk's columns:
/// outflows and inflows as positive pt-BR amounts, an empty string where the row has none.
/// </summary>
public sealed partial record LinhaDoTronco
{
    private static readonly CultureInfo BrDoTronco = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The card statement's row: the entry with its category (or its parts' categories, when it
    /// is split) and, for an instalment of a purchase, the «n/N» mark after the description.
    /// </summary>
    public LinhaDoTronco(LinhaExtrato x, IReadOnlyDictionary<long, string> catNomes,
        IReadOnlyDictionary<long, IReadOnlyList<ParteDoLancamento>> divididos, string? parcela = null)
        : this(DoLancamento(x.Lancamento, x.SaldoAcumulado, x.Lancamento.Descricao ?? "", catNomes, divididos, parcela))
    {
    }

    /// <summary>
    /// The common part of a stored entry's row. A split entry shows its parts' categories joined
    /// by « + » and never counts as uncategorised; a transfer needs no category either.
    /// </summary>
    internal static LinhaDoTronco DoLancamento(Lancamento l, decimal saldo, string descricao,
        IReadOnlyDictionary<long, string> catNomes,
        IReadOnlyDictionary<long, IReadOnlyList<ParteDoLancamento>> divididos, string? parcela = null)
    {
        var dataFmt = DateTime.TryParse(l.Data, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : l.Data;
        string categoria;
        var dividido = divididos.TryGetValue(l.Id, out var partes) && partes.Count > 0;
        if (dividido)
            categoria = string.Join(" + ", partes!.Select(p => catNomes.TryGetValue(p.CategoriaId, out var n) ? n.Trim() : "?").Distinct());
        else
            categoria = l.CategoriaId is { } c && catNomes.TryGetValue(c, out var nome) ? nome.Trim() : "";
        var ehTransferencia = l.TransferenciaId is not null;
        var semCategoria = !dividido && !ehTransferencia && l.CategoriaId is null;
        if (!string.IsNullOrWhiteSpace(parcela)) descricao = descricao + " · " + parcela;
        return new LinhaDoTronco(
            l.Id, dataFmt, "", ehTransferencia ? "Transferência" : "Lançamento", descricao,
            l.Observacao ?? "", categoria, "", l.AnexoId is not null,
            l.Valor < 0 ? Math.Abs(l.Valor).ToString("N2", BrDoTronco) : "", l.Conciliado,
            l.Valor >= 0 ? l.Valor.ToString("N2", BrDoTronco) : "", saldo.ToString("N2", BrDoTronco),
            PodeConciliar: true, PodeAnexar: true, PodeExcluir: true, PodeEditar: true,
            OrdemIso: l.Data, SemCategoria: semCategoria,
            EhTransferencia: ehTransferencia, DoBanco: !string.IsNullOrEmpty(l.IdExterno));
    }
}
