using System.Collections.Generic;
using System.Linq;

namespace BRABELIX.Data.Services
{
    /// <summary>
    /// O espelho de um mês pelo jeito Kakeibo: o consumo do mês aberto em grupos (<see cref="Grupos"/>),
    /// o movimento fora da Cesta (o que saiu e o que entrou), o que não caiu em grupo nenhum
    /// (<see cref="SemClassificacao"/>) e os lançamentos com data impossível.
    /// </summary>
    public sealed record VisaoKakeibo(
        string Competencia, IReadOnlyList<FatiaKakeibo> Grupos, decimal TotalDeConsumo,
        decimal ForaQueSaiu, decimal ForaQueEntrou,
        decimal SemClassificacao, int LancamentosSemClassificacao, int LancamentosNoMes,
        int LancamentosComDataImpossivel = 0, decimal ValorComDataImpossivel = 0m,
        decimal SemClasseQueSaiu = 0m, decimal SemClasseQueEntrou = 0m)
    {
        /// <summary>O movimento do FORA DA CESTA: o que saiu — o que entrou.</summary>
        public decimal ForaDaCesta => ForaQueSaiu - ForaQueEntrou;

        /// <summary>O valor que andou o mês todo fora da Cesta (saída + entrada).</summary>
        public decimal ForaQueAndou => ForaQueSaiu + ForaQueEntrou;

        /// <summary>True quando o mês teve movimento fora da Cesta.</summary>
        public bool ForaTemAlgo => ForaQueSaiu != 0m || ForaQueEntrou != 0m;

        /// <summary>True quando há algo a mostrar no mês — lançamentos no mês ou com data impossível.</summary>
        public bool TemLancamento => LancamentosNoMes + LancamentosComDataImpossivel > 0;

        /// <summary>True quando parte dos lançamentos tem data impossível.</summary>
        public bool TemDataImpossivel => LancamentosComDataImpossivel > 0;

        /// <summary>True quando há lançamento que não caiu em grupo nenhum.</summary>
        public bool TemSemClassificacao => LancamentosSemClassificacao > 0;

        /// <summary>
        /// O valor de um grupo pelo nome; zero quando o grupo não está no mês.
        /// </summary>
        public decimal Do(string grupo) => Grupos.FirstOrDefault(g => g.Grupo == grupo)?.Valor ?? 0m;
    }
}
