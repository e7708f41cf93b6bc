// O que a instituição agenda vira compromisso na Agenda e some quando pago.
//
// Cada agendamento que a instituição manda é guardado inteiro (idExterno, valor com a direção, descrição) num previsto da
// conta, e por ele o compromisso nasce, corrige e some: quando some no banco, baixa no lançamento que casar com ele; sem
// lançamento nenhum e com a data já passada, sai da Agenda.
//
// Marca do espelho em previsto.grupo: "of-agendado:"+idExterno.
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Motores.Monitoramento;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

public sealed class AgendadosDoOpenFinance
{
    public sealed record Resultado(int Novos, int Atualizados, int Baixados, int Cancelados)
    {
        // "3 agendamentos da instituição viraram compromissos na Agenda"
        public string? Frase => (Novos + Atualizados + Baixados + Cancelados) == 0 ? null
            : string.Join(", ", new[]
            {
                Novos > 0 ? Plural.De(Novos, "agendamento da instituição virou compromisso na Agenda", "agendamentos da instituição viraram compromissos na Agenda") : null,
                Atualizados > 0 ? Plural.De(Atualizados, "compromisso agendado mudou", "compromissos agendados mudaram") + " com a instituição" : null,
                Baixados > 0 ? Plural.De(Baixados, "agendado foi pago e baixou", "agendados foram pagos e baixaram") : null,
                Cancelados > 0 ? Plural.De(Cancelados, "agendamento cancelado saiu", "agendamentos cancelados saíram") + " da Agenda" : null
            }.Where(s => s != null));
    }

    /// <summary>
    /// Every mirror's grupo starts with this prefix, and the sync query finds mirrors by it with
    /// LIKE prefix%.
    /// </summary>
    public const string Prefixo = "of-agendado:";
    // Quantos dias em volta da data do agendado um lançamento de valor exato na mesma conta ainda casa com ele.
    private const int FolgaDaLiquidacaoDias = 5;

    private readonly SqliteConnection _conn;
    private readonly string _hojeIso;

    public AgendadosDoOpenFinance(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _hojeIso = hojeIso;
    }

    /// <summary>Põe no compromisso na Agenda o que a instituição agendou pra essa conta: novo, mudado, pago e baixado, cancelado.</summary>
    public Resultado Sincronizar(long contaId, IReadOnlyCollection<AgendadoDaInstituicao> agendados)
    {
        var novos = 0; var atualizados = 0; var baixados = 0; var cancelados = 0;
        // Duplicate external ids in one batch collapse to their first occurrence.
        var porId = agendados.GroupBy(a => a.IdExterno).ToDictionary(g => g.Key, g => g.First());
        var espelhos = _conn.Query<(long Id, string Grupo, string Data, string Valor, string? Descricao, long? Baixado)>(
            "SELECT id AS Id, grupo AS Grupo, data AS Data, valor AS Valor, descricao AS Descricao, baixado_lancamento_id AS Baixado "
            + "FROM previsto WHERE conta_id=@contaId AND grupo LIKE @prefixo", new { contaId, prefixo = Prefixo + "%" }).ToList();
        // This holds the external ids already mirrored, taken as the part of grupo after the
        // prefix and compared ordinally.
        var jaTem = espelhos.Select(e => e.Grupo[Prefixo.Length..]).ToHashSet(System.StringComparer.Ordinal);

        foreach (var a in porId.Values)
        {
            // The value is kept as invariant-culture text, and that text is what gets compared
            // with the stored value. Its sign sets the type: negative means pagar, anything else
            // means receber.
            var valor = a.Valor.ToString(CultureInfo.InvariantCulture);
            if (!jaTem.Contains(a.IdExterno))
            {
                // If the institution still lists an item that already exists as a ledger entry, no
                // mirror is created for it.
                if (LancamentoDe(contaId, a.IdExterno) is not null) continue; // já é lançamento confirmado
                _conn.Execute("INSERT INTO previsto(tipo, conta_id, data, valor, descricao, grupo, criado_em) VALUES(@tipo, @contaId, @data, @valor, @descricao, @grupo, @agora)",
                    new { tipo = a.Valor < 0 ? "pagar" : "receber", contaId, data = a.Data, valor, descricao = a.Descricao, grupo = Prefixo + a.IdExterno, agora = _hojeIso });
                novos++;
                continue;
            }
            // This lookup always finds a row, because jaTem was built from these same mirrors.
            var atual = espelhos.First(x => x.Grupo == Prefixo + a.IdExterno);
            // Once settled, a mirror is frozen even if the institution keeps sending different
            // data for it.
            if (atual.Baixado is not null) continue; // já virou dinheiro: data, valor e descrição não voltam
            // A null stored description counts as empty text, so it equals an empty description
            // and does not trigger an update.
            if (atual.Data == a.Data && atual.Valor == valor && (atual.Descricao ?? "") == a.Descricao) continue; // nada mudou
            _conn.Execute("UPDATE previsto SET data=@data, valor=@valor, descricao=@descricao, tipo=@tipo WHERE id=@id",
                new { data = a.Data, valor, descricao = a.Descricao, tipo = a.Valor < 0 ? "pagar" : "receber", id = atual.Id });
            atualizados++;
        }

        // o espelho que a instituição não manda mais: ou virou o lançamento dele (pago) ou o agendamento foi cancelado — e o que já passou e nunca baixou não é mais nada
        foreach (var e in espelhos.Where(x => x.Baixado is null && !porId.ContainsKey(x.Grupo[Prefixo.Length..])))
        {
            var idExterno = e.Grupo[Prefixo.Length..];
            // A mirror is matched first by external id or alias. Failing that, it is matched by
            // exact value within the slack window. The value match skips ledger entries that
            // already settled some previsto, so one payment never settles two mirrors.
            var lanc = LancamentoDe(contaId, idExterno) ?? LancamentoPeloValor(contaId, e.Data, e.Valor);
            if (lanc is { } lid)
            {
                _conn.Execute("UPDATE previsto SET baixado_lancamento_id=@lid WHERE id=@id", new { lid, id = e.Id });
                baixados++;
            }
            else if (string.CompareOrdinal(e.Data, _hojeIso) < 0)
            {
                // The filter on baixado_lancamento_id repeats the check, so this delete only ever
                // removes a mirror that was never settled. It runs only when no ledger entry
                // matched and the date is strictly before today. A mirror dated today or later
                // stays until a later sync.
                _conn.Execute("DELETE FROM previsto WHERE id=@id AND baixado_lancamento_id IS NULL", new { id = e.Id });
                cancelados++;
            }
        }

        return new Resultado(novos, atualizados, baixados, cancelados);
    }

    /// <summary>O lançamento da conta com esse id externo, direto ou por um apelido dele.</summary>
    private long? LancamentoDe(long contaId, string idExterno) =>
        _conn.QueryFirstOrDefault<long?>("SELECT id FROM lancamento WHERE conta_id=@contaId AND " + DataCalendario.SqlLente("data")
            + " AND (id_externo=@idExterno OR id IN (SELECT lancamento_id FROM lancamento_id_externo_apelido WHERE id_externo=@idExterno)) ORDER BY id LIMIT 1",
            new { contaId, idExterno });

    /// <summary>O lançamento da conta com o valor exato e a data dentro da folga, que ainda não baixou nenhum previsto — o mais perto da data primeiro.</summary>
    private long? LancamentoPeloValor(long contaId, string data, string valor)
    {
        // If the date is not yyyy-MM-dd, no value match is tried, and the mirror can then only be
        // deleted or left alone.
        if (!System.DateTime.TryParseExact(data, "yyyy-MM-dd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return null;
        // Among the candidates, the entry closest to the scheduled date wins, and ties go to the
        // lowest id. With a 5-day slack the window spans 11 calendar days, from date−5 to date+5
        // inclusive.
        return _conn.QueryFirstOrDefault<long?>(
            "SELECT l.id FROM lancamento l WHERE l.conta_id=@contaId AND " + DataCalendario.SqlLente("l.data") + " AND l.data BETWEEN @de AND @ate "
            + "AND CAST(l.valor AS REAL) = CAST(@valor AS REAL) "
            + "AND NOT EXISTS (SELECT 1 FROM previsto p WHERE p.baixado_lancamento_id = l.id) "
            + "ORDER BY abs(julianday(l.data) - julianday(@data)), l.id LIMIT 1",
            new
            {
                contaId,
                de = d.AddDays(-FolgaDaLiquidacaoDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ate = d.AddDays(FolgaDaLiquidacaoDias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                valor,
                data
            });
    }
}
