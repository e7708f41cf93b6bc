using BRABELIX.Vocabulario;
using BRABELIX.Data.Infra;
using Dapper;
using System;
using System.Collections.Generic;

namespace BRABELIX.Data.Services;

/// <summary>
/// Medidas de inflação pessoal para a exibição: a Inflação Pessoal, a
/// Variação do Gasto Total, os gastos das duas pontas e a cesta de pesos
/// que os gera.
/// </summary>
public sealed partial record MedidasDaInflacao(
    decimal? InflacaoPessoal,
    decimal? VariacaoDoGasto,
    // de/para exibidos (valores das duas pontas), e a cesta que os gera.
    decimal GastoNoMesInicial, decimal GastoNoMesFinal,
    IReadOnlyList<PesoDoGrupo> Pesos,
    int MesesDeHistorico, int MesesFaltando, string Motivo,
    DescarteDaCesta? Descarte = null)
{
    /// <summary>Há o número da Inflação Pessoal (a cesta foi medida).</summary>
    public bool TemInflacaoPessoal => InflacaoPessoal is not null;

    /// <summary>
    /// Provisória enquanto há Inflação Pessoal, mas ainda com menos de
    /// 12 meses de histórico.
    /// </summary>
    public bool Provisoria => TemInflacaoPessoal && MesesDeHistorico < 12;

    /// <summary>
    /// Firmeza da cesta, conforme os meses de histórico. Sem número,
    /// não há medida.
    /// </summary>
    public FirmezaDaCesta Firmeza =>
        TemInflacaoPessoal ? InflacaoPessoalService.Firmeza(MesesDeHistorico) : FirmezaDaCesta.SemMedida;
}

/// <summary>
/// Stores the official index change per spending group and month, one row per group and month.
/// </summary>
public sealed class SerieIpcaGrupoRepository
{
    private readonly Microsoft.Data.Sqlite.SqliteConnection _conn;
    private readonly TimedExecutor _timing;
    public SerieIpcaGrupoRepository(Microsoft.Data.Sqlite.SqliteConnection conn, TimedExecutor? timing = null)
    {
        Domain.DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor(null);
    }
    /// <summary>
    /// Rewriting a group and month replaces its change, official weight and source, but keeps the
    /// first creation time.
    /// </summary>
    public void Gravar(string grupo, string competencia, decimal variacao, decimal? pesoOficial, string fonte) => _timing.Run("SerieIpcaGrupo.Gravar", () =>
        _conn.Execute(
            "INSERT INTO serie_ipca_grupo(grupo,competencia,variacao,peso_oficial,fonte,criado_em) "
            + "VALUES(@grupo,@competencia,@variacao,@pesoOficial,@fonte,@agora) "
            + "ON CONFLICT(grupo,competencia) DO UPDATE SET variacao=@variacao, "
            + "peso_oficial=@pesoOficial, fonte=@fonte",
            new { grupo, competencia, variacao, pesoOficial, fonte, agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss") })
    );
    /// <summary>
    /// Both ends are inclusive. Months are compared as text, so they must be written in a form that
    /// sorts like dates. Rows come ordered by month, then group, and the list is empty when nothing
    /// matches.
    /// </summary>
    public IReadOnlyList<VariacaoDoGrupo> Entre(string deComp, string ateComp) => _timing.Run("SerieIpcaGrupo.Entre", () =>
        _conn.Query<VariacaoDoGrupo>(
            "SELECT grupo AS Grupo, competencia AS Competencia, variacao AS Variacao, "
            + "peso_oficial AS PesoOficial, fonte AS Fonte FROM serie_ipca_grupo "
            + "WHERE competencia >= @deComp AND competencia <= @ateComp "
            + "ORDER BY competencia, grupo",
            new { deComp, ateComp }).AsList()
    );
}
