using System.Data;
using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// A mesma regra da categoria, agora para a aplicação: uma movimentação que
/// entra ou sai da aplicação. O usuário aponta uma vez, por histórico; a partir
/// daí cada linha com o mesmo carimbo nasce já vinculada.
///
/// Uma chave, uma aplicação, quantas vezes o usuário confirmar. É o mesmo
/// molde de <see cref="RegraDeCategoriaRepository"/>.
/// </summary>
public sealed class VinculoDeAplicacaoService
{
    /// <summary>
    /// Códigos das categorias de aporte e de resgate, com que a linha vinculada
    /// é recategorizada.
    /// </summary>
    public const string CodigoAporte = "V2-11-05-03";
    public const string CodigoResgate = "V2-11-05-04";

    private readonly SqliteConnection _conn;

    public VinculoDeAplicacaoService(SqliteConnection conn) => _conn = conn;

    public static string Chave(string descricao)
        => RegraDeCategoriaRepository.Normalizar(descricao);

    /// <summary>Aprende sozinho: mantém a última vinculação de cada histórico.</summary>
    public void Definir(string chave, long aplicacaoId)
    {
        // An empty key is never stored.
        if (string.IsNullOrEmpty(chave)) return;
        // The last confirmation decides the application, and vezes counts every confirmation. The
        // round-trip UTC timestamp sorts as text, which Listar relies on.
        _conn.Execute("""
            INSERT INTO regra_vinculo_aplicacao(chave, aplicacao_id, vezes, atualizado_em)
            VALUES(@chave, @aplicacaoId, 1, @agora)
            ON CONFLICT(chave) DO UPDATE SET
              aplicacao_id = excluded.aplicacao_id,
              vezes        = regra_vinculo_aplicacao.vezes + 1,
              atualizado_em= excluded.atualizado_em
            """, new { chave, aplicacaoId, agora = DateTimeOffset.UtcNow.ToString("O") });
    }

    /// <summary>A aplicação desse histórico, se alguém já vinculou.</summary>
    public long? AplicacaoDe(string chave, long? contaDaLinha = null)
    {
        if (string.IsNullOrEmpty(chave)) return null;
        // With no account, or an account with no owner, no person filter is applied. Rules whose
        // application has no owning account match any person.
        var pessoaDaLinha = contaDaLinha is { } cl
            ? _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@cl", new { cl })
            : null;

        // A mesma regra do repositório de categorias: a memória não é emprestada
        // entre pessoas diferentes.
        var memoria = _conn.Query<(string Chave, long AplicacaoId, long? Pessoa)>("""
            SELECT r.chave AS Chave, r.aplicacao_id AS AplicacaoId, c.pessoa_id AS Pessoa
            FROM regra_vinculo_aplicacao r
            JOIN aplicacao_financeira a ON a.id = r.aplicacao_id
            LEFT JOIN conta c ON c.id = a.conta_id
            WHERE a.ativa = 1
            """)
            .Where(r => pessoaDaLinha is null || r.Pessoa is null || r.Pessoa == pessoaDaLinha)
            .Select(r => (r.Chave, r.AplicacaoId)).ToList();

        // Exata primeiro; a aproximação é a mesma do repositório de categorias.
        var exata = memoria.FirstOrDefault(r => r.Chave == chave);
        // A default tuple (null Chave) means there was no exact match, so the closest key among
        // the rules kept for this person decides.
        return exata.Chave is not null
            ? exata.AplicacaoId
            : RegraDeCategoriaRepository.MelhorAproximacao(chave, memoria);
    }

    /// <summary>
    /// As linhas ainda sem vínculo com o mesmo histórico: a vinculação é uma por
    /// histórico, não uma por linha — o usuário aponta uma vez e a regra carrega
    /// todas as iguais.
    /// </summary>
    public IReadOnlyList<long> IrmasSemVinculo(string chave, long? exceto = null)
    {
        // The key comparison runs in memory because normalization is done in C#. Every unlinked
        // line is read to find matches.
        if (string.IsNullOrEmpty(chave)) return Array.Empty<long>();
        // Quem já é evento_aplicacao fica de fora, assim como transferências,
        // parcelas e linhas de valor zero.
        return _conn.Query<(long id, string descricao)>(
                """
                SELECT l.id, l.descricao FROM lancamento l
                WHERE l.transferencia_id IS NULL AND l.parcela_id IS NULL
                  AND CAST(l.valor AS REAL) <> 0
                  AND NOT EXISTS (SELECT 1 FROM evento_aplicacao e
                                  WHERE e.lancamento_id = l.id)
                """)
            .Where(l => l.id != exceto && Chave(l.descricao) == chave)
            .Select(l => l.id).ToList();
    }

    /// <summary>
    /// Liga as linhas escolhidas à aplicação: cada uma vira um evento de aporte
    /// (valor negativo) ou de resgate (valor positivo) e recebe a categoria
    /// correspondente.
    /// </summary>
    public int Ligar(IEnumerable<long> ids, long aplicacaoId)
    {
        // With no transaction, each statement commits on its own. If a later line fails, the lines
        // already linked stay linked.
        var repo = new EventoAplicacaoRepository(_conn);
        var n = 0;
        foreach (var id in ids)
        {
            var l = _conn.QuerySingleOrDefault<(string? Data, string? Valor, long? Transf)>(
                "SELECT data AS Data, valor AS Valor, transferencia_id AS Transf FROM lancamento WHERE id=@id",
                new { id });
            // A null date means no row has this id. Transfers are never linked.
            if (l.Data is null || l.Transf is not null) continue;

            // Uma mesma linha é evento de uma só aplicação.
            if (_conn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM evento_aplicacao WHERE lancamento_id=@id", new { id }) > 0) continue;
            // If the value is not an invariant-culture decimal, this throws and stops the loop.
            var v = decimal.Parse(l.Valor!, CultureInfo.InvariantCulture);
            if (v == 0) continue; // aporte zero não existe

            // The sign picks the event type: money leaving the account is an aporte. The event
            // stores the absolute amount.
            var tipo = v < 0 ? "aporte" : "resgate";
            var evento = repo.Inserir(EventoAplicacao.Novo(aplicacaoId, tipo, l.Data, Math.Abs(v)));
            _conn.Execute("UPDATE evento_aplicacao SET lancamento_id=@l WHERE id=@id", new { l = id, id = evento.Id });
            _conn.Execute("UPDATE lancamento SET categoria_id = (SELECT id FROM categoria WHERE codigo=@c) WHERE id=@id",
                new { c = tipo == "aporte" ? CodigoAporte : CodigoResgate, id });
            n++;
        }
        return n;
    }

    /// <summary>
    /// Onde já há a aplicação de um histórico, a liga a cada linha da origem com
    /// o mesmo carimbo e a mesma conta. As entradas (valor positivo) vão para a
    /// aplicação casada por data (<see cref="Casada"/>).
    /// </summary>
    public int AplicarRegras(long origemId)
    {
        var linhas = _conn.Query<(long id, string descricao, string data, string valor, long conta)>("""
            SELECT l.id, l.descricao, l.data, l.valor, l.conta_id FROM lancamento l
            WHERE l.origem_id=@o AND l.transferencia_id IS NULL
              AND NOT EXISTS (SELECT 1 FROM evento_aplicacao e WHERE e.lancamento_id = l.id)
            """, new { o = origemId }).ToList();

        var n = 0;
        // Grouping by key and account means one rule lookup per group, with the person filter tied
        // to that account's owner. A description that normalizes to empty never gets a rule.
        foreach (var g in linhas
                     .GroupBy(l => (chave: Chave(l.descricao), conta: l.conta))
                     .Where(g => g.Key.chave.Length > 0))
        {
            var origem = AplicacaoDe(g.Key.chave, g.Key.conta);
            if (origem is not { } apOrigem) continue; // só por vínculo anterior

            foreach (var l in g)
            {
                // Only entries (positive values) are moved to the dated sibling; outflows stay on
                // the rule's own application. Zero values are skipped later in Ligar.
                var apDaLinha = decimal.Parse(l.valor, CultureInfo.InvariantCulture) > 0
                    ? Casada(apOrigem, l.data)
                    : apOrigem;
                n += Ligar([l.id], apDaLinha);
            }
        }
        return n;
    }

    /// <summary>
    /// A aplicação irmã, do mesmo grupo e ativa, cujo marco —
    /// <c>COALESCE(data_vencimento, carencia_ate)</c> — cai entre cinco dias antes
    /// e dois dias depois da data; vence a mais próxima e, no empate, o menor id.
    /// Sem grupo, sem data válida ou sem irmã, fica a aplicação da regra.
    /// </summary>
    public long Casada(long aplicacaoDaRegra, string dataIso)
    {
        try
        {
            var grupoId = _conn.ExecuteScalar<long?>(
                "SELECT grupo_id FROM aplicacao_financeira WHERE id=@id", new { id = aplicacaoDaRegra });
            if (grupoId is not { } gid || !DateOnly.TryParse(dataIso, CultureInfo.InvariantCulture, out var dt))
                return aplicacaoDaRegra;

            // The window is lopsided: five days before the date, two after. Both bounds are
            // yyyy-MM-dd, so BETWEEN compares them as text in date order only if the stored marcos
            // use the same format.
            var de = dt.AddDays(-5).ToString("yyyy-MM-dd");
            var ate = dt.AddDays(2).ToString("yyyy-MM-dd");
            var irmas = _conn.Query<(long id, string marco)>(
                    "SELECT id AS Id, COALESCE(data_vencimento, carencia_ate) AS Marco FROM aplicacao_financeira "
                  + "WHERE grupo_id=@grupo AND ativa=1 AND COALESCE(data_vencimento, carencia_ate) BETWEEN @de AND @ate",
                    new { grupo = gid, de, ate })
                .ToList();
            return irmas.Count == 0
                ? aplicacaoDaRegra
                : irmas.OrderBy(x => Math.Abs(DateOnly.Parse(x.marco, CultureInfo.InvariantCulture).DayNumber - dt.DayNumber))
                       .ThenBy(x => x.id).First().id;
        }
        // Se a consulta falhar, fica a aplicação da regra.
        catch (SqliteException) { return aplicacaoDaRegra; }
    }

    public IReadOnlyList<(string Chave, long AplicacaoId, string AplicacaoNome, int Vezes, string AtualizadoEm)> Listar()
        => _conn.Query<(string, long, string, int, string)>("""
            SELECT r.chave, r.aplicacao_id, a.nome, r.vezes, r.atualizado_em
            FROM regra_vinculo_aplicacao r JOIN aplicacao_financeira a ON a.id = r.aplicacao_id
            ORDER BY r.atualizado_em DESC, r.chave
            """).AsList();

    public int Remover(string chave)
        => _conn.Execute("DELETE FROM regra_vinculo_aplicacao WHERE chave=@chave", new { chave });
}
