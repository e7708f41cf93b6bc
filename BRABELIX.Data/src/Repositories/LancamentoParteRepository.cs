using Dapper;
using BRABELIX.Data.Domain;
using System.Globalization;

namespace BRABELIX.Data.Repositories;

/// Camada intermediária: o lançamento pode se dividir em várias partes, e cada parte
/// carrega a sua própria categoria. Cada parte guarda uma etiqueta LIVRE (tag_id,
/// resolvida/criada aqui) e, opcionalmente, uma PESSOA (para_quem_id) — as duas são
/// dimensões independentes entre si.
public sealed class LancamentoParteRepository : RepositorioBase
{
    /// <summary>
    /// Only the connection and optional timing go to the base, and every query here runs on that
    /// shared connection.
    /// </summary>
    public LancamentoParteRepository(Microsoft.Data.Sqlite.SqliteConnection conn,
        BRABELIX.Data.Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>
    /// The tag comes through a LEFT JOIN, so a part without a tag still reads back, with Tag null.
    /// </summary>
    private const string Cols =
        "p.id AS Id, p.lancamento_id AS LancamentoId, p.ordem AS Ordem, " +
        "p.valor AS Valor, p.categoria_id AS CategoriaId, t.nome AS Tag, p.para_quem_id AS ParaQuemId";

    /// As partes de um lançamento, na ordem em que foram digitadas.
    public IReadOnlyList<ParteDoLancamento> Do(long lancamentoId) =>
        Timing.Run("Parte.Do", () => Ler("WHERE p.lancamento_id=@lancamentoId", new { lancamentoId }));

    /// As partes de todos os lançamentos de UMA conta, agrupadas por lançamento — quem
    /// explode um conjunto de lançamentos precisa saber, de cada um, se ele está
    /// dividido, sem repetir a consulta um por um.
    public IReadOnlyDictionary<long, IReadOnlyList<ParteDoLancamento>> DaConta(long contaId) =>
        Timing.Run("Parte.DaConta", () => Ler(
                "JOIN lancamento l ON l.id = p.lancamento_id WHERE l.conta_id=@contaId",
                new { contaId })
            .GroupBy(p => p.LancamentoId).ToDictionary(g => g.Key, g => (IReadOnlyList<ParteDoLancamento>)g.ToList()));

    /// Se o lançamento está dividido. Mais barato que `Do(...)` quando só a
    /// existência importa — quem lista 500 lançamentos não precisa ler as partes de todos.
    public bool EstaDividido(long lancamentoId) =>
        Timing.Run("Parte.EstaDividido", () => Conn.ExecuteScalar<long>(
            "SELECT EXISTS(SELECT 1 FROM lancamento_parte WHERE lancamento_id=@lancamentoId)",
            new { lancamentoId }) == 1);

    /// <summary>
    /// The ORDER BY keeps each entry's parts in typing order, and the GroupBy in DaConta keeps that
    /// order inside each group. `onde` is pasted into the SQL as is, and only the fixed fragments
    /// in this class are passed to it.
    /// </summary>
    private List<ParteDoLancamento> Ler(string onde, object parametros) =>
        Conn.Query<(long Id, long LancamentoId, long Ordem, decimal Valor, long CategoriaId, string? Tag, long? ParaQuemId)>(
                $"SELECT {Cols} FROM lancamento_parte p " +
                $"LEFT JOIN tag t ON t.id = p.tag_id {onde} ORDER BY p.lancamento_id, p.ordem", parametros)
            .Select(x => new ParteDoLancamento(x.Id, x.LancamentoId, x.Ordem, x.Valor, x.CategoriaId, x.Tag, x.ParaQuemId))
            .ToList();

    /// Quebra um lançamento em partes — cada pedaço leva a sua categoria.
    ///
    /// As partes NÃO podem faltar nem sobrar: a soma é o que a conta ganha ou perde, e uma
    /// divisão incompleta seria um lançamento de dinheiro que SUMIU no meio do caminho. Por
    /// isso a soma tem de bater EXATAMENTE com o valor do lançamento — e não
    /// há tolerância, porque o ledger não arredonda "um centavo"; arredondamento é bug.
    ///
    /// Uma parte só também é recusada: "uma parte" não é uma divisão, é uma troca de
    /// categoria — e a troca se faz no lançamento. Parte com valor zero também é recusada.
    public void Dividir(long lancamentoId, IReadOnlyList<ParteNova> partes) =>
        Timing.Run("Parte.Dividir", () =>
        {
            // O valor do lançamento, para conferir a soma, e o que diz se ele aceita ser dividido.
            var l = Conn.QuerySingleOrDefault<(string? Valor, long? TransferenciaId, long? ParcelaId,
                    long? CompraParceladaId, string? IrRetido, string? InssRetido, string? FontePagadora)>(
                "SELECT valor, transferencia_id, parcela_id, compra_parcelada_id, ir_retido, inss_retido, fonte_pagadora " +
                "FROM lancamento WHERE id=@lancamentoId", new { lancamentoId });
            // With no row, QuerySingleOrDefault gives the default tuple, where every field is
            // null. So a null Valor means the entry no longer exists.
            if (l.Valor == null)
                throw new ArgumentException("Este lançamento não existe mais — a lista estava desatualizada.", nameof(lancamentoId));

            // The refusal comes before any check on the parts, so an entry that can't be split is
            // refused whatever parts were sent.
            var recusa = RecusaDeDividir(l.TransferenciaId, l.ParcelaId, l.CompraParceladaId,
                l.IrRetido, l.InssRetido, l.FontePagadora);
            if (recusa != null) throw new ArgumentException(recusa, nameof(lancamentoId));
            // valor is read as text and parsed with the invariant culture, so "12.50" means the
            // same on any machine's locale.
            decimal total = decimal.Parse(l.Valor!, CultureInfo.InvariantCulture);

            // The order of these checks matters. Zero is tested before sign, because Math.Sign(0)
            // is 0 and a zero part would otherwise get the sign message. If the entry's total is
            // 0, every non-zero part fails the sign check, so a zero entry can never be split.
            if (partes.Count < 2)
                throw new ArgumentException("Dividir é separar em DUAS partes ou mais — com uma só, basta escolher a categoria do lançamento.", nameof(partes));
            if (partes.Any(p => p.Valor == 0m))
                throw new ArgumentException("Uma das partes está com valor zero — cada parte leva um pedaço do valor do lançamento.", nameof(partes));
            // Partes do MESMO SINAL do lançamento: as partes de um gasto são gastos, as de um
            // recebimento são receitas. Uma parte de sinal contrário seria uma entrada ou saída
            // EXTRA, escondida dentro do total: a soma fecharia e o disco contaria dinheiro que não ocorreu.
            if (partes.Any(p => Math.Sign(p.Valor) != Math.Sign(total)))
                throw new ArgumentException(total < 0
                    ? "O lançamento é uma SAÍDA: todas as partes são saídas (valor negativo) — uma parte positiva seria dinheiro entrando dentro de um pagamento."
                    : "O lançamento é uma ENTRADA: todas as partes são entradas (valor positivo) — uma parte negativa seria dinheiro saindo dentro de um recebimento.", nameof(partes));
            // Decimal sums are exact. For a total of -100.00 with parts -60.00 and -39.99, the sum
            // is -99.99, smaller in magnitude, so the message says "falta 0,01".
            decimal soma = partes.Sum(p => p.Valor);
            if (soma != total)
                throw new ArgumentException(
                    $"A soma das partes ({Br(soma)}) não é o valor do lançamento ({Br(total)}): " +
                    $"{(Math.Abs(soma) < Math.Abs(total) ? "falta" : "sobra")} {Br(Math.Abs(total - soma))}. Nada foi gravado.", nameof(partes));

            // Every check above throws before this point, so a refusal writes nothing. If the
            // block throws before Commit, disposing the transaction rolls back the delete and the
            // inserts.
            using var tx = Conn.BeginTransaction();
            // The old split is replaced, not extended, so splitting again never leaves stale parts
            // behind.
            Conn.Execute("DELETE FROM lancamento_parte WHERE lancamento_id=@lancamentoId", new { lancamentoId }, tx);
            string agora = Agora();
            for (int i = 0; i < partes.Count; i++)
            {
                var p = partes[i];
                long? tagId = null;
                // A null or blank tag stores tag_id as null instead of creating an empty tag.
                var etiqueta = (p.Tag ?? "").Trim();
                if (etiqueta.Length > 0)
                {
                    // A mesma etiqueta numa parte e na outra é a mesma etiqueta — sem isto, o
                    // filtro por tag mostraria "roupa" duas vezes na lista de etiquetas.
                    Conn.Execute("INSERT OR IGNORE INTO tag(nome) VALUES(@etiqueta)", new { etiqueta }, tx);
                    // The lookup ignores case, so "Roupa" finds a tag already stored as "roupa".
                    tagId = Conn.ExecuteScalar<long>("SELECT id FROM tag WHERE nome=@etiqueta COLLATE NOCASE", new { etiqueta }, tx);
                }
                // ordem starts at 1 and follows the list order, and Ler sorts by it.
                Conn.Execute(
                    "INSERT INTO lancamento_parte(lancamento_id, ordem, valor, categoria_id, tag_id, criado_em, para_quem_id) " +
                    "VALUES(@lancamentoId, @ordem, @valor, @categoriaId, @tagId, @agora, @paraQuem)",
                    new { lancamentoId, ordem = i + 1, valor = p.Valor, categoriaId = p.CategoriaId, tagId, agora, paraQuem = p.ParaQuemId }, tx);
            }
            // A categoria do lançamento vira a da PRIMEIRA parte.
            Conn.Execute("UPDATE lancamento SET categoria_id=@categoriaId WHERE id=@lancamentoId",
                new { lancamentoId, categoriaId = partes[0].CategoriaId }, tx);
            // The new parts and the entry's new category only become visible together, at this
            // point.
            tx.Commit();
        });

    /// O motivo pelo qual um lançamento não pode ser dividido, ou null se pode:
    /// transferências, parcelas de financiamento, parcelas de compra parcelada e
    /// recebimentos com dados de contracheque não se dividem.
    public static string? RecusaDeDividir(Lancamento l) => RecusaDeDividir(
        l.TransferenciaId, l.ParcelaId, l.CompraParceladaId,
        l.IrRetido?.ToString(CultureInfo.InvariantCulture),
        l.InssRetido?.ToString(CultureInfo.InvariantCulture),
        l.FontePagadora);

    /// <summary>
    /// The checks run in a fixed order, so when several apply, the message for the transfer, then
    /// the financing instalment, then the card instalment wins.
    /// </summary>
    private static string? RecusaDeDividir(long? transferenciaId, long? parcelaId,
        long? compraParceladaId, string? irRetido, string? inssRetido, string? fonte)
    {
        if (transferenciaId != null)
            return "Uma transferência não se divide: ela é dinheiro trocando de conta, e não tem categoria.";
        if (parcelaId != null)
            return "Este lançamento é o pagamento de uma parcela de financiamento: a parcela já vem separada em amortização, juros e seguro.";
        if (compraParceladaId != null)
            return "Este lançamento é uma parcela de compra parcelada no cartão: a compra se divide por parcelas, e cada parcela segue a categoria da compra.";
        // Os dados de contracheque (IR, INSS e fonte pagadora) valem para o recebimento INTEIRO.
        // Repartidos entre as partes, seriam contados INTEIROS em cada uma. Só a ausência
        // dispensa, não o zero: um IR retido de 0,00 também é dado do contracheque.
        if (!string.IsNullOrWhiteSpace(irRetido) || !string.IsNullOrWhiteSpace(inssRetido) || !string.IsNullOrWhiteSpace(fonte))
            return "Este recebimento tem dados de contracheque (IR retido, INSS ou fonte pagadora), que valem para o recebimento INTEIRO: dividido, eles seriam contados em cada parte. Lance separado o que não é salário, ou apague esses dados antes de dividir.";
        return null;
    }

    /// <summary>
    /// For example, 1234.5 becomes "1.234,50" and -0.01 becomes "-0,01".
    /// </summary>
    private static string Br(decimal v) => v.ToString("N2", new CultureInfo("pt-BR"));

    /// Desfaz a divisão: o lançamento volta a valer pelo conjunto inteiro. A categoria
    /// do lançamento fica como está — quem chama escolhe qual a correta agora.
    public int Desfazer(long lancamentoId) =>
        Timing.Run("Parte.Desfazer", () =>
            Conn.Execute("DELETE FROM lancamento_parte WHERE lancamento_id=@lancamentoId", new { lancamentoId }));
}
