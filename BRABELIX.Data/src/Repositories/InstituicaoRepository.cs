using System.Collections.Generic;
using System.Linq;
using Dapper;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Migration.Migrations;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// O cadastro de instituições. Leitura somente.
/// </summary>
public sealed class InstituicaoRepository : RepositorioBase
{
    private const string Cols =
        "id AS Id, ispb AS Ispb, codigo AS Codigo, nome_curto AS NomeCurto, " +
        "nome AS Nome, compe AS Compe, pais AS Pais, origem AS Origem, " +
        "inicio_operacao AS InicioOperacao";

    public InstituicaoRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public Instituicao? Obter(long id) =>
        Timing.Run("Instituicao.Obter", () => Conn.QuerySingleOrDefault<Instituicao>(
            $"SELECT {Cols} FROM instituicao WHERE id=@id", new { id }));

    public Instituicao? PorIspb(string ispb) =>
        Timing.Run("Instituicao.PorIspb", () => Conn.QuerySingleOrDefault<Instituicao>(
            $"SELECT {Cols} FROM instituicao WHERE ispb=@ispb", new { ispb }));

    public IReadOnlyList<Instituicao> Listar() =>
        Timing.Run("Instituicao.Listar", () => Conn.Query<Instituicao>(
            $"SELECT {Cols} FROM instituicao ORDER BY nome_curto").AsList());

    /// <summary>
    /// Busca pelo texto digitado: nome curto, nome por extenso, código ou, com quatro dígitos ou mais,
    /// começo do ISPB. O código exato vem à frente, depois o nome curto que começa pelo texto, depois o resto.
    /// Se o texto é um apelido conhecido, as instituições do apelido vêm primeiro.
    /// </summary>
    public IReadOnlyList<Instituicao> Buscar(string texto, int limite = 20)
    {
        // The key is built once here and every comparison below uses it, so it and the row names
        // pass through the same Normalizar.
        return Timing.Run<IReadOnlyList<Instituicao>>("Instituicao.Buscar", () =>
        {
            var chave = BRABELIX.Data.Migration.Migrations.M090_Instituicoes.Normalizar(texto ?? "");
            // Text that normalizes to nothing returns an empty list without querying the table.
            if (chave.Length == 0) return System.Array.Empty<Instituicao>();

            // The whole table is loaded and filtered in memory, so every rule below costs one pass
            // over all rows.
            var todas = Conn.Query<Instituicao>(
                $"SELECT {Cols} FROM instituicao").AsList();

            // O apelido vale antes do resto; os códigos saem na ordem em que estão no dicionário, e
            // depois vêm as instituições com palavra que começa pelo texto.
            if (Apelidos.TryGetValue(chave.ToUpperInvariant(), out var codigos))
            {
                // Leading zeros are stripped before comparing, so a stored code "001" matches the
                // alias entry "1". Order follows the array: "NU" lists 260 before 140.
                var dosApelidos = todas
                    .Where(i => i.Codigo != null && codigos!.Contains(i.Codigo.TrimStart('0')))
                    .OrderBy(i => System.Array.IndexOf(codigos!, i.Codigo!.TrimStart('0')))
                    .ToList();

                // Outside the alias list, only a word prefix counts here, not any substring.
                var resto = todas
                    .Where(i => !dosApelidos.Contains(i)
                                && (PalavraComecaCom(i.NomeCurto, chave) || PalavraComecaCom(i.Nome, chave)))
                    .OrderBy(i => i.NomeCurto);

                // The limit covers both groups together, so alias entries take slots first.
                return dosApelidos.Concat(resto).Take(limite).ToList();
            }

            // Without an alias, any substring of either name matches, and so does the code without
            // its leading zeros.
            return todas
                .Where(i => BRABELIX.Data.Migration.Migrations.M090_Instituicoes.Normalizar(i.NomeCurto).Contains(chave)
                            || BRABELIX.Data.Migration.Migrations.M090_Instituicoes.Normalizar(i.Nome).Contains(chave)
                            || (i.Codigo != null && i.Codigo.TrimStart('0') == chave.TrimStart('0'))
                            || (chave.Length >= 4 && chave.All(char.IsAsciiDigit)
                                && (i.Ispb ?? "").TrimStart('0').StartsWith(chave.TrimStart('0'), System.StringComparison.Ordinal)))
                .OrderBy(i => i.Codigo != null && i.Codigo.TrimStart('0') == chave.TrimStart('0') ? 0
                             : BRABELIX.Data.Migration.Migrations.M090_Instituicoes.Normalizar(i.NomeCurto).StartsWith(chave) ? 1 : 2)
                .ThenBy(i => i.NomeCurto)
                .Take(limite)
                .ToList();
        });
    }

    /// <summary>
    /// O que cada apelido quer dizer: os códigos das instituições a que ele se refere, na ordem de preferência.
    /// </summary>
    private static readonly Dictionary<string, string[]> Apelidos = new(System.StringComparer.Ordinal)
    {
        ["NUBANK"]      = new[] { "260" },
        ["NU"]          = new[] { "260", "140" },
        ["NUCONTA"]     = new[] { "260" },
        ["NUINVEST"]    = new[] { "140" },
        ["NU INVEST"]   = new[] { "140" },
        ["EASYNVEST"]   = new[] { "140" },
        ["RICO"]        = new[] { "102" },
        ["CLEAR"]       = new[] { "102" },
        ["XP"]          = new[] { "102" },
        ["CEF"]         = new[] { "104" },
        ["CAIXA"]       = new[] { "104" },
        ["BB"]          = new[] { "1" },
        ["ITAU"]        = new[] { "341" },
        ["BTG"]         = new[] { "208" },
        ["C6"]          = new[] { "336" },
        ["INTER"]       = new[] { "77" },
        ["MERCADO PAGO"]= new[] { "323" },
        ["SANTANDER"]   = new[] { "33" },
        ["BRADESCO"]    = new[] { "237" },
    };

    /// <summary>
    /// Palavra que começa pelo que foi digitado: "NUB" acha "Nubank", "inv" acha "Invest".
    /// </summary>
    private static bool PalavraComecaCom(string nome, string chave)
    {
        var palavras = BRABELIX.Data.Migration.Migrations.M090_Instituicoes.Normalizar(nome)
            .Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        // Case is ignored here, whatever Normalizar leaves.
        return System.Array.Exists(palavras, p => p.StartsWith(chave, System.StringComparison.OrdinalIgnoreCase));
    }
}
