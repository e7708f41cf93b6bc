namespace BRABELIX.Data.Services;

using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

/// <summary>LAUDO da fusão de um lançamento de séries (componente 9, P2/P4 — a metade dos índices).</summary>
public sealed record LaudoDaFusaoDeSeries(string Data, int Recebidos, int Novos, int Revisados, int Recusados,
    int ItensGravados = 0, int ItensRecusados = 0)
{
    public static LaudoDaFusaoDeSeries Nada(string data) => new(data, 0, 0, 0, 0);
}

/// <summary>
/// FUSÃO NO CENTRO 8 — <c>/series/indices</c>, a DOCUMENTADA (<c>04</c>): o robô manda a VARIAÇÃO
/// (a leitura é <c>acumule/4</c> em ponto percentual); o laudo do módulo é o espelho do da Focus
/// (entrou/revisou/recusou por linha).
/// </summary>
public sealed class FusaoSerieIndiceService
{
    private readonly SqliteConnection _conn;
    public FusaoSerieIndiceService(SqliteConnection conn) => _conn = conn;

    public static SerieEspelhada Serie => SeriesDoRobo.Por("indices");

    public LaudoDaFusaoDeSeries Fundir(BlocoDeSeries bloco, string agoraIso)
    {
        // An empty block returns all zeros without opening a transaction or stamping the source.
        if (bloco.Vazio) return LaudoDaFusaoDeSeries.Nada(bloco.Data);

        // Um lançamento dos ÍNDICES + os GRUPOS oficiais + a ÁRVORE do IPCA.
        var recebidos = bloco.Indices.Count + bloco.Grupos.Count;
        // recebidos counts only index and group rows. Tree items are tallied apart in
        // itensGravados and itensRecusados.
        var itensGravados = 0;
        var itensRecusados = 0;
        var novos = 0; var revisados = 0; var recusados = 0;
        using var tx = _conn.BeginTransaction();

        // Each check rejects only its own row. Competencia must be yyyy-MM with month 01..12:
        // "2024-03" passes, while "2024-3" and "2024-13" do not. Variacao is parsed with the
        // invariant culture, so "0.45" and "-1.2e-1" pass while "0,45" is rejected.
        foreach (var linha in bloco.Indices)
        {
            // O CONJUNTO FECHADO do tipo de indicador (o 3/context): o que passa o piso de identidade
            // fora da coleta aceita (um indicador NOVO do robô) RECUSA por linha, sem aborto; variação
            // onde a coleta procurou outra coisa (peso, valor diário — lacunas do 4/06 do robô).
            if (!Domain.IndiceDeCorrecao.Coletaveis.Contains(linha.Chave) || !CompetenciaValida(linha.Competencia)
                || !FonteValida(linha.Fonte) || !decimal.TryParse(linha.Variacao, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var variacao))
            {
                recusados++;
                continue;
            }

            // This is checked before the upsert and inside the same transaction, so a pair
            // repeated in the block counts as new once and then as revised.
            var jaHavia = _conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM serie_indice WHERE indice=@i AND competencia=@c",
                new {i = linha.Chave, c = linha.Competencia}, transaction: tx) > 0;

            // ESQUEMA em <c>Schema.gs.indicesMensais</c>: chave <c>(indice, competencia)</c>.
            _conn.Execute(
                @"INSERT INTO serie_indice(indice,competencia,variacao,fonte,criado_em) VALUES(@i,@c,@v,@f,@agora) ON CONFLICT(indice,competencia) DO UPDATE SET variacao=@v, fonte=@f",
                new {i = linha.Chave, c = linha.Competencia, v = variacao, f = linha.Fonte, agora = agoraIso}, transaction: tx);

            if (jaHavia) revisados++; else novos++;
        }

        // Os GRUPOS oficiais do IPCA (o dictionary completo do 3/context) com o PESO oficial
        // (nível 1; 2019-06→ do bloco <c>weights</c> — a âncora da ponderação).
        foreach (var linha in bloco.Grupos)
        {
            if (!Domain.GrupoDoIpca.Todos.Contains(linha.Chave) || !CompetenciaValida(linha.Competencia)
                || !FonteValida(linha.Fonte) || !decimal.TryParse(linha.Variacao, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var variacao))
            {
                recusados++;
                continue;
            }

            // A missing or unparseable weight does not reject the row. It is written as NULL, and
            // on conflict it replaces any weight already stored.
            decimal? peso = null;
            if (linha.PesoOficial is not null && decimal.TryParse(linha.PesoOficial, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p))
                peso = p;

            var jaHavia = _conn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM serie_ipca_grupo WHERE grupo=@g AND competencia=@c",
                new {g = linha.Chave, c = linha.Competencia}, transaction: tx) > 0;

            // O PESO OFICIAL — coluna no esquema da IPCA (no espelho não havia).
            _conn.Execute(
                @"INSERT INTO serie_ipca_grupo(grupo,competencia,variacao,peso_oficial,fonte,criado_em) VALUES(@g,@c,@v,@p,@f,@agora) ON CONFLICT(grupo,competencia) DO UPDATE SET variacao=@v, peso_oficial=@p, fonte=@f",
                new {g = linha.Chave, c = linha.Competencia, v = variacao, p = peso, f = linha.Fonte, agora = agoraIso}, transaction: tx);

            if (jaHavia) revisados++; else novos++;
        }

        // A ÁRVORE do IPCA (o dictionary completo, 3/context): uma observação por linha,
        // recusada por linha quando o código não tem nível ou grupo.
        var arvore = new ArvoreDoIpcaService(_conn, null);
        // Itens may be null. Tree rows never touch novos, revisados or recusados.
        foreach (var t in bloco.Itens ?? Array.Empty<ItemDoIpcaPublicado>())
        {
            if (SeriesDoRobo.NivelDoCodigoIpca(t.Codigo) is null || SeriesDoRobo.GrupoDoCodigoIpca(t.Codigo) is null
                || string.IsNullOrWhiteSpace(t.Nome)
                || !CompetenciaValida(t.Competencia) || !FonteValida(t.Fonte) || !decimal.TryParse(t.Variacao, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var variacao))
            {
                itensRecusados++;
                continue;
            }

            decimal? peso = null;
            if (t.PesoOficial is not null && decimal.TryParse(t.PesoOficial, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p)) peso = p;

            // This is written through the same transaction, so an exception here leaves it
            // uncommitted and discards the index and group rows as well.
            arvore.Gravar(t.Codigo, t.Nome.Trim(), t.Competencia, variacao, peso, t.Fonte, agoraIso, tx);
            itensGravados++;
        }

        tx.Commit();

        // The stamp needs at least one index or group row written. A block holding only tree items
        // or only rejected rows is still committed but leaves the last-synchronisation date
        // unchanged.
        if (revisados + novos == 0) return new LaudoDaFusaoDeSeries(bloco.Data, recebidos, 0, 0, recusados, itensGravados, itensRecusados);

        // DEPOIS do commit — o carimbo não toma parte no que a fusão GRAVA.
        new SincronizacaoService(_conn).Carimbar(Serie.Serie, bloco.Data, agoraIso);

        return new LaudoDaFusaoDeSeries(bloco.Data, recebidos, novos, revisados, recusados, itensGravados, itensRecusados);
    }

    // A fonte é a origem da observação — a invariante da subida bate (sem fonte, o MOTOR recusa).
    public static bool FonteValida(string fonte) => !string.IsNullOrWhiteSpace(fonte);

    /// <summary>O MESMO <c>CK</c> do 3/context — <c>^\d{4}-\d{2}$</c>, mês 01..12.</summary>
    public static bool CompetenciaValida(string comp) =>
        comp is not null && comp.Length == 7 && comp[4] == '-' && comp[..4].All(char.IsAsciiDigit) && comp[5..].All(char.IsAsciiDigit)
        && int.Parse(comp[5..], System.Globalization.CultureInfo.InvariantCulture) is >= 1 and <= 12;

}
