using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

public sealed record VariacaoDoIndice(string Indice, string Competencia, decimal Variacao, string Fonte);

public sealed record AlvoDaMeta(decimal Nominal, decimal? Corrigido, string Indice, int MesesAplicados, int MesesFaltando, string? Pedido = null, string? MotivoDaSubstituicao = null)
{
    public bool IndiceSubstituido => Pedido != null && Indice != null && Pedido != Indice;
    public bool CorrecaoIndisponivel => Corrigido == null && Indice != null && Indice != "nenhum";
    public bool PediuCorrecao => Indice != null && Indice != "nenhum";
    /// <summary>
    /// When the correction is unavailable, the nominal target is used.
    /// </summary>
    public decimal Vigente => Corrigido ?? Nominal;
}

public sealed class SerieIndiceRepository
{
    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;

    public SerieIndiceRepository(SqliteConnection conn, TimedExecutor? timing = null)
    {
        Domain.DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor();
    }

    public void Gravar(string indice, string competencia, decimal variacao, string fonte)
        => _timing.Run("SerieIndice.Gravar", () => _conn.Execute(
            "INSERT INTO serie_indice(indice,competencia,variacao,fonte,criado_em) " +
            "VALUES(@indice,@competencia,@variacao,@fonte,@agora) " +
            "ON CONFLICT(indice,competencia) DO UPDATE SET variacao=@variacao, fonte=@fonte",
            new { indice, competencia, variacao, fonte, agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss") }));

    /// Os índices de um intervalo de competências, em ordem.
    public IReadOnlyList<VariacaoDoIndice> Entre(string indice, string deComp, string ateComp)
        => _timing.Run("SerieIndice.Entre", () => _conn.Query<VariacaoDoIndice>(
            "SELECT indice AS Indice, competencia AS Competencia, variacao AS Variacao, fonte AS Fonte FROM serie_indice " +
            "WHERE indice=@indice AND competencia >= @deComp AND competencia <= @ateComp ORDER BY competencia",
            new { indice, deComp, ateComp }).AsList());
}

/// Uma meta nominal corrigida pelos índices oficiais, sem alterar o `Alvo`
/// original em nenhum momento.
public sealed class CorrecaoDoAlvoService
{
    private readonly TimedExecutor _timing;
    private readonly SerieIndiceRepository _serie;
    private readonly InflacaoPessoalService _pessoal;

    public CorrecaoDoAlvoService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        _timing = timing ?? new TimedExecutor();
        _serie = new SerieIndiceRepository(conn, _timing);
        _pessoal = new InflacaoPessoalService(conn, _timing);
    }

    public static string Competencia(string dataIso) => dataIso[..7];

    public static string Proxima(string competencia)
    {
        int ano = int.Parse(competencia[..4]);
        int mes = int.Parse(competencia.Substring(5, 2));
        return mes == 12 ? $"{ano + 1:D4}-01" : $"{ano:D4}-{mes + 1:D2}";
    }

    /// O alvo vigente da meta, calculado na hora. `Corrigido == null` (e `CorrecaoIndisponivel`
    /// `true`) quando faltam meses de série — indisponível, nunca um número parcial.
    public AlvoDaMeta Alvo(Meta meta, string hojeIso) => _timing.Run("Meta.AlvoCorrigido", () =>
    {
        string Anterior(string competencia)
        {
            int ano = int.Parse(competencia[..4]);
            int mes = int.Parse(competencia.Substring(5, 2));
            return mes == 1 ? $"{ano - 1:D4}-12" : $"{ano:D4}-{mes - 1:D2}";
        }

        string indice = meta.IndiceCorrecao;
        // Sem índice escolhido, o alvo vigente é o próprio alvo nominal.
        if (indice == null || indice == "nenhum")
            return new AlvoDaMeta(meta.Alvo, meta.Alvo, indice, 0, 0);

        // O mês em que o sistema recebeu o ALVO — `AlvoEm` quando houve acerto, senão `CriadoEm`.
        // Uma data que não foi armazenada de forma reconhecível é indisponível.
        string hojeRecebido = meta.AlvoEm ?? meta.CriadoEm;
        // Keeps only the yyyy-MM-dd part so a stored timestamp can still be validated as a date.
        if (hojeRecebido.Length >= 10) hojeRecebido = hojeRecebido[..10];
        if (!DataCalendario.EhValida(hojeRecebido) || !DataCalendario.EhValida(hojeIso))
            return new AlvoDaMeta(meta.Alvo, null, indice, 0, 0);

        // The period starts the month after the target was received and ends the month before
        // today's. For example, received 2024-03-15 and today 2024-07-02 give 2024-04 to 2024-06,
        // which is three months.
        string inicio = Proxima(Competencia(hojeRecebido));
        string fim = Anterior(Competencia(hojeIso));
        // No month has closed since the target was received, so the nominal target stands as the
        // corrected one.
        if (string.CompareOrdinal(inicio, fim) > 0)
            return new AlvoDaMeta(meta.Alvo, meta.Alvo, indice, 0, 0, indice);

        // O IPCA cheio automaticamente, quando a inflação pessoal ainda não pode calcular.
        string indiceCorrigido = indice;
        string? motivoDaSubstituicao = null;
        if (indice == "pessoal")
        {
            // Os doze meses encerrados mais recentes, terminando no último mês do período.
            string anteriorDeFim = fim;
            // Going back eleven months from the end gives a twelve-month window that includes the
            // end month. For example, an end of 2024-06 gives 2023-07 to 2024-06.
            string inicioDaJanela = anteriorDeFim;
            for (int meu = 1; meu < 12; meu++) inicioDaJanela = Anterior(inicioDaJanela);

            var (fator, motivo) = _pessoal.FatorDoPeriodo(inicio, fim, inicioDaJanela, anteriorDeFim);
            if (fator != null)
            {
                int meses = 0;
                for (string m = inicio; string.CompareOrdinal(m, fim) <= 0; m = Proxima(m)) meses++;
                // The personal factor is the accumulated variation for the whole period. It is
                // applied once, and the IPCA series is not consulted.
                return new AlvoDaMeta(meta.Alvo, Math.Round(meta.Alvo * (1m + fator.Value), 2, MidpointRounding.AwayFromZero), indice, meses, 0, indice);
            }
            motivoDaSubstituicao = motivo;
            // The requested index stays in indiceCorrigido, so Pedido and Indice differ and
            // IndiceSubstituido becomes true.
            indice = "ipca";
        }

        // Cada mês do período entra de forma exata, nunca por estimativa.
        var variacoes = _serie.Entre(indice, inicio, fim).GroupBy(v => v.Competencia).ToDictionary(g => g.Key, g => g.First().Variacao);
        decimal fator_ = 1m;
        int aplicados = 0, faltam = 0;
        for (string c = inicio; string.CompareOrdinal(c, fim) <= 0; c = Proxima(c))
        {
            // Variations are fractions and compound month by month. For example, 0.01 then 0.02
            // gives 1.0302.
            if (variacoes.TryGetValue(c, out var v)) { fator_ *= 1m + v; aplicados++; }
            else faltam++;
        }
        // When there is no reason, concatenating null leaves a trailing space, which TrimEnd
        // removes.
        string? motivoDoIpca = indiceCorrigido == indice ? null : "Você escolheu sua inflação pessoal, e ela ainda não pôde ser calculada — este alvo está " + ("corrigido pelo IPCA cheio até lá. " + motivoDaSubstituicao).TrimEnd();
        string? fonte = FonteDaSerie.PorQueNaoTemCodigo(indice);

        // Um mês que a fonte ainda não publicou não é interpolado nem corrigido por uma média
        // simples — o alvo fica indisponível.
        if (faltam > 0) return new AlvoDaMeta(meta.Alvo, null, indice, 0, faltam, indiceCorrigido, fonte == null ? motivoDoIpca : motivoDoIpca + fonte);
        return new AlvoDaMeta(meta.Alvo, Math.Round(meta.Alvo * fator_, 2, MidpointRounding.AwayFromZero), indice, aplicados, 0, indiceCorrigido, motivoDoIpca);
    });
}
