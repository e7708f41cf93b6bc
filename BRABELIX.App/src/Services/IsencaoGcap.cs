/*
 * Two things live here. The first is the capital-gains exemption questions for a sold asset: which
 * questions to show, how the answers map to one exemption tier and back, and how stored answers
 * are read from JSON, preferring full booleans over the single legacy tier. The second is the
 * explanation text for a pension plan redemption: the tax base, the proportional deduction when
 * only part of the balance is redeemed, and how the rate came out. That rate is shown either as
 * one age for the whole plan or slice by slice per contribution. Amounts are printed in pt-BR
 * format.
 */
using System.Text.Json;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

public sealed record SugestaoIsencaoGcap(bool Resposta, string Texto);

public static class PerguntasDaIsencaoGcap
{
    // Imovel: venda do unico imovel por ate R$ 440 mil
    public const decimal LimiteImovelUnico = 440_000m;

    // Demais bens e direitos: vendas da mesma natureza ate R$ 35.000,00/mes
    public const decimal LimitePequenoValorNoMes = 35_000m;


    /// <summary>
    /// Default for the encerra parameter of the Mostra methods: when true, a yes to the total
    /// real-estate exemption hides the later questions.
    /// </summary>
    public const bool SimNaIsencaoTotalEncerraAsPerguntas = true;

    public const string PerguntaUnicoImovel =
        "Era o seu único imóvel e foi vendido por até R$ 440 mil, sem outra venda de imóvel nos últimos 5 anos?";

    public const string PerguntaReinvestiu =
        "Comprou outro imóvel residencial em até 180 dias com o dinheiro da venda?";

    public const string PerguntaPequenoValor =
        "As vendas de bens da mesma natureza no mês somam até R$ 35 mil?";

    /// <summary>
    /// Only a GrupoDirpf of exactly "imovel" counts as real estate; any other value, null included,
    /// is treated as movable.
    /// </summary>
    public static M03TipoBem TipoDoBem(Bem bem) =>
        bem.GrupoDirpf == "imovel" ? M03TipoBem.imovel : M03TipoBem.movel;

    // A pergunta do unico imovel so aparece na venda de imovel.
    public static bool MostraUnicoImovel(M03TipoBem tipo, RespostasIsencaoGcap r,
        bool encerra = SimNaIsencaoTotalEncerraAsPerguntas) =>
        tipo == M03TipoBem.imovel;

    /// <summary>
    /// For real estate with encerra on, this is hidden only by an explicit true; a null
    /// (unanswered) UnicoImovel still shows it. Movable assets always get this question.
    /// </summary>
    public static bool MostraPequenoValor(
        M03TipoBem tipo, RespostasIsencaoGcap r,
        bool encerra = SimNaIsencaoTotalEncerraAsPerguntas)
    {
        if (encerra && tipo == M03TipoBem.imovel)
            return r.UnicoImovel != true;
        return true;
    }

    /// <summary>
    /// With encerra on, both earlier answers must be explicitly false. For example, UnicoImovel
    /// false with PequenoValor still null keeps the question hidden.
    /// </summary>
    public static bool MostraReinvestiu(
        M03TipoBem tipo, RespostasIsencaoGcap r,
        bool encerra = SimNaIsencaoTotalEncerraAsPerguntas)
    {
        if (tipo == M03TipoBem.imovel)
            return encerra
                ? r.UnicoImovel == false && r.PequenoValor == false
                : true;
        return false;  // bem móvel não tem a pergunta do reinvestimento
    }

    /// <summary>
    /// The first true answer wins in this order, and null counts as not true. For example, (false,
    /// true, true) gives pequeno_35k.
    /// </summary>
    public static M03Isencao Isencao(RespostasIsencaoGcap r) =>
        r.UnicoImovel == true ? M03Isencao.imovel_unico_440k
        : r.PequenoValor == true ? M03Isencao.pequeno_35k
        : r.Reinvestiu == true ? M03Isencao.reinvest_180d
        : M03Isencao.nenhuma;

    /// <summary>
    /// Inverse of Isencao: answers after the winning tier stay null because they were never asked.
    /// Passing each tier through RespostasDe and then Isencao returns the same tier.
    /// </summary>
    public static RespostasIsencaoGcap RespostasDe(M03Isencao i) => i switch
    {
        M03Isencao.imovel_unico_440k => new(true, null, null),
        M03Isencao.pequeno_35k => new(false, true, null),
        M03Isencao.reinvest_180d => new(false, false, true),
        _ => new(false, false, false),
    };

    // Preferência: respostas_isencao (booleanos completos); legado: isencao (tier único).
    // → (respostas, valor_reinvestido?, tinha_respostas)
    public static (RespostasIsencaoGcap Respostas, decimal? Reinvestido, bool TinhaRespostas)?
        RespostasDoJson(string? computadoJson)
    {
        // Unreadable JSON or a null string makes Parse throw, and the catch turns that into a null
        // result.
        try
        {
            using var doc = JsonDocument.Parse(computadoJson!);
            var raiz = doc.RootElement;
            // Read only when it is a JSON number; a missing key or a string value leaves it null.
            decimal? reinvestido = raiz.TryGetProperty("valor_reinvestido", out var v) &&
                v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;
            // A missing key, or a non-boolean value such as the string "true", yields null, which
            // means unanswered.
            static bool? Bool(string k, ref JsonElement r)
            {
                if (!r.TryGetProperty(k, out var e)) return null;
                return e.ValueKind == JsonValueKind.True ? true
                    : e.ValueKind == JsonValueKind.False ? false : null;
            }
            // When present as an object, this wins over the legacy isencao key, and TinhaRespostas
            // is true.
            if (raiz.TryGetProperty("respostas_isencao", out var r) &&
                r.ValueKind == JsonValueKind.Object)
                return (new RespostasIsencaoGcap(
                    Bool("unico_imovel", ref r), Bool("pequeno_valor", ref r),
                    Bool("reinvestiu", ref r)), reinvestido, true);
            // A non-string isencao makes GetString throw, which is caught and returns null. A
            // legacy tier gives TinhaRespostas false.
            if (raiz.TryGetProperty("isencao", out var iz) &&
                Enum.TryParse<M03Isencao>(iz.GetString(), out var i))
                return (RespostasDe(i), reinvestido, false);
            return null;
        }
        catch (Exception) { return null; }
    }
}

public sealed record ResgateApurado(
    AplicacaoFinanceira Plano,
    string DataResgate,
    decimal ValorResgate,
    decimal SomaAportes,
    ResultadoPrevidencia Resultado,
    int AnosDeAcumulacao,
    // Resgate parcial: o saldo ANTES da retirada e o aporte efetivamente
    // deduzido (proporcional ao resgatado). Fora de um parcial, os aportes
    // entram inteiros e SaldoAntes fica zerado.
    decimal SaldoAntes = 0m,
    decimal? AporteProporcional = null,
    // Os aportes que compõem a base e a idade de cada um.
    IReadOnlyList<FatiaDoLedger>? Fatias = null,
    IReadOnlyList<FatiaDeAporte>? FatiasEmMeses = null,
    string? Aviso = null,
    // Os meses completos do plano.
    int MesesDoPlano = 0)
{
    /// <summary>
    /// On a partial redemption the proportional contribution is deducted; otherwise the whole sum
    /// is.
    /// </summary>
    public decimal AportesDeduzidos =>
        AporteProporcional ?? SomaAportes;

    /// <summary>
    /// Clamped at zero: redeeming 1,000 against 1,200 of contributions gives 0, not -200.
    /// </summary>
    public decimal Rendimento =>
        Math.Max(0m, ValorResgate - AportesDeduzidos);

    /// <summary>
    /// Never partial when SaldoAntes keeps its default of zero.
    /// </summary>
    public bool ResgateParcial =>
        SaldoAntes > 0m && ValorResgate < SaldoAntes;

    // O prêmio que esse mesmo valor teria com o aporte pleno.
    public decimal PremioAntes =>
        !ResgateParcial || ValorResgate <= 0m
            ? AportesDeduzidos
            : AportesDeduzidos * SaldoAntes / ValorResgate;

    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    private static string N(decimal v) => v.ToString("N2", Br);
    private static string P(decimal v) => v.ToString("P2", Br);

    /// <summary>
    /// Only a Plano of exactly "pgbl" gets the whole-redemption text. For partial VGBL: deducted
    /// 3,000 on 10,000 redeemed from 50,000 gives PremioAntes 15,000, shown as 20% of 15,000 =
    /// 3,000.
    /// </summary>
    public string PorQueEssaBase => (Plano.Plano == "pgbl"
        ? "PGBL: o imposto incide sobre TODO o resgate (" + N(ValorResgate)
          + "), porque os aportes foram deduzidos na declaração de cada ano."
        : $"VGBL: o imposto incide só sobre o RENDIMENTO ({N(Rendimento)} = {N(ValorResgate)} resgatado "
          + $"− {N(AportesDeduzidos)} de aportes deduzidos), porque os aportes já foram tributados quando você os fez."
          + (!ResgateParcial ? "" :
              $" Este resgate é PARCIAL ({N(ValorResgate)} de um saldo de {N(SaldoAntes)}): a dedução dos aportes é "
              + $"proporcional ao valor recebido — {P(SaldoAntes > 0 ? ValorResgate / SaldoAntes : 1m)} dos {N(PremioAntes)} ainda não deduzidos = {N(AportesDeduzidos)} (IN SRF 588/2005, art. 15, parágrafo único)."))
          + " " + ComoSaiuAAliquota
          + (Aviso == null ? "" : " " + Aviso);

    public string ComoSaiuAAliquota
    {
        get
        {
            // Any regime other than exactly "regressivo" gets the fixed 15% withholding text.
            if (Plano.RegimeTributario != "regressivo")
                return "Alíquota: 15% retidos na fonte como antecipação (Lei 11.053/2004, art. 3º) — o ajuste é na declaração anual.";
            // Cada parcela do resgate tem a idade do SEU aporte (PEPS).
            var fatias = Fatias ?? Array.Empty<FatiaDoLedger>();
            var meses = FatiasEmMeses ?? Array.Empty<FatiaDeAporte>();
            // The slice-by-slice breakdown needs at least two slices, each with its own month
            // count; otherwise one age covers the whole redemption.
            if (fatias.Count <= 1 || meses.Count != fatias.Count)
            {
                // Falls back from the single slice's months to MesesDoPlano, then to whole years
                // times 12. For example, 3 years gives 36 months.
                var m = meses.Count == 1
                    ? meses[0].Meses
                    // Sem a idade do aporte: a idade do plano inteiro pelos
                    // meses completos (MesesDoPlano), senão pelos anos.
                    : MesesDoPlano > 0
                        ? MesesDoPlano
                        : (int)Math.Round(AnosDeAcumulacao * 12.0);
                // The single slice's contribution date is used when there is one; otherwise the
                // plan's application date.
                var dataAporte = fatias.Count == 1
                    ? fatias[0].DataAporte
                    : Plano.DataAplicacao;
                return $"Alíquota: {m} meses desde o aporte de "
                       + $"{DataDoDominio.ParaTela(dataAporte)} → "
                       + $"{P(Resultado.Aliquota)} (tabela regressiva, Lei 11.053/2004, art. 1º).";
            }
            // fatias[i] is paired with meses[i] by index, so both lists must share order. The
            // total rate shown is Resultado.Aliquota, not recomputed from the per-slice steps.
            var pedacos = new List<string>();
            for (var i = 0; i < fatias.Count; i++)
                pedacos.Add($"{N(fatias[i].Valor)} do aporte de {DataDoDominio.ParaTela(fatias[i].DataAporte)} "
                    + $"({meses[i].Meses} meses, {P(PrevidenciaMotor.Degrau(meses[i].Meses))})");
            return "Alíquota: cada parcela do resgate tem a idade do SEU aporte (PEPS — IN Conjunta SRF/SPC/SUSEP 524/2005, "
                   + $"art. 3º): {string.Join(" + ", pedacos)} = {P(Resultado.Aliquota)} sobre a base, {N(Resultado.Imposto)} de imposto.";
        }
    }
}
