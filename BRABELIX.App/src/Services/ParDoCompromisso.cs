using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Os pares da agenda: duas séries ligadas pelo grupo, ou dois títulos ligados pelo id. O vínculo é gravado nas
/// preferências `agenda.par.*`, sempre nos dois sentidos, e lido de volta para achar o outro lado de cada ocorrência.
/// </summary>
public static class ParDoCompromisso
{
    /// <summary>O rastro do grupo de uma série: "agenda.par.&lt;grupo&gt;" guarda o grupo do OUTRO LADO.</summary>
    public const string PrefixoDaSerie = "agenda.par.";

    /// <summary>
    /// O rastro do par de títulos: "agenda.par.titulo.&lt;id&gt;" guarda o id do OUTRO lançamento; cada lado
    /// guarda o seu.
    /// </summary>
    public const string PrefixoDoTitulo = "agenda.par.titulo.";

    /// <summary>Grava os dois sentidos do par de séries.</summary>
    public static void LigarSeries(SqliteConnection conn, string grupo, string grupoDoPar)
    {
        // Both directions are written so either side finds the other with one lookup; calling it
        // again with the same pair rewrites the same two keys.
        var prefs = new PreferenciaRepository(conn);
        prefs.Definir(PrefixoDaSerie + grupo, grupoDoPar);
        prefs.Definir(PrefixoDaSerie + grupoDoPar, grupo);
    }

    /// <summary>Grava a ligação dos dois lados do par de títulos.</summary>
    public static void LigarTitulos(SqliteConnection conn, long id, long idDoPar)
    {
        var prefs = new PreferenciaRepository(conn);
        // The stored value uses the invariant culture so TituloDoPar can parse it back with
        // NumberStyles.None.
        prefs.Definir(PrefixoDoTitulo + id.ToString(), idDoPar.ToString(CultureInfo.InvariantCulture));
        prefs.Definir(PrefixoDoTitulo + idDoPar.ToString(), id.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>O grupo do outro lado de uma série, ou null se não houver par.</summary>
    public static string? GrupoDoPar(SqliteConnection conn, string grupo)
    {
        // A blank group would produce the bare prefix "agenda.par." as a key, so it is treated as
        // having no pair.
        if (string.IsNullOrWhiteSpace(grupo)) return null;
        var valor = new PreferenciaRepository(conn).Obter(PrefixoDaSerie + grupo);
        return string.IsNullOrEmpty(valor) ? null : valor;
    }

    /// <summary>O id do outro lado de um título, ou null se ele não tiver par.</summary>
    public static long? TituloDoPar(SqliteConnection conn, long id)
    {
        var valor = new PreferenciaRepository(conn).Obter(PrefixoDoTitulo + id.ToString());
        // NumberStyles.None rejects signs, spaces and separators, so only plain digits like "42"
        // count as a pair; anything else reads as no pair.
        return long.TryParse(valor, NumberStyles.None, CultureInfo.InvariantCulture, out var doPar)
            ? doPar
            : null;
    }

    /// <summary>A conta de uma série pelo grupo.</summary>
    public static long? ContaDaSerie(SqliteConnection conn, string grupo)
        => new RecorrenciaRepository(conn).PorGrupo(grupo)?.ContaId;

    /// <summary>O nome da conta, aparado.</summary>
    public static string? NomeDaConta(SqliteConnection conn, long? contaId)
        => contaId is { } id
            ? conn.QuerySingleOrDefault<string>("SELECT nome FROM conta WHERE id=@id", new { id })?.Trim()
            : null;

    /// <summary>
    /// A ocorrência do par na MESMA posição dentro da sequência de cada grupo (ordenada por data e id). Null quando
    /// o grupo não tem par ou o par não tem ocorrência nessa posição.
    /// </summary>
    public static Previsto? OcorrenciaDoParNaMesmaPosicao(SqliteConnection conn, Previsto ocorrencia)
    {
        var par = GrupoDoPar(conn, ocorrencia.Grupo);
        if (par is null) return null;
        var repo = new PrevistoRepository(conn);
        var lista = conn.Query<long>(
            @"SELECT id FROM previsto WHERE grupo=@g ORDER BY data, id",
            new { g = ocorrencia.Grupo }).AsList();
        // The position is an index in the date-then-id order, e.g. the third occurrence (index 2)
        // of one group maps to the third of the paired group.
        var posicao = lista.IndexOf(ocorrencia.Id);
        if (posicao < 0) return null;
        var doPar = conn.Query<long>(
            @"SELECT id FROM previsto WHERE grupo=@g ORDER BY data, id", new { g = par }).AsList();
        // A paired series with fewer occurrences gives no counterpart at later positions instead
        // of throwing.
        return posicao < doPar.Count ? repo.Obter(doPar[posicao]) : null;
    }

    /// <summary>
    /// O nome da conta do OUTRO LADO de cada ocorrência que tem par (de série ou de título), com o id da ocorrência
    /// como chave. Quem não tem par não entra; um id guardado que já não existe é tratado como sem par. Se a leitura
    /// da base falhar, o resultado sai vazio.
    /// </summary>
    public static IReadOnlyDictionary<long, string> NomesDoOutroLado(SqliteConnection conn, IEnumerable<Previsto> lista)
    {
        var nomes = new Dictionary<long, string>();
        try
        {
            // One query loads every pair key up front, so the loop below checks pairs in memory
            // instead of querying per occurrence.
            var prefs = conn.Query<(string Chave, string Valor)>(
                "SELECT chave AS Chave, valor AS Valor FROM preferencia WHERE chave LIKE 'agenda.par.%'")
                .ToDictionary(x => x.Chave, x => x.Valor, StringComparer.Ordinal);
            // With no pairs stored, the accounts query is skipped.
            if (prefs.Count == 0) return nomes;
            var contas = conn.Query<(long Id, string Nome)>(
                    "SELECT id AS Id, nome AS Nome FROM conta")
                .ToDictionary(x => x.Id, x => (x.Nome ?? "").Trim());
            // This caches the account for each paired group, so a series with many occurrences
            // calls ContaDaSerie only once per group.
            var porSerie = new Dictionary<string, long?>(StringComparer.Ordinal);
            foreach (var o in lista)
            {
                long? contaId = null;
                // A series key whose value starts with "titulo." is skipped, because title keys
                // share the "agenda.par." prefix and must not be read as group links.
                if (!string.IsNullOrEmpty(o.Grupo)
                    && prefs.TryGetValue(PrefixoDaSerie + o.Grupo, out var doGrupo)
                    && !doGrupo.StartsWith("titulo.", StringComparison.Ordinal))
                {
                    if (!porSerie.TryGetValue(doGrupo, out contaId))
                        porSerie[doGrupo] = contaId = ContaDaSerie(conn, doGrupo);
                }
                else if (prefs.TryGetValue(PrefixoDoTitulo + o.Id.ToString(), out var doId)
                         && long.TryParse(doId, out var idDoPar))
                {
                    // A stored id whose row no longer exists gives null here, so that occurrence
                    // is left out, as if it had no pair.
                    contaId = conn.QuerySingleOrDefault<long?>(
                        "SELECT conta_id FROM previsto WHERE id=@idPar", new { idPar = idDoPar });
                }
                // Accounts with an empty trimmed name are left out, so every value in the result
                // is non-empty.
                if (contaId is { } id && contas.TryGetValue(id, out var nome) && nome.Length > 0)
                    nomes[o.Id] = nome;
            }
        }
        catch (SqliteException)
        {
            // Entries already added are discarded, so the result is never partly filled after a
            // failure.
            nomes.Clear();
        }
        return nomes;
    }

    /// <summary>
    /// O nome da pessoa titular de cada conta, com o id da conta como chave. Contas sem nome de titular ficam de
    /// fora; se a leitura falhar, o resultado sai vazio.
    /// </summary>
    public static IReadOnlyDictionary<long, string> PessoaDeCadaConta(SqliteConnection conn)
    {
        try
        {
            return conn.Query<(long Id, string Nome)>(
                    @"SELECT c.id AS Id, p.nome AS Nome
                        FROM conta c JOIN pessoa p ON p.id = c.pessoa_id")
                .Where(x => !string.IsNullOrWhiteSpace(x.Nome))
                .ToDictionary(x => x.Id, x => x.Nome.Trim());
        }
        catch (SqliteException)
        {
            return new Dictionary<long, string>();
        }
    }

    /// <summary>
    /// O tipo da conta por extenso; qualquer código fora dos conhecidos (e a ausência de tipo) sai como "outra".
    /// </summary>
    public static string TipoDaConta(string? tipo) => tipo switch
    {
        "corrente" => "conta corrente",
        "poupanca" => "poupança",
        "cartao" => "cartão de crédito",
        "corretora" => "corretora",
        "investimento" => "investimento",
        "exterior" => "exterior",
        "dinheiro" => "dinheiro",
        _ => "outra",
    };
}
