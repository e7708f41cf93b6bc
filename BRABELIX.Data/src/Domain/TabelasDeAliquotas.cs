namespace BRABELIX.Data.Domain;

/// <summary>
/// Uma alíquota com a data em que ela passou a valer — para o que vai a uma DIPJ ou uma DCTF, que são de
/// um exercício e não podem sair na alíquota de hoje.
/// </summary>
/// <param name="Inicio">Data ISO a partir da qual vale, inclusive.</param>
/// <param name="Fim">Data ISO até a qual vale, inclusive; <c>null</c> = ainda vigente.</param>
/// <param name="Aliquota">A alíquota, como fração (0,15 = 15%).</param>
/// <param name="Norma">
/// Em que artigo e em que redação da norma a alíquota está escrita — para o demonstrativo responder,
/// na hora, de onde saiu o valor.
/// </param>
public sealed record AliquotaComVigencia(
    string Inicio,
    string? Fim,
    decimal Aliquota,
    string Norma)
{
    /// <summary>A alíquota vale em <c>dataIso</c>? <c>Fim</c> nulo significa que ainda vale.</summary>
    public bool Vale(string dataIso) =>
        string.CompareOrdinal(dataIso, Inicio) >= 0
        && (Fim is null || string.CompareOrdinal(dataIso, Fim) <= 0);
}

/// <summary>
/// Tabelas de alíquotas da lei. A alíquota do IRRF sobre juros sobre capital próprio (JCP)
/// <b>não é um número do produto</b>: é a da lei, com a sua vigência, e o produto só segue.
/// </summary>
public static class AliquotasDaLei
{
    /// <summary>
    /// 15% até 31 de dezembro de 2025, e 17,5% a partir de 1º de janeiro de 2026
    /// (redação da Lei Complementar 224/2025 para o art. 9º, § 2º, da Lei 9.249/1995).
    /// </summary>
    public static readonly IReadOnlyList<AliquotaComVigencia> IrrfJcp =
    [
        new("1996-01-01", "2025-12-31", 0.15m, "Lei 9.249/1995, art. 9º, § 2º"),
        new("2026-01-01", null, 0.175m, "Lei 9.249/1995, art. 9º, § 2º, na redação da Lei Complementar 224/2025"),
    ];

    /// <summary>A alíquota que vale na data — ou <c>null</c> se nenhuma vale.</summary>
    public static AliquotaComVigencia? Na(IReadOnlyList<AliquotaComVigencia> tabela, string dataIso) =>
        tabela.LastOrDefault(l => l.Vale(dataIso));

    /// <summary>
    /// Bruto, IRRF e líquido de um JCP pelo <b>valor bruto</b>.
    /// O bruto é o informado e nunca se recalcula; o IRRF é o bruto vezes a alíquota da data, arredondado
    /// no centavo, e o líquido é o bruto menos o IRRF.
    /// <para><c>null</c> sem bruto positivo ou sem alíquota em vigor na data.</para>
    /// </summary>
    public static ValoresDoJcp? JcpPeloBruto(decimal bruto, string dataIso)
    {
        // Dates are compared as ordinal strings, so dataIso must be plain "yyyy-MM-dd".
        // "2025-12-31T10:00" sorts after "2025-12-31" and before "2026-01-01", so it finds no
        // rate. If ranges overlap, the row listed last wins.
        var lei = Na(IrrfJcp, dataIso);
        if (lei is null || bruto <= 0m) return null;
        // A gross of 1000.00 on 2026-03-10 gives IRRF 175.00 and net 825.00. On 2025-12-31 it
        // gives 150.00 and 850.00.
        var ir = Round(bruto * lei.Aliquota);
        return new(bruto, ir, bruto - ir, lei);
    }

    /// <summary>
    /// Bruto, IRRF e líquido de um JCP pelo <b>valor líquido</b> (o que o banco depositou na conta).
    /// <para>
    /// O líquido é o informado; o bruto sai da alíquota em vigor na data, arredondado no centavo,
    /// e o IRRF é bruto − líquido.
    /// </para>
    /// <para><c>null</c> sem líquido positivo ou sem alíquota na data.</para>
    /// </summary>
    public static ValoresDoJcp? JcpPeloLiquido(decimal liquido, string dataIso)
    {
        var lei = Na(IrrfJcp, dataIso);
        // Rejecting a rate of 1 or more keeps the division below from dividing by zero or
        // producing a negative gross.
        if (lei is null || liquido <= 0m || lei.Aliquota >= 1m) return null;
        // A net of 850.00 in 2025 gives 850 / 0.85 = 1000.00 gross and IRRF 150.00. The IRRF is
        // whatever remains after rounding the gross.
        var bruto = Round(liquido / (1m - lei.Aliquota));
        return new(bruto, bruto - liquido, liquido, lei);
    }

    /// <summary>
    /// Arredonda um valor em reais no centavo, com o meio para longe do zero.
    /// </summary>
    private static decimal Round(decimal valor) => decimal.Round(valor, 2, MidpointRounding.AwayFromZero);

    /// <summary>O resultado de uma conta de JCP — por bruto ou por líquido.</summary>
    /// <param name="Aliquota">A alíquota em vigor na data do lançamento.</param>
    public sealed record ValoresDoJcp(decimal Bruto, decimal Irrf, decimal Liquido, AliquotaComVigencia Aliquota)
    {
        /// <summary>
        /// pt-BR uses a decimal comma and dot thousands, so 1234.5 in "N2" reads "1.234,50".
        /// </summary>
        private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

        /// <summary>O percentual como se lê num extrato ou numa NF: "15%", "17,5%" — nunca "15,0000%".</summary>
        public string Percentual => (Aliquota.Aliquota * 100m).ToString("0.#", Br) + "%";

        public string Frase =>$"bruto {Bruto.ToString("N2", Br)} · IRRF {Irrf.ToString("N2", Br)} ({Percentual}) · líquido {Liquido.ToString("N2", Br)}";
        public string FraseSemAliquota =>$"bruto {Bruto.ToString("N2", Br)} · IRRF {Irrf.ToString("N2", Br)} · líquido {Liquido.ToString("N2", Br)}";
    }
}
