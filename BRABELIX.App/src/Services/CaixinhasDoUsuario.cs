using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Um grupo com o que ele soma e quantas aplicações guarda.</summary>
public sealed record ResumoDaCaixinha(long Id, string Nome, int Aplicacoes, decimal Saldo)
{
    /// <summary>O saldo já em moeda, como se mostra na tela.</summary>
    public string SaldoFmt => Saldo.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
    public string AplicacoesFmt => Plural.De(Aplicacoes, "aplicação", "aplicações");
}

/// <summary>
/// As caixinhas escolhidas pelo usuário para agrupar aplicações.
///
/// O dinheiro de cada caixinha é o de suas aplicações. A caixinha que outras aplicações da mesma conta
/// já usam é proposta a um clique, nunca imposta.
/// </summary>
public sealed class CaixinhasDoUsuario
{
    private readonly SqliteConnection _conn;
    private readonly string _agoraIso;

    public CaixinhasDoUsuario(SqliteConnection conn, string agoraIso)
    {
        _conn = conn;
        _agoraIso = agoraIso;
    }

    /// <summary>Os grupos já criados, em ordem de nome.</summary>
    public IReadOnlyList<(long Id, string Nome)> Listar()
    {
        // A query failure yields an empty list instead of an exception, so the screen still opens.
        try
        {
            return _conn.Query<(long Id, string Nome)>(
                "SELECT id AS Id, nome AS Nome FROM aplicacao_grupo ORDER BY nome COLLATE NOCASE").ToList();
        }
        catch (SqliteException)
        {
            return Array.Empty<(long, string)>();
        }
    }

    /// <summary>Garante uma caixinha com esse nome, criando-a se preciso. Devolve o id, ou null com nome vazio.</summary>
    public long? Garantir(string nome)
    {
        // A null name is treated as empty, and surrounding spaces never become part of the stored
        // name.
        var nomeLimpo = (nome ?? "").Trim();
        if (nomeLimpo.Length == 0)
        {
            return null;
        }

        // Lookup is case-insensitive, so "Reserva" and "reserva" resolve to the same box instead
        // of creating a second one.
        var existente = _conn.ExecuteScalar<long?>(
            "SELECT id FROM aplicacao_grupo WHERE nome = @n COLLATE NOCASE", new { n = nomeLimpo });
        if (existente != null)
        {
            return existente;
        }

        _conn.Execute("INSERT INTO aplicacao_grupo(nome, criado_em) VALUES(@n, @agora)",
            new { n = nomeLimpo, agora = _agoraIso });
        // The id is read back by the same case-insensitive name rather than from the insert.
        return _conn.ExecuteScalar<long>("SELECT id FROM aplicacao_grupo WHERE nome = @n COLLATE NOCASE",
            new { n = nomeLimpo });
    }

    /// <summary>Põe a aplicação num grupo — ou a tira de todos, com null.</summary>
    public void Definir(long aplicacaoId, long? grupoId)
    {
        // Passing null writes NULL to grupo_id, removing the investment from every box.
        _conn.Execute("UPDATE aplicacao_financeira SET grupo_id=@grupoId WHERE id=@aplicacaoId",
            new { grupoId, aplicacaoId });
    }

    /// <summary>O nome do grupo onde a aplicação mora, ou null quando não tem.</summary>
    public string? NomeDe(long aplicacaoId)
    {
        try
        {
            return _conn.ExecuteScalar<string?>(
                "SELECT g.nome FROM aplicacao_financeira a JOIN aplicacao_grupo g ON g.id = a.grupo_id WHERE a.id=@aplicacaoId",
                new { aplicacaoId });
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// A caixinha que esta conta já usa para outras aplicações — proposta a um clique, nunca imposta.
    /// Volta, além do nome do grupo, a data da aplicação dele mais próxima desta para situar a escolha.
    /// </summary>
    public (string Nome, string DataAplicacao)? Sugerida(long aplicacaoId)
    {
        try
        {
            // The nearest other investment of the same account that sits in a box wins, by
            // absolute day distance between application dates; on a tie the higher id, presumably
            // the newer row, is chosen.
            var c = _conn.Query<(string Nome, string DataAplicacao)>(
                "SELECT g.nome AS Nome, b.data_aplicacao AS DataAplicacao "
                + "FROM aplicacao_financeira a "
                + "JOIN aplicacao_financeira b ON b.conta_id = a.conta_id AND b.id <> a.id "
                + "JOIN aplicacao_grupo g ON g.id = b.grupo_id "
                + "WHERE a.id = @aplicacaoId AND a.conta_id IS NOT NULL "
                + "ORDER BY abs(julianday(b.data_aplicacao) - julianday(a.data_aplicacao)), b.id DESC LIMIT 1",
                new { aplicacaoId }).ToList();
            return c.Count > 0 ? c[0] : null;
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// O resumo de cada grupo que alguma aplicação ativa usa, e o das caixinhas ligadas a uma conta que
    /// ainda não têm aplicação ativa — com zero aplicações e saldo zero. O saldo é a soma da base de cada
    /// aplicação do grupo; as aplicações que são o resto de uma caixinha não entram na contagem.
    ///
    /// <paramref name="ateIso"/> limita a data até a qual o saldo de cada aplicação é apurado.
    /// </summary>
    public IReadOnlyList<ResumoDaCaixinha> Resumo(string? ateIso = null)
    {
        List<(long Grupo, string Nome, long Aplicacao)> linhas;
        try
        {
            // Only active investments contribute rows; a box whose investments are all inactive is
            // left to the no-investment branch.
            linhas = _conn.Query<(long Grupo, string Nome, long Aplicacao)>(
                "SELECT g.id AS Grupo, g.nome AS Nome, a.id AS Aplicacao "
                + "FROM aplicacao_grupo g JOIN aplicacao_financeira a ON a.grupo_id = g.id "
                + "WHERE a.ativa = 1").ToList();
        }
        catch (SqliteException)
        {
            return Array.Empty<ResumoDaCaixinha>();
        }

        var metas = new MetaService(_conn, null);
        // Remainder ids are read only when the box-balance feature reports itself available;
        // otherwise the set stays empty and every active investment in a group is counted.
        var restos = SaldoEItensDaCaixinha.Disponivel(_conn)
            ? _conn.Query<long>("SELECT resto_id FROM aplicacao_grupo WHERE resto_id IS NOT NULL").ToHashSet()
            : new HashSet<long>();

        // Grouping by id and name together yields one summary per box. The count skips remainder
        // investments, but the balance still sums the base of every active member, so a box with
        // two investments, one of them its remainder, shows 1 application with both balances
        // added.
        return linhas.GroupBy(l => (l.Grupo, l.Nome))
            .Select(g => new ResumoDaCaixinha(g.Key.Grupo, g.Key.Nome,
                g.Count(x => !restos.Contains(x.Aplicacao)),
                g.Sum(x => metas.BaseDaAplicacao(x.Aplicacao, ateIso))))
            .Concat(CaixinhasSemAplicacao(linhas.Select(l => l.Grupo).ToHashSet()))
            .OrderBy(r => r.Nome, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>As caixinhas ligadas a uma conta que ainda não têm aplicação ativa, com saldo zero.</summary>
    private IEnumerable<ResumoDaCaixinha> CaixinhasSemAplicacao(HashSet<long> comAplicacao)
    {
        if (!SaldoEItensDaCaixinha.Disponivel(_conn))
        {
            return Array.Empty<ResumoDaCaixinha>();
        }

        return _conn.Query<(long Id, string Nome)>(
            "SELECT id AS Id, nome AS Nome FROM aplicacao_grupo WHERE conta_id IS NOT NULL")
            .Where(g => !comAplicacao.Contains(g.Id))
            .Select(g => new ResumoDaCaixinha(g.Id, g.Nome, 0, 0m))
            .ToList();
    }
}
