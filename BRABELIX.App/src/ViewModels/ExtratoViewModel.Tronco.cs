using System.Globalization;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel
{
    /// <summary>
    /// The trunk row of a stored entry of this statement. What one reload reads once comes in by
    /// parameter: category names, the category icons, the tags of every row, the entries that
    /// settled a commitment, the instalments of an incomplete purchase, the split entries, the
    /// entries tied to an investment and the entries that pay a financing instalment.
    /// </summary>
    private LinhaDoTronco LinhaDoTroncoDoLancamento(LinhaExtratoVM x, CultureInfo br,
        IReadOnlyDictionary<long, string> catNomes, IReadOnlyDictionary<long, string> icones,
        IReadOnlyDictionary<long, string> etiquetas, IReadOnlySet<long> deBaixa, IReadOnlySet<long> orfas,
        IReadOnlyDictionary<long, IReadOnlyList<ParteDoLancamento>> divididos,
        IReadOnlySet<long> ligadosAAplicacao, IReadOnlySet<long> pagamParcela)
    {
        var l = x.Lancamento;
        var descricao = x.Descricao;
        // An instalment whose purchase is missing instalments says so on the row itself.
        if (orfas.Contains(l.Id)) descricao += " · compra parcelada incompleta";
        var linha = LinhaDoTronco.DoLancamento(l, x.SaldoAcumulado, descricao, catNomes, divididos);
        var operacao = l.TransferenciaId is not null ? "Transferência"
            : pagamParcela.Contains(l.Id) ? "Pagamento"
            : ligadosAAplicacao.Contains(l.Id) ? "Aplicação"
            : "Lançamento";
        // A received loan with no contract yet, or a loan payment still unanswered, asks to be tied
        // to its loan (the same test the cell's category answer runs).
        var pedeLigar = l.TransferenciaId is null
            && ((EhEmprestimoRecebido(l.CategoriaId) && l.Valor > 0m && ContratoDaEntradaSemFalha(l.Id) is null)
                || (EhPagamentoDeEmprestimo(l.CategoriaId) && l.Valor < 0m && !pagamParcela.Contains(l.Id)));
        return linha with
        {
            Situacao = deBaixa.Contains(l.Id) ? "realizado" : "",
            Operacao = operacao,
            Tags = etiquetas.TryGetValue(l.Id, out var t) ? t : "",
            IconeDaCategoria = l.CategoriaId is { } c && icones.TryGetValue(c, out var ic) ? ic : null,
            PedeLigarAoEmprestimo = pedeLigar,
        };
    }

    /// <summary>
    /// The trunk row of a commitment still open in the period: it has no stored entry, so it takes
    /// the negated id of the commitment (never colliding with an entry), cannot be reconciled,
    /// attached, edited or deleted here, and is settled through «Baixar» (<see cref="LinhaDoTronco.PrevistoId"/>).
    /// Past its date it reads «vencido», else «a vencer».
    /// </summary>
    private LinhaDoTronco LinhaDoTroncoDoPrevisto(Previsto pv, CultureInfo br,
        IReadOnlyDictionary<long, string> catNomes, IReadOnlyDictionary<long, string> icones,
        IReadOnlyDictionary<long, string> etiquetas, IReadOnlySet<long> deBaixa, IReadOnlySet<long> orfas,
        IReadOnlyDictionary<long, IReadOnlyList<ParteDoLancamento>> divididos,
        IReadOnlySet<long> ligadosAAplicacao, IReadOnlySet<long> pagamParcela)
    {
        var dataFmt = DateTime.TryParse(pv.Data, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : pv.Data;
        var situacao = string.CompareOrdinal(pv.Data, HojeDoProcesso()) < 0 ? "vencido" : "a vencer";
        var categoria = pv.CategoriaId is { } c && catNomes.TryGetValue(c, out var nome) ? nome.Trim() : "";
        return new LinhaDoTronco(
            -pv.Id, dataFmt, situacao, "Previsto", pv.Descricao ?? "", "", categoria, "", false,
            pv.Valor < 0 ? Math.Abs(pv.Valor).ToString("N2", br) : "", false,
            pv.Valor >= 0 ? pv.Valor.ToString("N2", br) : "", "",
            PodeConciliar: false, PodeAnexar: false, PodeExcluir: false, PodeEditar: false,
            OrdemIso: pv.Data)
        {
            PrevistoId = pv.Id,
            IconeDaCategoria = pv.CategoriaId is { } ci && icones.TryGetValue(ci, out var ic) ? ic : null,
        };
    }

    /// <summary>The contract of a received loan's entry, or null — also when the base has no loan tables.</summary>
    private ContratoFinanciamento? ContratoDaEntradaSemFalha(long lancamentoId)
    {
        try { return new BRABELIX.App.Services.EmprestimoTomadoDoLancamento(_conn).ContratoDaEntrada(lancamentoId); }
        catch (Microsoft.Data.Sqlite.SqliteException) { return null; }
    }
}
