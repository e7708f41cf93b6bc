using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// Apuração ANUAL completa. PURA: entrada → saída.
/// Opção COMPLETO × SIMPLIFICADO (a que gerar MENOR IMPOSTO; em empate, o completo),
/// redução do art. 11-A, e o confronto com a apuração do IRPFM (encadeia o <see cref="IrpfmMotor"/>).
/// </summary>
public sealed class DaaMotor : IMotorDaa
{
    /// <summary>Valor anual da dedução por dependente.</summary>
    public const decimal DependenteAno = 2275.08m;
    /// <summary>Valor anual da instrução dedutível por beneficiário.</summary>
    public const decimal InstrucaoAno = 3561.50m;
    /// <summary>Desconto simplificado anual — teto.</summary>
    public const decimal SimplificadoTeto = 17640.00m;
    /// <summary>Alíquota do desconto simplificado.</summary>
    public const decimal SimplificadoPct = 0.20m;
    // 12% do rendimento tributável para a previdência complementar.
    public const decimal PgblPct = 0.12m;
    /// <summary>6% do imposto para doações a fundos da criança e da pessoa idosa.</summary>
    public const decimal EcaPct = 0.06m;
    /// <summary>12% do imposto para o conjunto das doações incentivadas.</summary>
    public const decimal Art12Pct = 0.12m;

    /// <summary>O IRPFM (mínimo) é apurado a partir do ano-calendário de 2026.</summary>
    public static bool MinimoVigente(int ano) => ano >= 2026;

    /// <summary>Teto anual do desconto simplificado, por ANO-CALENDÁRIO.</summary>
    public static decimal TetoSimplificado(int ano) =>
        ano < 2026 ? 16754.34m : SimplificadoTeto;

    // Encadeia a apuração do IRPFM sobre a mesma renda.
    private readonly IrpfmMotor _irpfm = new();

    /// <summary>
    /// Picks the complete or simplified return by lower tax, subtracts capped incentive donations,
    /// then adds the IRPFM result on the same income; only taxable income and dependents are
    /// checked for negatives.
    /// </summary>
    public ResultadoDaa Apurar(CenarioDaa c)
    {
        if (c.RendimentosTributaveis < 0 || c.Dependentes < 0)
            throw new ArgumentException("Rendimentos e dependentes não são negativos.", nameof(c));
        // Month 12 makes the monthly-table helpers apply the annual table in force at the end of
        // the calendar year.
        var comp = new Competencia(c.Ano, 12);

        // ---- Base da opção COMPLETA ----
        decimal pgbl = Math.Min(c.PrevidenciaPrivada, Round2(c.RendimentosTributaveis * PgblPct));
        // Informado no campo próprio; sem ele, o limite anual por beneficiário (titular + dependentes).
        decimal instrucao = c.InstrucaoDedutivelPorBeneficiario is { } por
            ? Math.Min(c.Instrucao, por)
            : Math.Min(c.Instrucao, InstrucaoAno * (1 + c.Dependentes));
        // Only instruction and the pension share are capped here; social security contribution and
        // health enter in full.
        decimal completoBase = c.ContribuicaoPrevidenciaria
                               + c.Dependentes * DependenteAno
                               + pgbl + c.Saude + instrucao;

        // ---- Base da opção SIMPLIFICADA — 20% do rendimento, até o teto ----
        decimal simplBase = Math.Min(Round2(c.RendimentosTributaveis * SimplificadoPct), TetoSimplificado(c.Ano));

        // ---- Duas opções excludentes — a de menor imposto PREVALECE ----
        var comp_     = Apurar(completoBase, c, comp);
        // Both options go through the same helper, so the annual reduction is subtracted in each
        // before they are compared.
        var simpl_    = Apurar(simplBase,    c, comp);
        // Uses <= so a tie goes to the complete option, matching the label returned below.
        bool completoVence = comp_.Imposto <= simpl_.Imposto;          // empate → completa
        var escolhida = completoVence ? comp_ : simpl_;

        // ---- Doações incentivadas, limitadas a 6% e a 12% do imposto da opção escolhida ----
        decimal otimizada = Math.Min(c.DoacaoEcaIdoso,
                       Math.Min(Round2(escolhida.Imposto * EcaPct), Round2(escolhida.Imposto * Art12Pct)));
        // The donation cap is the smaller of 6% and 12% of tax, which is always the 6% limit; with
        // tax 10,000 the donation is capped at 600.
        decimal baseIrpfm = escolhida.Imposto - otimizada;
        decimal retidoPago = c.ImpostoRetidoFonte + c.ImpostoPago;
        // Can be negative when withholding and payments exceed the tax, which means a refund.
        decimal impostoAPagar = baseIrpfm - retidoPago;

        // ---- IRPFM: a mesma apuração sobre a mesma renda ----
        decimal excluido = c.RendimentoExcluido16A;
        // Sem a renda ampla informada, a base é a tributável mais os dividendos.
        decimal rendaAmpla = (c.RendaAmpla16A > 0 ? c.RendaAmpla16A : c.RendimentosTributaveis + c.Dividendos + excluido) - excluido;
        // Tax already borne on this income (net tax plus exclusive and definitive withholding) is
        // credited against the minimum tax; dividend withholding is passed only when dividends
        // exist.
        var cenarioIrpfm = new CenarioIrpfm(
            rendaAmpla,
            excluido > 0 ? M01RendimentoExcluido.FII_incentivado : M01RendimentoExcluido.nenhum,
            excluido,
            M01Pgbl.nao,
            c.Dividendos <= 0 ? M01Dividendo.nao : c.IrrfDividendos > 0 ? M01Dividendo.acima_50k_por_PJ : M01Dividendo.ate_50k_por_PJ,
            M01Exterior.nao,
            false,
            "daa:" + c.Caso,
            baseIrpfm + c.IrExclusivoFonte + c.IrDefinitivo,
            null,
            null,
            c.Dividendos > 0 ? (decimal?)c.IrrfDividendos : null,
            null);

        // IRPFM só tem base de cálculo a partir de 2026.
        var resIrpfm = MinimoVigente(c.Ano)
            ? _irpfm.Apurar(cenarioIrpfm)
            : new ResultadoIrpfm(0, 0, 0, false, 0, 0);
        // A negative IRPFM result, such as dividend withholding returned below the trigger, lowers
        // the amount due.
        decimal ajuste = Round2(impostoAPagar + resIrpfm.ResultadoParaAjuste);

        // Intermediate values stay unrounded and are rounded only here, so the parts may not add
        // up to the cent.
        return new ResultadoDaa(
            Round2(completoBase),
            Round2(simplBase),
            completoVence ? "completo" : "simplificado",   // empate → completa
            Round2(escolhida.Base),
            Round2(comp_.Imposto),
            Round2(simpl_.Imposto),
            Round2(escolhida.Imposto),
            Round2(escolhida.Reducao),
            Round2(otimizada),
            Round2(baseIrpfm),
            Round2(retidoPago),
            Round2(impostoAPagar),
            resIrpfm,
            ajuste,
            Round2(instrucao),
            Round2(Math.Max(0, c.Instrucao - instrucao))
        );
    }

    /// <summary>Arredonda para centavos; em empate, AwayFromZero (0,5 para cima), não o arredondamento para o par do .NET.</summary>
    private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Base tributável, imposto e redução para uma dedução dada.</summary>
    private static (decimal Base, decimal Imposto, decimal Reducao) Apurar(decimal deducao, CenarioDaa c, Competencia comp)
    {
        decimal baseTrib = Math.Max(0, c.RendimentosTributaveis - deducao);
        decimal ir = TabelaProgressivaMensal.ImpostoAnual(baseTrib, comp);
        // The reduction is measured on gross taxable income rather than the taxable base, so both
        // options receive the same reduction band.
        decimal reducao = ReducaoAnual11A.Reduzir(c.RendimentosTributaveis, ir, comp);  // sobre o rendimento bruto
        return (baseTrib, ir - reducao, reducao);
    }
}
