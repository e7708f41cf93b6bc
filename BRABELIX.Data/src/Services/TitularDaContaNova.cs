using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>Quem é o titular quando uma conta nova nasce sem pedir dono.</summary>
public static class TitularDaContaNova
{
    public const string SemPessoaNaBase =
        "Esta conta precisa de um dono: cadastre a pessoa primeiro, em Cadastros › Pessoas e " +
        "dependentes. Sem dono, a conta não entra em nenhuma declaração. Nada foi gravado.";

    /// <summary>A única pessoa ativa da base, ou null se não há exatamente uma. Com
    /// uma só não há o que escolher; com mais, ninguém chuta o dono.</summary>
    public static long? PessoaUnica(SqliteConnection conn)
    {
        var ids = conn.Query<long>(
            "SELECT id FROM pessoa WHERE estado_ciclo='ativa' LIMIT 2").AsList();
        return ids.Count == 1 ? (long?)ids[0] : null;
    }

    public static bool HaPessoas(SqliteConnection conn) =>
        conn.ExecuteScalar<long>("SELECT count(*) FROM pessoa WHERE estado_ciclo='ativa'") > 0;

    /// <summary>O titular escolhido; sem escolha, a única pessoa ativa da base.</summary>
    public static long? Resolver(SqliteConnection conn, long? escolhido) =>
        escolhido ?? PessoaUnica(conn);

    /// <summary>Titular da base: a única pessoa ativa; senão o titular marcado
    /// que não é pessoa jurídica; senão o mais antigo que não é pessoa jurídica.</summary>
    public static long? TitularDaBase(SqliteConnection conn)
    {
        var unico = PessoaUnica(conn);
        if (unico is not null) return unico;
        // Each query returns null when no row matches, so ?? falls through to the oldest active
        // non-juridica person, and the method returns null only when no such person exists.
        return conn.ExecuteScalar<long?>(
            "SELECT id FROM pessoa WHERE estado_ciclo='ativa' AND COALESCE(natureza,'fisica') <> 'juridica' " +
            "AND papel = 'titular' ORDER BY id LIMIT 1")
            ?? conn.ExecuteScalar<long?>(
            "SELECT id FROM pessoa WHERE estado_ciclo='ativa' AND COALESCE(natureza,'fisica') <> 'juridica' " +
            "ORDER BY id LIMIT 1");
    }

    /// <summary>Recusa do criar: pedir a pessoa, ou avisar que não há pessoa.</summary>
    public static string? Recusa(SqliteConnection conn, long? titular, string nomeDaConta)
    {
        // A settled titular means no refusal; a null return lets the creation go ahead.
        if (titular is not null) return null;
        // Active people on record means the caller must choose one; none at all means a person
        // must be registered first.
        return HaPessoas(conn)
            ? $"De quem é a conta «{nomeDaConta}»? Escolha o titular antes de criar: sem titular, " +
              "a conta não entra em nenhuma declaração. Nada foi gravado."
            : SemPessoaNaBase;
    }
}
