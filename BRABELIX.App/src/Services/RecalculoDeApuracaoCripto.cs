using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O retrato da apuração de cripto é um instantâneo: quando uma mudança mexe no cálculo, as
/// apurações gravadas a partir dela são refeitas, o retrato é regravado e o DARF acompanha.
/// </summary>
public sealed class RecalculoDeApuracaoCripto
{
    private readonly SqliteConnection _conn;
    private readonly ApuracaoCriptoService _svc;
    private readonly ApuracaoRepository _apuracoes;
    private readonly DarfRepository _darf;
    private readonly GeradorDeDarf _gerador;

    public RecalculoDeApuracaoCripto(SqliteConnection conn)
    {
        _conn = conn;
        _svc = new ApuracaoCriptoService(conn);
        _apuracoes = new ApuracaoRepository(conn);
        _darf = new DarfRepository(conn);
        _gerador = new GeradorDeDarf(_darf);
    }

    /// <summary>
    /// Recalcula toda apuração de cripto gravada da competência afetada em diante, de todos os
    /// contribuintes, e sincroniza o DARF de cada uma.
    /// Devolve o aviso, ou null quando não há nada para recalcular.
    /// </summary>
    public string? AposMudanca(int anoAfetado, int mesAfetado)
    {
        // Only monthly crypto assessments are read, ordered by year, month and person, so each
        // month is recomputed before the ones after it.
        var recorte = _conn.Query<(long Id, long Ano, long? Mes, long? Pessoa)>(
            "SELECT id, competencia_ano, competencia_mes, pessoa_id FROM apuracao WHERE motor='cripto' AND competencia_mes IS NOT NULL ORDER BY competencia_ano, competencia_mes, pessoa_id")
            .Where(r => r.Ano > anoAfetado || (r.Ano == anoAfetado && r.Mes >= mesAfetado))
            .ToList();
        if (recorte.Count == 0) return null;
        var recalculadas = new List<string>();
        foreach (var r in recorte)
        {
            var mes = _svc.ApurarMes((int)r.Ano, (int)r.Mes!.Value, r.Pessoa);
            // The non-"exterior" tax sum is read from the old snapshot before Recompute overwrites
            // computado_json; moving it below would read the new value.
            double? irrfImpostoDevido = _conn.ExecuteScalar<double?>(
                "SELECT (SELECT COALESCE(SUM(json_extract(e.value,'$.imposto')),0) FROM json_each(a.computado_json,'$.por_custodia') e WHERE json_extract(e.value,'$.custodia') IS NOT 'exterior') FROM apuracao a WHERE a.id=@id", new { id = r.Id });
            _apuracoes.Recompute(r.Id, ApuracaoCriptoService.ComputadoJson(mes));
            // Sincronizar gets the old domestic tax rounded to cents as irrfImpostoDevido, or null
            // when the saved row has no value.
            var codDarfRecalc = _gerador.Sincronizar(M13Codigo.cripto_4600,
                (int)r.Ano, (int)r.Mes.Value, mes.ImpostoDarf4600, r.Pessoa,
                irrfImpostoDevido: irrfImpostoDevido is double dd ? Math.Round((decimal)dd, 2) : null);
            recalculadas.Add($"{r.Mes:D2}/{r.Ano}" + (mes.SemAlienacao ? " (ficou sem alienação — retrato zerado)" : "") + codDarfRecalc);
        }
        return $"Apuração de cripto RECALCULADA: {string.Join(", ", recalculadas)} — o retrato acompanhou a mudança.";
    }
}
