using System;
using BRABELIX.Contracts;

namespace BRABELIX.Motores
{
    /// <summary>
    /// Tabela Progressiva Mensal do IR retido na fonte, transcrita por período
    /// de vigência a partir de 2007. Valores novos entram aqui como constantes
    /// novas, com a competência de vigência gravada.
    /// </summary>
    public static class TabelaProgressivaMensal
    {
        /// <summary>Transcrita a partir de 2007 — Lei n.º 11.482, de 31 de maio de 2007.</summary>
        public const int PrimeiroAnoComTabela = 2007;

        /// <summary>Uma faixa vale enquanto a base é menor ou igual ao teto (última: ilimitada).</summary>
        private readonly record struct Faixa(decimal Ate, decimal Aliquota, decimal Parcela);

        // Ano de 2007.
        private static readonly Faixa[] Vig2007 =
        [
            new(1313.69m, 0.000m, 0m),
            new(2625.12m, 0.150m, 197.05m),
            new(decimal.MaxValue, 0.275m, 525.19m)
        ];

        // Ano de 2008.
        private static readonly Faixa[] Vig2008 =
        [
            new(1372.81m, 0.000m, 0m),
            new(2743.25m, 0.150m, 205.92m),
            new(decimal.MaxValue, 0.275m, 548.82m)
        ];

        // Ano de 2009.
        private static readonly Faixa[] Vig2009 =
        [
            new(1434.59m, 0.000m, 0m),
            new(2150.00m, 0.075m, 107.59m),
            new(2866.70m, 0.150m, 268.84m),
            new(3582.00m, 0.225m, 483.84m),
            new(decimal.MaxValue, 0.275m, 662.94m)
        ];

        // Ano de 2010.
        private static readonly Faixa[] Vig2010 =
        [
            new(1499.15m, 0.000m, 0m),
            new(2246.75m, 0.075m, 112.43m),
            new(2995.70m, 0.150m, 280.94m),
            new(3743.19m, 0.225m, 505.62m),
            new(decimal.MaxValue, 0.275m, 692.78m)
        ];

        // Ano de 2011.
        private static readonly Faixa[] Vig2011 =
        [
            new(1566.61m, 0.000m, 0m),
            new(2347.85m, 0.075m, 117.49m),
            new(3130.51m, 0.150m, 293.58m),
            new(3911.63m, 0.225m, 528.37m),
            new(decimal.MaxValue, 0.275m, 723.95m)
        ];

        // Ano de 2012.
        private static readonly Faixa[] Vig2012 =
        [
            new(1637.11m, 0.000m, 0m),
            new(2453.50m, 0.075m, 122.78m),
            new(3271.38m, 0.150m, 306.80m),
            new(4087.65m, 0.225m, 552.15m),
            new(decimal.MaxValue, 0.275m, 756.53m)
        ];

        // Ano de 2013.
        private static readonly Faixa[] Vig2013 =
        [
            new(1710.78m, 0.000m, 0m),
            new(2563.91m, 0.075m, 128.31m),
            new(3418.59m, 0.150m, 320.60m),
            new(4271.59m, 0.225m, 577.00m),
            new(decimal.MaxValue, 0.275m, 790.58m)
        ];

        // 1º/1/2014 a 31/3/2015.
        private static readonly Faixa[] Vig2014 =
        [
            new(1787.77m, 0.000m, 0m),
            new(2679.29m, 0.075m, 134.08m),
            new(3572.43m, 0.150m, 335.03m),
            new(4463.81m, 0.225m, 602.96m),
            new(decimal.MaxValue, 0.275m, 826.15m)
        ];

        // 1º/4/2015 a 30/4/2023.
        private static readonly Faixa[] Vig2015Abr =
        [
            new(1903.98m, 0.000m, 0m),
            new(2826.65m, 0.075m, 142.80m),
            new(3751.05m, 0.150m, 354.80m),
            new(4664.68m, 0.225m, 636.13m),
            new(decimal.MaxValue, 0.275m, 869.36m)
        ];

        // 1º/5/2023 a 31/1/2024: isenção até R$ 2.112,00; as demais faixas
        // seguem as do período anterior, com novas parcelas a deduzir.
        private static readonly Faixa[] Vig2023Mai =
        [
            new(2112.00m, 0.000m, 0m),
            new(2826.65m, 0.075m, 158.40m),
            new(3751.05m, 0.150m, 370.40m),
            new(4664.68m, 0.225m, 651.73m),
            new(decimal.MaxValue, 0.275m, 884.96m)
        ];

        // 1º/2/2024 a 30/4/2025: isenção até R$ 2.259,20; a base da última
        // faixa, R$ 4.664,68, segue a do período anterior.
        private static readonly Faixa[] Vig2024 =
        [
            new(2259.20m, 0.000m, 0m),
            new(2826.65m, 0.075m, 169.44m),
            new(3751.05m, 0.150m, 381.44m),
            new(4664.68m, 0.225m, 662.77m),
            new(decimal.MaxValue, 0.275m, 896.00m)
        ];

        // A partir de 1º/5/2025: isenção até R$ 2.428,80; as demais faixas
        // seguem as do período anterior, com novas parcelas a deduzir.
        private static readonly Faixa[] Vig2025 =
        [
            new(2428.80m, 0.000m, 0m),
            new(2826.65m, 0.075m, 182.16m),
            new(3751.05m, 0.150m, 394.16m),
            new(4664.68m, 0.225m, 675.49m),
            new(decimal.MaxValue, 0.275m, 908.73m)
        ];

        private static Faixa[] Vigente(Competencia c)
        {
            // The checks run from the newest period to the oldest, and each later condition relies
            // on the earlier ones having already caught the later months. For example, "c.Ano ==
            // 2025" below only ever sees January to April 2025. Reordering these blocks silently
            // picks the wrong table.
            if (c.Ano > 2025 || (c.Ano == 2025 && c.Mes >= 5))
            {
                return Vig2025;
            }

            if (c.Ano == 2025 || (c.Ano == 2024 && c.Mes >= 2))
            {
                return Vig2024;
            }

            if (c.Ano == 2024 || (c.Ano == 2023 && c.Mes >= 5))
            {
                return Vig2023Mai;
            }

            if (c.Ano > 2015 || (c.Ano == 2015 && c.Mes >= 4))
            {
                return Vig2015Abr;
            }

            if (c.Ano >= 2014)
            {
                return Vig2014;
            }

            // A competence before 2007 throws instead of borrowing the nearest year's table. The
            // caller must handle this exception for old competences.
            return c.Ano switch
            {
                2013 => Vig2013,
                2012 => Vig2012,
                2011 => Vig2011,
                2010 => Vig2010,
                2009 => Vig2009,
                2008 => Vig2008,
                2007 => Vig2007,
                _ => throw new ArgumentOutOfRangeException(nameof(c),
                    $"O BRABELIX não tem a tabela progressiva mensal de {c.Mes:00}/{c.Ano}: a série transcrita começa em 01/{PrimeiroAnoComTabela} " +
                    $"(Lei 11.482/2007). A competência não é apurada com a tabela de outro ano.")
            };
        }

        /// <summary>
        /// IR retido da competência pela fórmula da tabela vigente:
        /// (alíquota x base de cálculo) - parcela a deduzir, em centavos,
        /// com arredondamento para longe do zero. Piso em zero — nunca
        /// devolve negativo.
        /// </summary>
        public static decimal Imposto(decimal baseCalculo, Competencia c)
        {
            // Only the table in force in the competence's own month is used, with no annual
            // adjustment.
            var tabela = Vigente(c);
            foreach (var faixa in tabela)
            {
                if (baseCalculo <= faixa.Ate)
                {
                    // The first band whose ceiling holds the base applies, so the bands must stay
                    // in ascending order. For a base of 3000.00 from May 2025, the result is 0.150
                    // x 3000.00 - 394.16 = 55.84. Math.Max keeps the result at zero when the
                    // product falls below the deduction, as it does for a zero or negative base.
                    return Math.Max(0m, Round2((faixa.Aliquota * baseCalculo) - faixa.Parcela));
                }
            }

            return 0m;
        }

        /// <summary>
        /// Imposto anual pela tabela anual do exercício (soma das 12 tabelas
        /// mensais), aplicada sobre a base anual acumulada:
        /// (alíquota x base anual) - parcela anual a deduzir, em centavos.
        /// Piso em zero — nunca devolve negativo.
        /// </summary>
        public static decimal ImpostoAnual(decimal baseAnual, Competencia c)
        {
            // The annual table is rebuilt from the twelve monthly tables on every call. It can
            // throw InvalidOperationException for a year whose monthly tables differ in band count
            // or rates, and ArgumentOutOfRangeException for years before 2007.
            foreach (var faixa in TabelaAnualPelaSoma(c.Ano))
            {
                if (baseAnual <= faixa.Ate)
                {
                    return Math.Max(0m, Round2((faixa.Aliquota * baseAnual) - faixa.Parcela));
                }
            }

            return 0m;
        }

        /// <summary>
        /// Tabela anual derivada das 12 tabelas mensais do ano: o teto e a
        /// parcela a deduzir de cada faixa são a soma dos valores mensais; a
        /// alíquota é a de dezembro. Exige que todos os meses tenham as mesmas
        /// faixas e alíquotas.
        /// </summary>
        private static Faixa[] TabelaAnualPelaSoma(int ano)
        {
            // December's table sets the band count and the rates of the annual table. The loop
            // below only sums the other months' ceilings and deductions onto it.
            var t12 = Vigente(new Competencia(ano, 12));
            var anual = new Faixa[t12.Length];
            for (var i = 0; i < t12.Length; i++)
            {
                // The ceiling and the deduction start at zero for each band and accumulate all
                // twelve months. For 2007, the first annual ceiling is 12 x 1313.69 = 15764.28,
                // and the second band's annual deduction is 12 x 197.05 = 2364.60.
                decimal ate = 0;
                decimal parcela = 0;
                for (var mes = 1; mes <= 12; mes++)
                {
                    var tm = Vigente(new Competencia(ano, mes));
                    // This guard compares only the band count and the rates, not the ceilings. A
                    // year that changes tables mid-year still passes and gets mixed sums. In 2023,
                    // January to April use Vig2015Abr and May to December use Vig2023Mai, with
                    // five bands and equal rates in each, so the annual first ceiling is 4 x
                    // 1903.98 + 8 x 2112.00 = 24511.92.
                    if (tm.Length != t12.Length || tm[i].Aliquota != t12[i].Aliquota)
                    {
                        throw new InvalidOperationException(
                            $"As tabelas mensais de {ano} não têm as mesmas faixas — a soma do art. 15 não se aplica sem regra própria.");
                    }

                    // The last band's ceiling is decimal.MaxValue, and adding to it would throw
                    // OverflowException. Once a month reports an unlimited ceiling, the annual
                    // ceiling stays at MaxValue. Only bounded ceilings are summed.
                    ate = tm[i].Ate == decimal.MaxValue
                        ? decimal.MaxValue
                        : ate == decimal.MaxValue ? ate : ate + tm[i].Ate;
                    parcela += tm[i].Parcela;
                }

                anual[i] = new Faixa(ate, t12[i].Aliquota, parcela);
            }

            return anual;
        }

        /// <summary>Teto da primeira faixa da tabela anual do exercício.</summary>
        public static decimal TetoAnualPrimeiraFaixa(int ano) =>
            TabelaAnualPelaSoma(ano)[0].Ate;

        /// <summary>
        /// Teto da 1ª faixa da tabela do PRÓPRIO mês (teto vigente em cada
        /// competência).
        /// </summary>
        public static decimal TetoPrimeiraFaixa(Competencia c) => Vigente(c)[0].Ate;

        // Desconto simplificado mensal: 25% do teto da primeira faixa da
        // tabela vigente na competência.
        public static decimal SimplificadoMensal(Competencia c) =>
            Round2(0.25m * TetoPrimeiraFaixa(c));

        /// <summary>
        /// Midpoints round away from zero, so 0.125 becomes 0.13, whereas Math.Round's default
        /// banker's rounding would give 0.12.
        /// </summary>
        private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }
}
