using System.Globalization;
using System.Text.Json;

using Dapper;

using BRABELIX.Motores;

using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Domain;

/// <summary>
/// "O que rolou de verdade depois de hoje" — o que a institui&#231;&#227;o registra com data depois de hoje,
/// at&#233; o &#250;til que encerra a folga, por conta.
/// </summary>
public static class RealizadoDaInstituicao
{
    /// <summary>
    /// O fim desta folga: o &#250;til que a encerra (o domingo levado pra segunda). Se hoje j&#225; &#233;
    /// &#250;til, a janela dura s&#243; o dia; se &#233; s&#225;bado/domingo/feriado, dura at&#233; ele passar.
    /// </summary>
    public static string FimDaFolga(string hojeIso)
    {
        // Parsing is exact and invariant, and years before 1900 count as invalid, so the string
        // order used later matches date order.
        if (!DateOnly.TryParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly hoje) || hoje.Year < 1900)
        {
            return hojeIso; // borda: data inv&#225;lida = a janela zera
        }

        DateOnly fim = hoje;
        int passos = 0;
        // The counter caps the walk at eleven steps. A run of non-business days longer than that
        // stops on a day that is itself not a business day instead of looping forever.
        while (!CalendarioFiscal.EhDiaUtil(fim) && passos++ < 10)
        {
            fim = fim.AddDays(1); // s&#225;bado/domingo/feriado: a folga vai at&#233; o &#250;til que a encerra
        }
        return fim.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static IReadOnlyList<(long IdLancamento, long ContaId, string Data, decimal Valor)> Linhas(
        SqliteConnection conn, string hojeIso)
    {
        string fim = FimDaFolga(hojeIso);
        // Ordinal comparison is valid because both sides are "yyyy-MM-dd". When today is already a
        // business day, fim equals hojeIso, and an invalid date is returned unchanged, so both
        // yield an empty list before any query runs.
        if (string.CompareOrdinal(fim, hojeIso) <= 0)
        {
            return [];
        }
        DataMapping.Ensure(); // o Dapper l&#234; por construtor: a convers&#227;o antes da leitura
        try
        {
            // D &gt; D0 (estrito) at&#233; @fim, que fecha a folga. A da institui&#231;&#227;o (n&#227;o-cart&#227;o) e a
            // transfer&#234;ncia cuja outra perna &#233; da institui&#231;&#227;o (n&#227;o-cart&#227;o) at&#233; @fim.
            return conn.Query<(long IdLancamento, long ContaId, string Data, decimal Valor)>(
                   "SELECT l.id, l.conta_id, l.data, l.valor FROM lancamento l JOIN conta c ON c.id = l.conta_id "
                   + "WHERE l.data > @hojeIso AND l.data <= @fim AND ("
                   + $"(c.tipo <> 'cartao' AND {SqlDaInstituicao("l")}) "
                   + "OR (l.transferencia_id IS NOT NULL AND EXISTS (SELECT 1 FROM lancamento o JOIN conta oc ON oc.id = o.conta_id "
                   + $"WHERE o.transferencia_id = l.transferencia_id AND o.id <> l.id AND oc.tipo <> 'cartao' AND o.data <= @fim AND {SqlDaInstituicao("o")})))",
                   new { hojeIso, fim })
               .Where(x => DataCalendario.EhValida(x.Data)).ToList();
        }
        catch (SqliteException)
        {
            // A schema error of any kind, not only a missing column, is treated as an empty
            // window.
            return []; // legado sem a coluna — mesma folga vazia
        }
    }

    /// <summary>A gravada pelo lote da institui&#231;&#227;o = OFX (tipo 'ofx') OU Open Finance
    /// (tipo 'open-finance'), ou com apelido de id externo.</summary>
    private static string SqlDaInstituicao(string l) => $"(EXISTS (SELECT 1 FROM origem_import oi_ WHERE oi_.id = {l}.origem_id AND oi_.tipo IN ('ofx','open-finance')) "
                                                         + $"OR EXISTS (SELECT 1 FROM lancamento_id_externo_apelido ap_ WHERE ap_.lancamento_id = {l}.id))";

    public static decimal SomaDaConta(SqliteConnection conn, long contaId, string hojeIso)
    {
        decimal s = 0m;
        // This makes a full pass over Linhas for each call. An account with no qualifying entries
        // sums to 0.
        foreach ((long _, long c, string _, decimal v) in Linhas(conn, hojeIso))
        {
            if (c == contaId)
            {
                s += v;
            }
        }
        return s;
    }

    public static IReadOnlyDictionary<long, decimal> SomaPorConta(SqliteConnection conn, string hojeIso)
    {
        Dictionary<long, decimal> porConta = [];
        foreach ((long _, long c, string _, decimal v) in Linhas(conn, hojeIso))
        {
            // GetValueOrDefault starts a missing account at 0m. Accounts with no entries are
            // absent from the result rather than mapped to zero.
            porConta[c] = porConta.GetValueOrDefault(c) + v;
        }
        return porConta;
    }

    public static string IdsEmJson(SqliteConnection conn, string hojeIso)
        => JsonSerializer.Serialize(Linhas(conn, hojeIso).Select(l => l.IdLancamento).ToList());
}
