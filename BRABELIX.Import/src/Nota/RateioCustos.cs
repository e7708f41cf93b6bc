/*
 * Splits a total cost over trades in proportion to each trade's absolute value, rounded to cents,
 * and makes the parts add up exactly to the total.
 */
namespace BRABELIX.Import.Nota
{
    public static class RateioCustos
    {
        public static IReadOnlyList<decimal> Ratear(decimal custosTotal, IReadOnlyList<decimal> valores)
        {
            int n = valores.Count;
            var rateio = new decimal[n];
            if (n == 0) return rateio;

            decimal valorTotal = valores.Sum(v => Math.Abs(v));
            // An empty list, a zero cost or all-zero values yields only zeros.
            if (custosTotal == 0m || valorTotal == 0m) return rateio;

            decimal somaArredondada = 0m;
            for (int i = 0; i < n; i++)
            {
                rateio[i] = Math.Round(custosTotal * Math.Abs(valores[i]) / valorTotal, 2, MidpointRounding.AwayFromZero);
                somaArredondada += rateio[i];
            }

            // For example, 10.00 over 100, 100, 100 rounds to 3.33 each, for 9.99. The 0.01
            // residue goes to the largest absolute value, the first on ties, giving 3.34, 3.33,
            // 3.33.
            decimal residuo = custosTotal - somaArredondada;
            if (residuo != 0m)
            {
                int maior = 0;
                decimal maiorValor = Math.Abs(valores[0]);
                for (int i = 1; i < n; i++)
                    if (Math.Abs(valores[i]) > maiorValor) { maiorValor = Math.Abs(valores[i]); maior = i; }
                rateio[maior] += residuo;
            }

            return rateio;
        }
    }
}
