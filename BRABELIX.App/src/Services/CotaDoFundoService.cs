using System.Globalization;
using System.Runtime.CompilerServices;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Cota de fundo de investimento: o que a CVM publica (<c>vl_quota</c>), entrando na base como cota <c>snapshot</c>. Dela
/// saem o preço atual, o encaixe do resgate, o rendimento de uma aplicação e a base do imposto.
///
/// <para><b>Uma cota, uma fonte.</b> A fonte é única: o bloco publicado pelo robô. A correspondência é pelo CNPJ, e quem
/// abre e confere o CNPJ é o <see cref="CnpjDoFundo"/>.</para>
///
/// <para><b>Por que a data da cota não é a data da operação:</b> a CVM não publica cota em fim de semana nem em feriado.
/// Pedir a cota de sábado devolve a de sexta. O <c>DataUsada</c> da cota encontrada é essa data <i>de verdade</i>.</para>
/// </summary>
public sealed class CotaDoFundoService
{
    /// <summary>Recuo máximo, em dias corridos, ao procurar a última cota publicada antes de uma data.</summary>
    /// <remarks>
    /// Quatro dias corridos cobrem um fim de semana emendado num feriado prolongado.
    /// </remarks>
    public const int JanelaDeRecuo = 4;
    private const string Provedor = "CVM";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly SqliteConnection _conn;
    private readonly CotacaoLocalRepository _cotacoes;
    private readonly SincronizacaoService _sinc;

    public CotaDoFundoService(SqliteConnection conn)
    {
        _conn = conn;
        _cotacoes = new CotacaoLocalRepository(conn);
        _sinc = new SincronizacaoService(conn);
    }

    private static bool Dia(string iso, out DateOnly d) =>
        DateOnly.TryParseExact(iso, "yyyy-MM-dd", Inv, DateTimeStyles.None, out d);

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", Inv);

    // ------------------------------------------------------------------------------------------------------------------
    // Leitura da cota na base: o caminho pelo qual o sistema toma uma cota de fundo. As cotas chegam à base pelo
    // método `BuscarAsync`.
    // ------------------------------------------------------------------------------------------------------------------

    /// <summary>
    /// Cota de um fundo na data pedida. Se essa data não tem cota publicada, usa a <b>última data anterior</b> que tem,
    /// <i>até <see cref="JanelaDeRecuo"/> dias corridos para trás</i>. Devolve <c>null</c> se não existe cota naquela janela.
    /// </summary>
    /// <remarks>
    /// O <c>DataSolicitada</c> do resultado continua sendo a data pedida; o <c>DataUsada</c> é a data de verdade da cota.
    /// </remarks>
    public CotaEncontrada? UltimaAte(ChaveDeFundo chave, string dataIso)
    {
        if (!Dia(dataIso, out var d)) return null;
        // The offsets 0 through JanelaDeRecuo are inclusive, so five calendar days are checked,
        // the requested one included. An unparseable date returns null without touching the base.
        for (var recuo = 0; recuo <= JanelaDeRecuo; recuo++)
        {
            var data = Iso(d.AddDays(-recuo));
            var c = _cotacoes.Oficial(chave.Ref, data);
            // DataSolicitada stays as the date asked for. DataReal gives the date the stored quote
            // actually has.
            if (c != null) return new CotaEncontrada(c.Valor, CotaEncontrada.DataReal(c, data), dataIso, c.Fonte, c.Provedor);
        }
        return null;
    }

    /// <summary>
    /// A mensagem de "não há cota" <b>com o intervalo real pesquisado</b>: da data pedida até <see cref="JanelaDeRecuo"/>
    /// dias corridos antes dela.
    /// </summary>
    /// <remarks>
    /// Datas por extenso: um ISO nunca aparece na tela.
    /// </remarks>
    public static string SemCotaPara(string dataIso)
    {
        // A menor data em que algo foi procurado: a solicitada menos JanelaDeRecuo dias corridos, o que cobre um fim de
        // semana ou um feriado prolongado.
        var pedido = DataDoDominio.ParaTela(dataIso);
        // If the date does not parse, the range collapses to the requested date alone and no start
        // date is computed.
        var inicio = Dia(dataIso, out var d) ? DataDoDominio.ParaTela(Iso(d.AddDays(-JanelaDeRecuo))) : pedido;
        return $"sem cota para {pedido} (nem entre {inicio} e {pedido}): informe a cota";
    }

    /// <summary>
    /// Todos os fundos pedidos de uma vez: pergunta ao servidor de cotas (o bloco publicado pelo robô), grava o que vale
    /// como cota e devolve o resumo que a tela mostra.
    /// </summary>
    /// <remarks>
    /// <para>O resultado é um <i>resumo</i> (quantas cotas eram novas, quantas foram revisadas, quantas eram iguais e quais
    /// fundos ficaram sem cota), e a <i>tela</i> decide o que mostrar.</para>
    ///
    /// <para><b>O recuo de data acontece aqui também.</b> Se o bloco da data pedida veio vazio, pergunta o bloco dos dias
    /// anteriores (até <see cref="JanelaDeRecuo"/> dias corridos), e grava as cotas com a <i>data verdadeira</i> do
    /// bloco.</para>
    /// </remarks>
    public async Task<LeituraDeCotas> BuscarAsync(ICotaFundoFonte fonte, string dataIso, IReadOnlyCollection<ChaveDeFundo> chaves, string? agoraIso, CancellationToken ct = default)
    {
        // Without a timestamp supplied, the current UTC time in round-trip format is used for
        // every stamp of this read.
        agoraIso ??= DateTimeOffset.UtcNow.ToString("O");
        var todas = chaves.Select(c => c.Ref).Distinct().ToList();

        // O recuo: se nenhum fundo veio na data pedida (sábado/domingo, ou feriado na CVM), pergunta o bloco anterior até
        // JanelaDeRecuo dias corridos para trás. A data que VALE é a do bloco de verdade (bloco.Data).
        BlocoCotasFundo bloco;
        try
        {
            bloco = await fonte.ObterAsync(dataIso, ct);
            // The fallback runs only when the requested block came back empty, was not refused for
            // exceeding the cap, and the date parses. It starts at one day back because day zero
            // was already asked for. A block that is still empty after the loop keeps the one
            // originally returned.
            if (!bloco.Excedeu && (bloco.Itens?.Count ?? 0) == 0 && Dia(dataIso, out var pedido))
                for (var recuo = 1; recuo <= JanelaDeRecuo; recuo++)
                {
                    var anterior = await fonte.ObterAsync(Iso(pedido.AddDays(-recuo)), ct);
                    // A refused block ends the search at once and becomes the result, so an older
                    // day never stands in for a date the server rejected.
                    if (anterior.Excedeu) { bloco = anterior; break; }  // o teto aborta a busca inteira
                    if ((anterior.Itens?.Count ?? 0) > 0) { bloco = anterior; break; }
                }
        }
        catch (Exception ex)
        {
            return new LeituraDeCotas(dataIso, null, false, 0, 0, 0, 0, todas,
                $"Sem conexão com o servidor de cotas de fundos ({ex.GetType().Name}). O que já está na base continua valendo.");
        }

        if (bloco.Excedeu)
            return new LeituraDeCotas(dataIso, bloco.Data, true, bloco.Teto, 0, 0, 0, todas,
                $"O bloco de {DataDoDominio.ParaTela(bloco.Data)} passou do teto de {bloco.Teto.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"))} fundos e o servidor " +
                "recusou o bloco inteiro — não veio meio bloco. As cotas que já estão na base continuam valendo.");
        var itens = bloco.Itens ?? Array.Empty<CotaFundoItem>();

        if (itens.Count == 0)
            return new LeituraDeCotas(dataIso, null, false, bloco.Teto, 0, 0, 0, todas,
                $"O servidor não tem cota de fundo para {DataDoDominio.ParaTela(dataIso)} nem nos {JanelaDeRecuo} dias anteriores — " +
                "o robô ainda não publicou, ou a CVM ainda não divulgou. O que já está na base continua valendo.");

        var porCnpj = new Dictionary<string, CotaFundoItem>(StringComparer.Ordinal);
        var porCnpjSemSubclasse = new Dictionary<string, List<CotaFundoItem>>(StringComparer.Ordinal);
        foreach (var i in itens)
        {
            var cnpj = CnpjDoFundo.Pontuar(i.Cnpj);
            // The key combines CNPJ and subclass. A later item with the same key overwrites an
            // earlier one, so only the last duplicate is used.
            porCnpj[CnpjDoFundo.Chave(cnpj, i.Subclasse)] = i;
            // Every publication is also grouped by its bare CNPJ. This feeds the
            // single-publication fallback below.
            if (!porCnpjSemSubclasse.TryGetValue(cnpj, out var da)) porCnpjSemSubclasse[cnpj] = da = [];
            da.Add(i);
        }

        var gravadas = 0; var corrigidas = 0; var iguais = 0;
        var semCota = new List<string>();
        // Funds are de-duplicated by Ref, so a fund requested twice is written and counted once.
        foreach (var chave in chaves.DistinctBy(c => c.Ref))
        {
            porCnpj.TryGetValue(chave.Ref, out var item);
            string obs = "";
            // Quando a correspondência exata (CNPJ + subclasse) falha e só existe UMA publicação sob aquele CNPJ, a cota é a
            // dela, com a observação de como foi publicada. Havendo mais de uma e nenhuma batendo, o fundo fica SEM COTA.
            if (item == null && porCnpjSemSubclasse.TryGetValue(CnpjDoFundo.Pontuar(chave.Cnpj), out var mesmoFundo) && mesmoFundo.Count == 1)
                (item, obs) = (mesmoFundo[0], mesmoFundo[0].Subclasse.Length == 0
                    ? " · publicada como série sem subclasse"
                    : " · publicada como subclasse " + mesmoFundo[0].Subclasse);
            // Only a positive quote with an optional sign and a decimal point, in invariant
            // culture, is accepted. Thousands separators, exponents, zero or a negative value
            // leave the fund without a quote instead of storing it.
            if (item == null || !decimal.TryParse(item.Cota, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var cota) || cota <= 0)
            {
                semCota.Add(chave.Ref);
                continue;
            }
            var fonte2 = $"{Provedor} · {bloco.Data}{obs}";
            // Everything is stored under bloco.Data, the date of the block actually read, which
            // can be earlier than dataIso after the fallback.
            var existente = _cotacoes.Existente(chave.Ref, bloco.Data, "snapshot");
            if (existente == null) { _cotacoes.Inserir(CotacaoLocal.Nova(chave.Ref, bloco.Data, cota, "snapshot", fonte2, Provedor)); gravadas++; }
            else if (existente.Valor != cota)
            {
                // A cota do dia é uma. Se mudou, o dia já tinha sido lido com outro número: revisa o snapshot daquele dia.
                _cotacoes.RevisarSnapshot(existente.Id, cota, fonte2 + $" (revisada: era {existente.Valor.ToString(Inv)})", Provedor);
                corrigidas++;
            }
            else iguais++;
            // The sync timestamp is set for every fund that had a quote, whether new, revised or
            // equal. Funds without a quote are not stamped.
            _sinc.Carimbar(chave.Ref, bloco.Data, agoraIso);
        }
        // A própria fonte carimbada, quando algum fundo teve cota.
        if (gravadas + corrigidas + iguais > 0) _sinc.Carimbar("SERIE_COTA_FUNDO", bloco.Data, agoraIso);

        return new LeituraDeCotas(dataIso, bloco.Data, false, bloco.Teto, gravadas, corrigidas, iguais, semCota, null);
    }
    // ------------------------------------------------------------------------------------------------------
    // Cálculo por cotas: posição do CDB Remunerado (cotas × cota da CVM) e rendimento entre fatos.
    //
    // Nos dois, a data do dado na base é o que pede a cota; o que a CVM de fato trouxe naquele dia vem na data
    // verdadeira da cota. Sem cota nenhuma na janela, o cálculo não é feito — cota não se inventa, e a ausência
    // é avisada.
    // ------------------------------------------------------------------------------------------------------

    /// <summary>
    /// As datas que mexem nas cotas de uma aplicação: a de emissão e a de cada aporte, come-cotas e resgate, em ordem e sem
    /// repetição.
    /// </summary>
    public IReadOnlyList<string> DatasQueMovemCotas(long aplicacaoId)
    {
        var datas = new List<string>();
        var emissao = _conn.ExecuteScalar<string>(
            "SELECT data_aplicacao FROM aplicacao_financeira WHERE id=@id", new { id = aplicacaoId });
        if (emissao != null) datas.Add(emissao);
        datas.AddRange(_conn.Query<string>(
            "SELECT DISTINCT data FROM evento_aplicacao WHERE aplicacao_id=@id AND tipo IN ('aporte','come_cotas','resgate') ORDER BY data",
            new { id = aplicacaoId }));
        // Ordinal ordering is chronological only because the dates are ISO `yyyy-MM-dd` strings.
        // Distinct removes an event falling on the issue date.
        return datas.Distinct().OrderBy(d => d, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A posição de um CDB Remunerado <b>em cotas</b> na data pedida: cada aporte no seu lote, pela cota da sua data; o
    /// come-cotas tira de todos os lotes na proporção do saldo de cada um; os resgates tiram do lote mais antigo que tiver
    /// saldo (FIFO). No mesmo dia, o aporte vem antes do come-cotas e este antes do resgate. Lotes zerados ficam de fora.
    ///
    /// <para>Come-cotas em ou depois de <paramref name="comeCotasSoAntesDe"/> não entra na posição.</para>
    /// </summary>
    public PosicaoEmCotas? Posicao(long aplicacaoId, ChaveDeFundo chave, string dataIso, string? comeCotasSoAntesDe = null)
    {
        var emissao = _conn.QuerySingleOrDefault<(string? Valor, string? Data)>(
            "SELECT valor_aplicado AS Valor, data_aplicacao AS Data FROM aplicacao_financeira WHERE id=@id", new { id = aplicacaoId });
        if (emissao.Valor == null || emissao.Data == null) return null;
        // A aplicação é de depois da data pedida: nada aplicado ainda.
        if (string.CompareOrdinal(emissao.Data, dataIso) > 0) return new PosicaoEmCotas([], 0m, null, null);

        var lotes = new List<LoteEmCotas>();
        var falta = new List<string>();
        // O aporte vale o que o dado na base diz; a cota do dia é só o preço dele.
        void Aportar(string data, decimal valor)
        {
            var cota = UltimaAte(chave, data);
            if (cota == null) { falta.Add(SemCotaPara(data)); return; }
            // Shares = value ÷ quote on the contribution date; for example, 1000 at a quote of 2.5
            // gives 400 shares. A missing quote drops the lot and records the gap in `falta`.
            lotes.Add(new LoteEmCotas(data, valor, cota.Cota, cota.DataUsada, valor / cota.Cota));
        }
        Aportar(emissao.Data, decimal.Parse(emissao.Valor, Inv));

        foreach (var e in _conn.Query<(long Id, string Tipo, string Data, string Valor)>(
                     "SELECT id, tipo, data, valor FROM evento_aplicacao WHERE aplicacao_id=@id AND data<=@ate AND tipo IN ('aporte','come_cotas','resgate')" + PosicaoInformada.Filtro(_conn),
                     new { id = aplicacaoId, ate = dataIso })
                     .OrderBy(e => e.Data, StringComparer.Ordinal)
                     .ThenBy(e => e.Tipo switch { "aporte" => 0, "come_cotas" => 2, "resgate" => 3, _ => 4 })
                     .ThenBy(e => e.Id))
        {
            var valor = decimal.Parse(e.Valor, Inv);
            if (e.Tipo == "aporte") { Aportar(e.Data, valor); continue; }
            // Come-cotas a partir de `comeCotasSoAntesDe` fica de fora.
            if (e.Tipo == "come_cotas" && comeCotasSoAntesDe != null &&
                string.CompareOrdinal(e.Data, comeCotasSoAntesDe) >= 0) continue;
            var cota = UltimaAte(chave, e.Data);
            if (cota == null) { falta.Add(SemCotaPara(e.Data)); continue; }
            // The event value is converted to shares at the quote of the event's own date, not at
            // the quote of the requested date.
            var saldo = valor / cota.Cota;                          // o que o evento tira, em cotas nesta data
            var soma = lotes.Sum(l => l.Cotas);
            // With no shares yet, for example when the issue lot lacked a quote, the event is
            // ignored rather than creating negative lots.
            if (soma <= 0) continue;
            if (e.Tipo == "come_cotas")
                for (var i = 0; i < lotes.Count; i++)
                    lotes[i] = lotes[i] with { Cotas = lotes[i].Cotas - saldo * (lotes[i].Cotas / soma) };
            else
                for (var i = 0; i < lotes.Count && saldo > 0; i++)
                {
                    // FIFO: with lots of 30 and 50 shares and a redemption of 40, the first lot
                    // goes to 0 and the second to 40. Any remainder beyond the balance is simply
                    // not taken.
                    var tira = Math.Min(lotes[i].Cotas, saldo);
                    lotes[i] = lotes[i] with { Cotas = lotes[i].Cotas - tira };
                    saldo -= tira;
                }
        }

        var naData = UltimaAte(chave, dataIso);
        if (naData == null) falta.Add(SemCotaPara(dataIso));
        // Lots with no positive balance are left out of both the list and the total.
        var total = lotes.Where(l => l.Cotas > 0).ToList();
        return new PosicaoEmCotas(total, total.Sum(l => l.Cotas), naData,
            falta.Count == 0 ? null : string.Join("; ", falta.Distinct()));
    }

    /// <summary>
    /// O <b>rendimento</b> de um CDB Remunerado entre dois fatos, <b>pela cota</b>: cada lote da posição no fato rende
    /// <c>cotas × (cota do fato − cota base)</c>. A base é a cota do fato anterior (ou do último dia com cota antes dele),
    /// ou a cota do aporte quando o lote entrou depois do fato anterior. Come-cotas a partir do primeiro dia do mês do fato
    /// não entra na posição.
    /// </summary>
    /// <remarks>
    /// <b>Cota que não existe é erro, não rendimento chutado:</b> o que faltou volta em <c>Falta</c>.
    /// </remarks>
    public (RendimentoPelaCota? Rendimento, string? Falta) RendimentoPorCota(long aplicacaoId, ChaveDeFundo chave,
        string fatoAnteriorIso, string fatoIso)
    {
        // The first eight characters of a `yyyy-MM-dd` date are `yyyy-MM-`. Appending "01" gives
        // the first day of the fact's month, so come-cotas from that day on stay out of the
        // position. This assumes `fatoIso` is a full ISO date; a shorter string throws on the
        // range.
        var posicao = Posicao(aplicacaoId, chave, fatoIso, comeCotasSoAntesDe: fatoIso[..8] + "01");
        if (posicao == null) return (null, "aplicação inexistente");
        if (posicao.Falta != null) return (null, posicao.Falta);
        if (posicao.CotaNaData == null) return (null, SemCotaPara(fatoIso));
        var naData = posicao.CotaNaData;

        // The base quote is fetched once and shared by every lot that existed at the previous
        // fact. If all lots entered after that fact, it stays null and the text says the base is
        // the contribution.
        CotaEncontrada? naBase = null;                           // carregada sob demanda
        decimal rendimento = 0;
        foreach (var lote in posicao.Lotes)
        {
            decimal baseCusto;                                                       // por cota, na data de custo do lote
            // A lot contributed strictly after the previous fact earns only from its own entry
            // quote. A lot contributed on that very date uses the previous fact's quote.
            if (string.CompareOrdinal(lote.DataAporte, fatoAnteriorIso) > 0)
                baseCusto = lote.CotaDoAporte;                                       // entrou no meio do intervalo: a data-base dele é o aporte
            else
            {
                naBase ??= UltimaAte(chave, fatoAnteriorIso);
                if (naBase == null) return (null, SemCotaPara(fatoAnteriorIso));
                baseCusto = naBase.Cota;
            }
            rendimento += lote.Cotas * (naData.Cota - baseCusto);
        }

        var cultura = CultureInfo.GetCultureInfo("pt-BR");
        var como = $"pela cota da CVM de {DataDoDominio.ParaTela(naData.DataUsada)}" +
                   (naData.Recuou ? $" (último dia com cota até {DataDoDominio.ParaTela(fatoIso)})" : "") +
                   $": {posicao.Cotas.ToString("N6", cultura)} cotas × ({naData.Cota.ToString("N6", cultura)} − base" +
                   (naBase != null ? $" {naBase.Cota.ToString("N6", cultura)} de {DataDoDominio.ParaTela(naBase.DataUsada)}"
                                   : " do aporte") + ")" +
                   (naData.Fonte == "manual" ? " · cota informada à mão" : "");
        // Only the total is rounded to two places, half away from zero. The per-lot products keep
        // full decimal precision.
        return (new RendimentoPelaCota(Math.Round(rendimento, 2, MidpointRounding.AwayFromZero), naData, naBase, posicao.Cotas, como), null);
    }


    /// <summary>
    /// O resgate de um CDB Remunerado <b>pela cota da CVM</b>: monta os lotes de cada aporte na cota da sua data, aplica o
    /// come-cotas (proporcional ao saldo de cada lote) e os resgates anteriores (FIFO) e, na data pedida, consome as cotas
    /// do resgate do lote mais antigo para o mais novo. A base é <c>cotas × (cota do dia − cota de entrada do lote)</c>.
    ///
    /// <para><b>Cota que não existe é erro, não chute:</b> se não há cota em algum ponto da cadeia (nem nos
    /// <see cref="JanelaDeRecuo"/> dias anteriores), devolve o que falta. Um resgate maior que o saldo lança
    /// <see cref="ArgumentException"/>.</para>
    /// </summary>
    public (ResgateEmCotas? Resgate, string? Falta) ResgatePorCota(long aplicacaoId, ChaveDeFundo chave,
        decimal valorResgate, string dataIso, long? excetoEventoId = null, string? desenquadramento = null)
    {
        var emissao = _conn.QuerySingleOrDefault<(string? Valor, string? Data)>(
            "SELECT valor_aplicado AS Valor, data_aplicacao AS Data FROM aplicacao_financeira WHERE id=@id", new { id = aplicacaoId });
        if (emissao.Valor == null || emissao.Data == null) return (null, "aplicação inexistente");

        var lotes = new List<LoteResgate>();
        // Unlike Posicao, any missing quote in the chain aborts the redemption with the message,
        // instead of skipping the event.
        string? cota0falta = Aportar(emissao.Data, decimal.Parse(emissao.Valor, Inv));
        if (cota0falta != null) return (null, cota0falta);

        foreach (var e in _conn.Query<(long Id, string Tipo, string Data, string Valor)>(
                     "SELECT id, tipo, data, valor FROM evento_aplicacao WHERE aplicacao_id=@id AND data<=@ate AND tipo IN ('aporte','come_cotas','resgate')" + PosicaoInformada.Filtro(_conn),
                     new { id = aplicacaoId, ate = dataIso })
                     .OrderBy(e => e.Data, StringComparer.Ordinal)
                     .ThenBy(e => e.Tipo switch { "aporte" => 0, "come_cotas" => 2, "resgate" => 3, _ => 4 })
                     .ThenBy(e => e.Id))
        {
            // In the preview of a redemption, every redemption on the requested date whose id is
            // at or above `excetoEventoId` is skipped, so the event being entered does not count
            // against itself. Redemptions with a lower id on that date still reduce the lots.
            if (excetoEventoId is { } pular && e.Tipo == "resgate" && e.Data == dataIso && e.Id >= pular) continue; // o lançado hoje não pesa na prévia
            var valor = decimal.Parse(e.Valor, Inv);
            if (e.Tipo == "aporte")
            {
                var erro = Aportar(e.Data, valor);
                if (erro != null) return (null, erro);
                continue;
            }
            var cota = UltimaAte(chave, e.Data);
            if (cota == null) return (null, SemCotaPara(e.Data));
            var cotas = valor / cota.Cota;                                           // o que o evento tira, em cotas
            var cotasAntes = lotes.Sum(l => l.Cotas);
            // A come-cotas or redemption with no shares left is ignored.
            if (cotasAntes <= 0) continue;
            if (e.Tipo == "come_cotas")
            {
                // No dia do desenquadramento, o come-cotas tira as cotas sem somar crédito e avança a cota de custo definitiva.
                var segueParaOFisco = desenquadramento == null || e.Data != desenquadramento;
                // Cada lote na proporção do seu saldo na data do evento.
                foreach (var l in lotes)
                {
                    var aFatia = l.Cotas / cotasAntes;
                    // The credit is the come-cotas value split by each lot's share of the balance.
                    // On the desenquadramento date nothing is credited.
                    if (segueParaOFisco) l.Credito += valor * aFatia;
                    l.Cotas -= cotas * aFatia;
                    // The cost quote only moves up: it becomes the higher of the current cost and
                    // the come-cotas quote. The definitive cost advances only on the
                    // desenquadramento date.
                    l.CotaDeCusto = Math.Max(l.CotaDeCusto, cota.Cota);
                    if (!segueParaOFisco) l.CotaDeCustoDefinitivo = Math.Max(l.CotaDeCustoDefinitivo, cota.Cota);
                }
                continue;
            }
            // O resgate tira das cotas mais antigas (FIFO) — a sobra nunca vira lote negativo.
            foreach (var l in lotes)
            {
                if (cotas <= 0) break;
                var tira = Math.Min(l.Cotas, cotas);
                if (tira <= 0) continue;
                // The fraction is taken before Cotas is reduced. Reversing these lines would
                // compute it against the already reduced balance.
                var aTira = tira / l.Cotas;
                // Taking out half the lot's shares removes half of its credit.
                l.Credito -= l.Credito * aTira;                                      // a proporção do crédito sai junto
                l.Cotas -= tira;
                cotas -= tira;
            }
        }

        var naData = UltimaAte(chave, dataIso);
        if (naData == null) return (null, SemCotaPara(dataIso));
        var cotasHoje = lotes.Sum(l => l.Cotas);
        var cotasResgatar = valorResgate / naData.Cota;
        // O valor de mercado arredondado aos centavos vale como o saldo inteiro.
        if (cotasResgatar > cotasHoje && valorResgate <= Math.Round(cotasHoje * naData.Cota, 2, MidpointRounding.AwayFromZero))
            cotasResgatar = cotasHoje;
        // The check compares shares, not money, at the quote of the date; a value that matches the
        // balance exactly passes and marks the redemption as total.
        if (cotasResgatar > cotasHoje)
            throw new ArgumentException(
                $"Resgate de {valorResgate.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} maior que o saldo da aplicação na data pela cota " +
                $"({(cotasHoje * naData.Cota).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} = {cotasHoje.ToString("N6", CultureInfo.GetCultureInfo("pt-BR"))} cotas × {naData.Cota.ToString("N6", CultureInfo.GetCultureInfo("pt-BR"))} de {DataDoDominio.ParaTela(naData.DataUsada)}) — não há cotas para consumir.", nameof(valorResgate));

        // As bases e o crédito pelas cotas que o resgate vai consumir, FIFO.
        decimal baseEmCotas = 0, creditoDaFatia = 0, paraDescontar = cotasResgatar, baseSobreOCustoSoma = 0, baseDefinitivaSoma = 0;
        // This pass only reads the lots and does not consume them, so the redemption being
        // simulated does not change any stored lot.
        foreach (var l in lotes)
        {
            if (paraDescontar <= 0) break;
            var tira = Math.Min(l.Cotas, paraDescontar);
            if (tira <= 0) continue;
            // Each base is shares taken × (quote of the day − the lot's reference quote); for
            // example, 10 shares at 3.0 against an entry of 2.5 gives 5.00.
            baseEmCotas += tira * (naData.Cota - l.CotaDoAporte);
            baseSobreOCustoSoma += tira * (naData.Cota - l.CotaDeCusto);
            baseDefinitivaSoma += tira * (naData.Cota - l.CotaDeCustoDefinitivo);
            // The credit goes in proportion to the shares taken from the lot's current balance.
            creditoDaFatia += l.Credito * (tira / l.Cotas);
            paraDescontar -= tira;
        }
        // EhTotal is true when the shares to redeem reach the whole balance.
        return (new ResgateEmCotas(
            Math.Round(baseEmCotas, 2, MidpointRounding.AwayFromZero),
            Math.Round(creditoDaFatia, 2, MidpointRounding.AwayFromZero),
            cotasResgatar, cotasHoje, cotasResgatar >= cotasHoje, naData,
            BaseSobreOCusto: Math.Round(baseSobreOCustoSoma, 2, MidpointRounding.AwayFromZero),
            BaseSobreOCustoDefinitivo: Math.Round(baseDefinitivaSoma, 2, MidpointRounding.AwayFromZero)), null);

        // Aporta um lote novo na cota da sua data; devolve a mensagem de falta se não há cota do dia.
        string? Aportar(string data, decimal valor)
        {
            var cota = UltimaAte(chave, data);
            if (cota == null) return SemCotaPara(data);
            lotes.Add(new LoteResgate { Cotas = valor / cota.Cota, CotaDoAporte = cota.Cota, Data = data, CotaDeCusto = cota.Cota, CotaDeCustoDefinitivo = cota.Cota });
            return null;
        }
    }

    /// <summary>Há algum rendimento lançado nesta aplicação até a data indicada?</summary>
    public bool TemRendimentoLancado(long aplicacaoId, string ateIso) =>
        _conn.ExecuteScalar<int>(
            "SELECT count(*) FROM evento_aplicacao WHERE aplicacao_id=@id AND tipo='rendimento' AND data<=@ate", new { id = aplicacaoId, ate = ateIso }) > 0;

    /// <summary>Um lote do cálculo do resgate: cotas, cota de entrada, crédito de come-cotas e as cotas de custo.</summary>
    private sealed class LoteResgate
    {
        public decimal Cotas, CotaDoAporte, Credito;
        /// <summary>
        /// Starts at the entry quote and rises to the highest come-cotas quote seen.
        /// </summary>
        public decimal CotaDeCusto;       // maior cota entre a de entrada e a de cada come-cotas
        public decimal CotaDeCustoDefinitivo; // idem, mas só avança no come-cotas do desenquadramento
        /// <summary>
        /// Set when the lot is created; the calculation itself never reads it.
        /// </summary>
        public string Data = "";          // data do aporte deste lote
    }
    /// <summary>
    /// Resultado de <see cref="ResgatePorCota"/>: a base sobre a cota de entrada, o crédito de come-cotas da fatia resgatada,
    /// as cotas que saem e as que havia, e as bases sobre a cota de custo e sobre a de custo definitivo.
    /// </summary>
    public sealed record ResgateEmCotas(
        decimal Base,                          // ganho sobre a cota de entrada de cada lote
        decimal Credito,                       // come-cotas já creditado na fatia resgatada
        decimal CotasSaindo,                   // cotas que o resgate consome
        decimal CotasAntes,                    // cotas da aplicação antes do resgate
        bool EhTotal,
        CotaEncontrada CotaDoDia,
        decimal? BaseSobreOCusto = null,              // ganho sobre a cota de custo
        decimal? BaseSobreOCustoDefinitivo = null)    // ganho sobre a cota de custo definitiva
    { 
        /// <summary>Valor de mercado das cotas antes do resgate, pela cota do dia.</summary>
        public decimal ValorDeMercadoAntes => Math.Round(CotasAntes * CotaDoDia.Cota, 2, MidpointRounding.AwayFromZero);
    }
}
