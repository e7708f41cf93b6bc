using System.Globalization;
using BRABELIX.Contracts;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Ponte entre as asas da carteira do exterior (o corte, as séries já
/// calculadas, o custo) e o veredito dos motores, usado pela tela do exterior
/// e pela conta consolidada.
/// </summary>
public static class ExteriorNaCarteira
{
    /// <param name="dataCotacao">
    /// A data em que a cotação é procurada, o fim do desenho quando há um.
    /// Omitida, é o próprio corte. O desenho pede esta data para que as duas
    /// telas contem a mesma posição; os relatórios do exterior a
    /// omitem, porque gravam o que valia até o corte, não o que vale hoje.
    /// </param>
    public static IReadOnlyList<LinhaExteriorCarteira> Linhas(
        SqliteConnection conn, string corteIso, long? pessoaId = null,
        string? dataCotacao = null)
    {
        // One pass per active holding that has a ticker; when pessoaId is null, every person's
        // holdings are listed.
        var eventos = new EventoExteriorRepository(conn);
        var posicao = new PosicaoEuaService(conn);
        var linhas = new List<LinhaExteriorCarteira>();

        foreach (var app in new AplicacaoExteriorRepository(conn).Listar()
                     .Where(a => a.Ativa && !string.IsNullOrWhiteSpace(a.Ticker)
                                 && (pessoaId is null || a.PessoaId == pessoaId)))
        {
            // The ticker is trimmed and upper-cased so that the quote key and the ordinal sort
            // both see one spelling, e.g. " aapl" becomes "AAPL".
            var ticker = app.Ticker!.Trim().ToUpperInvariant();

            // 1. A quantidade, o que sobrou. Os eventos são o que movimenta a
            //    conta, e o saldo do próprio registro pode ter sido escrito à
            //    mão e estar fora da conta. Sem eventos, a quantidade fica a do
            //    registro, para os papéis que só receberam o saldo inicial.
            var movimentos = eventos.PorAplicacao(app.Id)
                .Where(e => e.Tipo is "aporte" or "alienacao"
                            && string.CompareOrdinal(e.Data, corteIso) <= 0)
                .Select(e => new MovimentoExterior(
                    e.Tipo, e.Data,
                    decimal.TryParse(e.Quantidade, NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var q) ? q : 0m,
                    e.ValorBrl))
                .ToList();

            // A quantity that does not parse counts as zero, so a bad event shrinks the position
            // instead of failing the whole list.
            decimal quantidade;
            // Os mesmos movimentos, dados em dólar: é o que diz quanto um
            // fundo de BDRs se moveu, tirada a parte do câmbio.
            decimal? custoMoeda = null;
            string? falta = null;
            decimal? custo;
            // The cost is known only when events exist; a holding with just a starting balance
            // keeps cost null and is counted in SemCusto.
            if (movimentos.Count > 0)
            {
                try
                {
                    var pos = ExteriorCustoMotor.Posicao(movimentos);
                    quantidade = pos.Quantidade;
                    custo = pos.CustoBrl;
                }
                catch (ArgumentException ex)
                {
                    // Não fecha: a quantidade viria errada e o custo em cima
                    // dela seria lixo. Melhor sair em branco e dizer por quê.
                    quantidade = 0m;
                    custo = null;
                    falta = "a posição não fecha: " + ex.Message;
                }

                // The dollar cost is worked out only when the real-based position closed, so a
                // line never has a dollar cost without a real cost.
                if (falta is null)
                {
                    // Cada dólar aplicado soma os reais em que caiu, e o saque
                    // tira os reais de um dólar que não existe mais: o custo em
                    // dólar é o que sobra, sem mudar uma casa na hora da venda.
                    // É a mesma conta, parcela por parcela.
                    var emMoeda = eventos.PorAplicacao(app.Id)
                        .Where(e => e.Tipo is "aporte" or "alienacao"
                                    && string.CompareOrdinal(e.Data, corteIso) <= 0)
                        .Select(e => new MovimentoExterior(
                            e.Tipo, e.Data,
                            decimal.TryParse(e.Quantidade, NumberStyles.Number,
                                CultureInfo.InvariantCulture, out var q) ? q : 0m,
                            e.ValorMoeda))
                        .ToList();
                    // The events are read again with ValorMoeda in place of ValorBrl; the filter
                    // and the quantities must stay identical to the first pass, or the two costs
                    // describe different positions.
                    try
                    {
                        custoMoeda = ExteriorCustoMotor.Posicao(emMoeda).CustoBrl;
                    }
                    catch (ArgumentException)
                    {
                        // O mesmo em reais fechou; se em dólar não fechar (moeda
                        // nova, o crédito ainda nem lembrado), o custo em dólar
                        // some da linha em vez de travar o relatório.
                        custoMoeda = null;
                    }
                }
            }
            else
            {
                // With no events, quantidade comes from the holding's own balance, and the cutoff
                // does not filter it.
                quantidade = decimal.TryParse(app.Quantidade, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var qSaldo) ? qSaldo : 0m;
                custo = null;
            }

            // Posição zerada: sai do relatório, com a cotação como for.
            if (quantidade <= 0m && falta is null) continue;

            // 2. A cotação do papel: um preço NO DIA do corte, não o mais
            //    recente do banco. Se o corte é 2024 e a cotação
            //    de 2024 ainda não foi puxada, falta fica preenchido. Nunca se
            //    cobre o buraco com o preço de um ano à frente.
            var papel = posicao.CotacaoAte(ChaveDeCotacao.Eua(ticker),
                dataCotacao ?? corteIso);

            // 3. O PTAX de venda da mesma data: o dólar de papel se converte
            //    pelo câmbio do dia.
            var dolar = posicao.CotacaoAte(app.Moeda, dataCotacao ?? corteIso);

            // Only the first gap is reported: a missing ticker quote hides a missing PTAX, and an
            // earlier "does not close" message hides both.
            if (falta is null && papel is null)
                falta = "sem cotação de " + ticker + ": clique em Atualizar cotações";
            else if (falta is null && dolar is null)
                falta = "sem PTAX de venda (" + app.Moeda + "): clique em Atualizar cotações";

            linhas.Add(new LinhaExteriorCarteira(
                app.Id, ticker, app.Nome, app.Moeda, quantidade, custo, papel, dolar, falta,
                custoMoeda));
        }

        // Ordinal sort so the order does not depend on the machine's culture.
        return linhas.OrderBy(l => l.Ticker, StringComparer.Ordinal).ToList();
    }

    /// <summary>O total de uma tela do exterior: o que somou e o que ficou em branco.</summary>
    public static TotalDoExterior Total(IReadOnlyList<LinhaExteriorCarteira> linhas) => new(
        Custo: linhas.Sum(l => l.CustoBrl ?? 0m),
        Mercado: linhas.Sum(l => l.MercadoBrl ?? 0m),
        Resultado: linhas.Where(l => l.MercadoBrl != null).Sum(l => l.ResultadoBrl!.Value),
        SemValor: linhas.Count(l => l.MercadoBrl is null && l.Quantidade != 0m),
        Linhas: linhas.Count,
        MercadoMoeda: linhas.Select(l => l.Moeda).Distinct().Count() == 1
            ? linhas.Sum(l => l.MercadoMoeda ?? 0m) : null,
        Moeda: linhas.Select(l => l.Moeda).Distinct().Count() == 1
            ? linhas.First().Moeda : null,
        SemCusto: linhas.Count(l => l.MercadoBrl.HasValue && l.CustoBrl is null),
        ResultadoMoeda: linhas.Select(l => l.Moeda).Distinct().Count() == 1
                        && linhas.Where(l => l.Quantidade != 0m)
                            .All(l => l.MercadoBrl == null || l.ResultadoMoeda != null)
                        && linhas.Any(l => l.Quantidade != 0m)
            ? linhas.Where(l => l.Quantidade != 0m && l.MercadoBrl != null).Sum(l => l.ResultadoMoeda!.Value)
            : null);

    /// <summary>
    /// A posição consolidada: a B3 com o exterior posto em reais.
    /// "O patrimônio é um só; o dinheiro não sabe de onde veio."
    /// </summary>
    /// <remarks>
    /// Portada do consolidado do Python: o que não fecha sai em
    /// branco, não disfarçado.
    /// </remarks>
    public static (decimal Custo, decimal? Mercado, decimal? Resultado) Consolidado(
        BRABELIX.Data.Services.TotalDaCarteira? b3, TotalDoExterior ext)
    {
        // Cost always adds up what exists; only market value and result can go blank.
        var custo = (b3?.Custo ?? 0m) + ext.Custo;
        // Sem a B3 e sem nenhum valor do exterior, não há mercado a somar.
        var semNada = b3 is null && ext.SemValor == ext.Linhas;
        // Any gap reported by EmBranco blanks market and result, so the total never shows a
        // partial sum as if it were whole.
        if (EmBranco(b3, ext) is not null)
            return (custo, null, null);

        // With an empty foreign side, SemValor equals Linhas at zero, so semNada is true only when
        // B3 is also absent.
        var extEmBranco = ext.Linhas > 0 && ext.SemValor > 0;
        var soma = !(semNada || extEmBranco);
        return (custo,
            soma && (b3 is null || b3.Mercado.HasValue)
                ? (b3?.Mercado ?? 0m) + ext.Mercado : null,
            soma && (b3 is null || b3.Resultado.HasValue)
                ? (b3?.Resultado ?? 0m) + ext.Resultado : null);
    }

    /// <summary>O que ficou em branco, para dizer na tela; null se nada.</summary>
    public static string? EmBranco(BRABELIX.Data.Services.TotalDaCarteira? b3, TotalDoExterior ext)
    {
        var faltas = new List<string>();
        // A partial B3 total and foreign rows without value are reported separately, so the screen
        // can say which side is incomplete.
        if (b3 is { Parcial: true })
            faltas.Add(Plural.De(b3.SemCotacao, "ativo da B3", "ativos da B3") + " sem cotação");
        // O que fica em branco não entra na soma, então titular o total com
        // ele omitido é o mesmo erro do consolidado antigo.
        if (ext.Linhas > 0 && ext.SemValor > 0)
            faltas.Add(Plural.De(ext.SemValor, "ativo do exterior", "ativos do exterior")
                       + " sem cotação ou sem PTAX");
        // Rows with no cost also blank the consolidated market value and result, even though cost
        // itself still adds up.
        if (ext.SemCusto > 0)
            faltas.Add(Plural.De(ext.SemCusto, "ativo do exterior", "ativos do exterior")
                       + " sem custo (as compras ainda não registradas)");
        return faltas.Count == 0 ? null : string.Join("; ", faltas);
    }

    /// <summary>O subtítulo do card do consolidado.</summary>
    public static string? Detalhe(BRABELIX.Data.Services.TotalDaCarteira? b3, TotalDoExterior ext)
    {
        // This shares EmBranco with Consolidado, so the subtitle and the blanked values always
        // agree.
        var emBranco = EmBranco(b3, ext);
        if (emBranco is null)
            return ext.Linhas > 0 ? "B3 e exterior, pela última cotação conhecida" : "pela última cotação conhecida";
        return (ext.Linhas > 0 ? "B3 e exterior; " : "")
               + "valor de mercado e resultado em branco: " + emBranco
               + " (o custo soma o que tem custo; clique em Atualizar cotações)";
    }
}

/// <summary>O total de uma tela do exterior.</summary>
/// <remarks>
/// O custo, o mercado e o resultado somam em reais; quando todas as linhas
/// estão na mesma moeda, o mercado e o resultado vêm também nela.
/// </remarks>
/// <param name="SemCusto">Ativos com valor de mercado mas sem custo calculado (compra ainda não registrada).</param>
/// <param name="ResultadoMoeda">Resultado na moeda das linhas, quando todas estão na mesma moeda.</param>
public sealed record TotalDoExterior(
    decimal Custo, decimal Mercado, decimal Resultado,
    int SemValor, int Linhas,
    decimal? MercadoMoeda = null, string? Moeda = null,
    int SemCusto = 0,
    decimal? ResultadoMoeda = null);
