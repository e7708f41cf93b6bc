using BRABELIX.Contracts;

namespace BRABELIX.Motores;

/// <summary>
/// Ganho de capital — fatores de redução e isenção.
/// Motor sem I/O: Entrada → Saída.
/// </summary>
public sealed class GcapMotor : IMotorGcap
{
    /// <summary>Início da contagem do primeiro fator mensal de redução.</summary>
    private static readonly DateOnly Ini1996 = new(1996, 1, 1);
    // Fim da contagem do primeiro fator mensal de redução.
    private static readonly DateOnly Fim1996_2005 = new(2005, 11, 30);
    /// <summary>Início da contagem do segundo fator mensal de redução.</summary>
    private static readonly DateOnly Ini2005_12 = new(2005, 12, 1);

    public ResultadoGcap Apurar(CenarioGcap c)
    {
        // default(DateOnly) is treated as an absent date.
        if (c.DataVenda == default) throw new ArgumentException(
            "Venda sem DATA DA VENDA. O redutor FR2 (Lei 11.196/2005, art. 40) conta meses até a venda — " +
            "sem a data, o ganho reduzido sairia de um fato que ninguém informou.", nameof(c.DataVenda));
        if (c.DataVenda < c.DataAquisicao) throw new ArgumentException(
            $"A data da venda ({c.DataVenda:yyyy-MM-dd}) é anterior à da aquisição " +
            $"({c.DataAquisicao:yyyy-MM-dd}). Confira as duas datas — ninguém vende antes de comprar.",
            nameof(c.DataVenda));

        decimal ganho = c.ValorGanho;
        decimal fatorProp = 1m;
        // Partial reinvestment reaches the reducers only when the sale is positive and the amount
        // reinvested is below it; full reinvestment or any other exemption returns as fully
        // exempt.
        if (c.Isencao == M03Isencao.reinvest_180d
            && c.ValorVenda is { } vv && vv > 0m && c.ValorReinvestido is { } reinv && reinv < vv)
        {
            // Isenção proporcional pela parcela NÃO reinvestida. Reinvestido ≥ venda = isenção TOTAL.
            if (reinv < 0m) throw new ArgumentException("O valor reinvestido não pode ser negativo.", nameof(c.ValorReinvestido));
            // Example: sale 100,000 and reinvested 40,000 gives a factor of 0.6 of the reduced
            // gain.
            fatorProp = 1m - reinv / vv;
        }
        else if (c.Isencao != M03Isencao.nenhuma)
            return new ResultadoGcap(ganho, ganho, 0m, 0m, true);

        // The reducers (Lei 7.713/1988, art. 18; Lei 11.196/2005, art. 40) apply only to real estate.
        if (c.TipoBem == M03TipoBem.imovel)
        {
            if (c.DataAquisicao <= new DateOnly(1988, 12, 31))
            {   // Aquisição até 1988: o percentual de redução cai 5 pontos por ano a partir de 1969.
                const int anoInicial = 1969;
                int anoCompra = Math.Max(anoInicial, c.DataAquisicao.Year);
                // Purchases in 1969 or earlier get 0% of the gain removed, 1970 gets 5%, and 1988
                // gets 95%.
                decimal x = Math.Max(0m, 100m - (anoCompra - anoInicial) * 5m) / 100m;
                ganho *= 1m - x;
            }
            // Fator de redução de 0,60% ao mês de 1996 até novembro de 2005.
            int meses1996 = Meses(c.DataAquisicao > Ini1996 ? c.DataAquisicao : Ini1996, Fim1996_2005);
            // Does nothing when the purchase is after November 2005, because the month count is
            // zero.
            if (meses1996 > 0) ganho *= 1m / Pow(1 + 0.0060m, meses1996);
            // Fator de redução de 0,35% ao mês de dezembro de 2005 até a venda.
            int meses2005 = Meses(c.DataAquisicao > Ini2005_12 ? c.DataAquisicao : Ini2005_12, c.DataVenda);
            if (meses2005 > 0) ganho *= 1m / Pow(1 + 0.0035m, meses2005);
        }
        if (ganho < 0m) ganho = 0m;          // nunca ganho negativo
        // Proportional reinvestment is applied after the reducers and the floor at zero.
        ganho *= fatorProp;           // reinvestimento proporcional

        decimal imposto = TabelaGcap.Imposto(ganho);
        decimal aliq = TabelaGcap.AliquotaTopo(ganho);
        return new ResultadoGcap(c.ValorGanho, ganho, aliq, imposto, false);
    }

    /// <summary>
    /// Counts whole calendar months only and ignores days; the result is never below 0.
    /// </summary>
    private static int Meses(DateOnly a, DateOnly b)
    {
        int n = (b.Year - a.Year) * 12 + (b.Month - a.Month);
        return n < 0 ? 0 : n;
    }

    /// <summary>
    /// Repeated multiplication in decimal avoids double precision; exp is always at least 1 here.
    /// </summary>
    private static decimal Pow(decimal b, int exp)
    {
        decimal r = 1m;
        for (int i = 0; i < exp; i++) r *= b;
        return r;
    }
}
