/*
 * Links outflow ledger entries (lancamento rows) to an asset (bem), and optionally counts each
 * payment in the asset's cost as a bem_componente row that points back through lancamento_id. It
 * also records a trade-in: the old asset is closed as sold, a bem_troca row is written, and the
 * traded value can be added to the new asset's cost. Whether an entry counts in the cost is never
 * stored as a flag. It is recomputed each time as the number of components that point to the
 * entry. Each write method runs its body through Atomico.Executar on the shared connection, and
 * each has an undo counterpart.
 */
using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

public sealed class PagamentoDeBemService
{
    /// <summary>
    /// Code of the category that marks asset purchases; it is resolved to an id only among active
    /// categories.
    /// </summary>
    public const string CodigoCompraDeBem = "V2-11-05-07";

    /// <summary>
    /// Used both to parse amounts stored as text and to write them back with a '.' decimal
    /// separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly SqliteConnection _conn;
    public PagamentoDeBemService(SqliteConnection conn) { _conn = conn; }

    /// <summary>
    /// Null when no active category has this code, so category-based matching and auto-assignment
    /// are skipped.
    /// </summary>
    public long? CategoriaCompraDeBem() => _conn.ExecuteScalar<long?>(
        "SELECT id FROM categoria WHERE codigo=@c AND ativa=1", new { c = CodigoCompraDeBem });

    /// <summary>
    /// True when every component of the asset is tied to an entry, or there are none. A single
    /// manually entered component (lancamento_id NULL) makes the default false.
    /// </summary>
    public bool EntraNoCustoPorPadrao(long bemId) =>
        _conn.ExecuteScalar<long>("SELECT count(*) FROM bem_componente WHERE bem_id=@bemId AND lancamento_id IS NULL",
            new { bemId }) == 0;

    /// <summary>
    /// Row shape shared by both entry queries; Valor stays text until Dec parses it, and NoCusto
    /// counts the components linked to the entry.
    /// </summary>
    private sealed class Linha
    {
        public long Id { get; set; }
        public long ContaId { get; set; }
        public string Data { get; set; } = "";
        public string Valor { get; set; } = "0";
        public string Descricao { get; set; }
        public long? BemId { get; set; }
        public long? CategoriaId { get; set; }
        public long? TransferenciaId { get; set; }
        public long? ParcelaId { get; set; }
        public long NoCusto { get; set; }
    }

    /// <summary>
    /// Candidates are the entries already linked to this asset plus unlinked negative entries that
    /// are neither transfer legs nor installments. The loop then narrows them down.
    /// </summary>
    public IReadOnlyList<PagamentoDoBem> PagamentosDaTela(long bemId)
    {
        var categoriaCompra = CategoriaCompraDeBem();
        var linhas = _conn.Query<Linha>(
            "SELECT l.id AS Id, l.conta_id AS ContaId, l.data AS Data, l.valor AS Valor, l.descricao AS Descricao, "
            + "l.bem_id AS BemId, l.categoria_id AS CategoriaId, "
            + "       l.transferencia_id AS TransferenciaId, l.parcela_id AS ParcelaId, "
            + "       (SELECT count(*) FROM bem_componente c WHERE c.lancamento_id = l.id) AS NoCusto "
            + "  FROM lancamento l WHERE (l.bem_id = @bemId "
            + "     OR (l.bem_id IS NULL AND l.transferencia_id IS NULL"
            + "         AND l.parcela_id IS NULL AND CAST(l.valor AS REAL) < 0)) "
            + "   AND " + Domain.DataCalendario.SqlLente("l.data"), new { bemId }).ToList();
        var itens = new List<PagamentoDoBem>();
        foreach (var l in linhas)
        {
            bool ligado = l.BemId == bemId;
            // A linked entry is dropped when it has a non-purchase category and is not in the
            // cost. For example, category 7 with purchase category 3 and NoCusto 0 is hidden.
            if (ligado && l.CategoriaId is { } cat && cat != categoriaCompra && l.NoCusto == 0) continue;
            // An unlinked outflow is kept only if it carries the purchase category or its
            // normalised description is recognised as an asset payment.
            if (!ligado && !(categoriaCompra != null && l.CategoriaId == categoriaCompra)
                && !SementeDeSugestoes.EhPagamentoDeBem(Repositories.RegraDeCategoriaRepository.Normalizar(l.Descricao))) continue;
            itens.Add(new PagamentoDoBem(l.Id, l.ContaId, l.Data, Dec(l.Valor), l.Descricao, ligado, l.NoCusto > 0));
        }
        // Linked entries come first, then dates newest first by ordinal text comparison, which
        // matches chronological order for ISO strings, then higher ids first.
        return itens.OrderByDescending(p => p.Ligado)
                    .ThenByDescending(p => p.Data, StringComparer.Ordinal)
                    .ThenByDescending(p => p.LancamentoId).ToList();
    }

    /// <summary>
    /// Calling this again for the same asset only re-syncs the cost component with entraNoCusto, so
    /// it also toggles cost inclusion.
    /// </summary>
    public PagamentoDoBem Ligar(long lancamentoId, long bemId, bool entraNoCusto)
    {
        return Atomico.Executar(_conn, "pagamento_bem", () =>
        {
            var l = _conn.QuerySingleOrDefault<Linha>(
                "SELECT id AS Id, conta_id AS ContaId, data AS Data, valor AS Valor, descricao AS Descricao, "
                + "bem_id AS BemId, categoria_id AS CategoriaId, transferencia_id AS TransferenciaId, "
                + "parcela_id AS ParcelaId, (SELECT count(*) FROM bem_componente c WHERE c.lancamento_id = lancamento.id) AS NoCusto "
                + "FROM lancamento WHERE id=@lancamentoId", new { lancamentoId })
                ?? throw new InvalidOperationException("O lançamento não existe mais (foi excluído ou desfeito).");
            var bem = new BemRepository(_conn).Obter(bemId) ?? throw new InvalidOperationException("O bem não existe mais.");
            var valor = Dec(l.Valor);
            // Zero is rejected too: only a strictly negative amount is an outflow.
            if (valor >= 0) throw new InvalidOperationException("Só uma saída de dinheiro paga um bem: este lançamento é uma entrada.");
            if (l.TransferenciaId != null)
                throw new InvalidOperationException("Este lançamento é parte de uma transferência entre contas suas: o dinheiro não saiu, só mudou de conta.");
            if (l.ParcelaId != null)
                throw new InvalidOperationException("Este lançamento é a parcela de um financiamento: a baixa dela já põe o valor no custo do bem.");
            // Relinking to the same asset is allowed so the cost choice can be changed.
            if (l.BemId != null && l.BemId != bemId)
                throw new InvalidOperationException("Este pagamento já está ligado a outro bem: desfaça lá antes.");
            if (bem.Situacao != "ativo")
                throw new InvalidOperationException($"«{bem.Descricao}» já saiu do patrimônio ({bem.Situacao}): um pagamento novo não entra no custo de um bem que já saiu.");
            if (_conn.ExecuteScalar<long>("SELECT count(*) FROM contrato_financiamento WHERE bem_id=@bemId AND ativa=1", new { bemId }) > 0)
                throw new InvalidOperationException("Este bem tem financiamento ativo: o pagamento se registra pela parcela, na tela do bem (é a parcela que separa a amortização e os juros).");

            new LancamentoRepository(_conn).DefinirBem(lancamentoId, bemId);
            // The category is filled only when empty; the SQL repeats the NULL check so an
            // existing category is never overwritten.
            if (l.CategoriaId == null && CategoriaCompraDeBem() is { } cat)
                _conn.Execute("UPDATE lancamento SET categoria_id=@cat WHERE id=@lancamentoId AND categoria_id IS NULL",
                    new { cat, lancamentoId });

            var noCusto = l.NoCusto > 0;
            if (entraNoCusto && !noCusto)
            {
                // The component amount is the positive outflow; for example, valor -1500.00 gives
                // a "parcela" component of 1500.00 dated on the entry. Its link to the entry is
                // set right after, through the returned Id.
                var comp = new BemComponenteRepository(_conn).Inserir(
                    BemComponente.Novo(bemId, "parcela", l.Data, -valor));
                _conn.Execute("UPDATE bem_componente SET lancamento_id=@lancamentoId WHERE id=@id", new { lancamentoId, id = comp.Id });
                noCusto = true;
            }
            else if (!entraNoCusto && noCusto)
            {
                // Removes every component pointing to this entry, so the count behind NoCusto
                // drops to zero.
                _conn.Execute("DELETE FROM bem_componente WHERE lancamento_id=@lancamentoId", new { lancamentoId });
                noCusto = false;
            }
            return new PagamentoDoBem(l.Id, l.ContaId, l.Data, valor, l.Descricao, true, noCusto);
        });
    }

    /// <summary>
    /// Deletes the entry's components and then clears bem_id. Returns false when neither step
    /// changed a row. A category set by Ligar stays in place.
    /// </summary>
    public bool Desligar(long lancamentoId) => Atomico.Executar(_conn, "pagamento_bem_desfazer", () =>
    {
        int n = _conn.Execute("DELETE FROM bem_componente WHERE lancamento_id=@lancamentoId", new { lancamentoId });
        n += _conn.Execute("UPDATE lancamento SET bem_id=NULL WHERE id=@lancamentoId AND bem_id IS NOT NULL", new { lancamentoId });
        return n > 0;
    });

    /// <summary>
    /// Returns the first trade recorded for the asset that left, or null when none exists.
    /// </summary>
    public TrocaDeBem? TrocaDoBemQueSaiu(long bemSaiuId) => _conn.Query<(long Id, long BemSaiuId, long BemEntrouId, string Data, string Valor, long? ComponenteId)>(
            "SELECT id, bem_saiu_id, bem_entrou_id, data, valor, componente_id FROM bem_troca WHERE bem_saiu_id=@bemSaiuId", new { bemSaiuId })
        .Select(t => new TrocaDeBem(t.Id, t.BemSaiuId, t.BemEntrouId, t.Data, Dec(t.Valor), t.ComponenteId)).FirstOrDefault();

    /// <summary>
    /// Checks all inputs before any write, then closes the old asset as "vendido" at the given
    /// value. It optionally adds an "entrada" component to the new asset and records the trade with
    /// that component's id, so DesfazerTroca can remove it.
    /// </summary>
    public TrocaDeBem DarNaCompra(long bemSaiuId, long bemEntrouId, string dataIso, decimal valor, bool somarAoCustoDoNovo)
    {
        return Atomico.Executar(_conn, "troca_de_bem", () =>
        {
            var bens = new BemRepository(_conn);
            if (bemSaiuId == bemEntrouId)
                throw new InvalidOperationException("Escolha o bem que entrou no lugar: o bem dado na troca não pode ser ele mesmo.");
            var saiu = bens.Obter(bemSaiuId) ?? throw new InvalidOperationException("O bem dado na troca não existe mais.");
            var entrou = bens.Obter(bemEntrouId) ?? throw new InvalidOperationException("O bem que entrou não existe mais.");
            if (saiu.Situacao != "ativo")
                throw new InvalidOperationException($"«{saiu.Descricao}» já saiu do patrimônio ({saiu.Situacao}): nada foi alterado.");
            if (entrou.Situacao != "ativo")
                throw new InvalidOperationException($"«{entrou.Descricao}» já saiu do patrimônio ({entrou.Situacao}): escolha o bem que entrou no lugar.");
            // ISO yyyy-MM-dd strings compare correctly as ordinal text, so a trade dated before
            // the acquisition is rejected.
            if (string.CompareOrdinal(dataIso, saiu.DataAquisicao) < 0)
                throw new InvalidOperationException($"A troca ({Tela(dataIso)}) é anterior à aquisição de «{saiu.Descricao}» ({Tela(saiu.DataAquisicao)}): confira as datas.");
            if (valor <= 0) throw new InvalidOperationException("Informe o valor dado ao bem na troca (maior que zero).");

            bens.Encerrar(bemSaiuId, dataIso, valor, "vendido");
            long? compId = null;
            if (somarAoCustoDoNovo)
                compId = new BemComponenteRepository(_conn).Inserir(
                    BemComponente.Novo(bemEntrouId, "entrada", dataIso, valor)).Id;
            var id = _conn.ExecuteScalar<long>(
                "INSERT INTO bem_troca(bem_saiu_id, bem_entrou_id, data, valor, componente_id, criado_em) "
                + "VALUES(@bemSaiuId, @bemEntrouId, @dataIso, @v, @componente, @agora); SELECT last_insert_rowid();",
                new { bemSaiuId, bemEntrouId, dataIso, v = valor.ToString("0.00", Inv), componente = compId,
                      agora = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", Inv) });
            return new TrocaDeBem(id, bemSaiuId, bemEntrouId, dataIso, valor, compId);
        });
    }

    /// <summary>
    /// Reverses DarNaCompra: deletes the trade row and its component if one was added, then
    /// reactivates the old asset by clearing its exit date and value. Returns false when there is
    /// no trade.
    /// </summary>
    public bool DesfazerTroca(long bemSaiuId) => Atomico.Executar(_conn, "troca_de_bem_desfazer", () =>
    {
        var troca = TrocaDoBemQueSaiu(bemSaiuId);
        if (troca is null) return false;
        _conn.Execute("DELETE FROM bem_troca WHERE id=@id", new { id = troca.Id });
        if (troca.ComponenteId is { } comp)
            _conn.Execute("DELETE FROM bem_componente WHERE id=@c", new { c = comp });
        _conn.Execute("UPDATE bem SET situacao='ativo', data_saida=NULL, valor_saida=NULL WHERE id=@bemSaiuId",
            new { bemSaiuId });
        return true;
    });

    /// <summary>
    /// Parses stored amounts with '.' as the decimal separator; text that does not parse throws.
    /// </summary>
    private static decimal Dec(string v) => decimal.Parse(v, NumberStyles.Number, Inv);

    /// <summary>
    /// Turns yyyy-MM-dd into dd/MM/yyyy for messages; strings shorter than ten characters are
    /// returned unchanged.
    /// </summary>
    private static string Tela(string iso) => iso.Length >= 10
        ? $"{iso[8..10]}/{iso[5..7]}/{iso[..4]}" : iso;
}
