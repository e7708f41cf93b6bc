using System;

namespace BRABELIX.Data.Services;

// A CONTA DE QUATRO OPERAÇÕES.
//
//   Sobra = Receita - Despesa
//   Caixa = Caixa_anterior + Sobra
//
// Receita e Despesa são o que o plano de contas declara ser Receita e Despesa.
// Nada além disso entra aqui. É essa é a decisão que faz o mês fechar: o valor
// de foraDoResultado passa por fora — não é receita nem despesa.

public sealed record ResultadoDoPeriodo(
    string De, string Ate,
    decimal Receita, decimal Despesa,
    decimal ForaQueSaiu, decimal ForaQueEntrou,
    int MesesComDado, int Lancamentos,
    int SemCategoria,
    decimal CreditoSemCategoria,
    int DataImpossivel = 0,
    decimal ValorDataImpossivel = 0,
    decimal DasEmpresas = 0, decimal ParaAsEmpresas = 0,
    decimal ParaOsSocios = 0, decimal DosSocios = 0,
    decimal Aberturas = 0,
    decimal ContrapartidaDaPlanilha = 0)
{
    // O que passou por fora do resultado, descontado o crédito sem categoria
    // e a contrapartida da planilha.
    public decimal ForaDoResultado =>
        ForaQueSaiu - ForaQueEntrou - CreditoSemCategoria - ContrapartidaDaPlanilha;

    // O que ficou de fora, somando os dois lados. Útil quando a pergunta é
    // "quanto a Fonte percorreu", não "quanto ela mexeu".
    public decimal ForaQueAndou => ForaQueSaiu + ForaQueEntrou;

    /// <summary>
    /// Each side is checked separately rather than testing ForaDoResultado, because the two sides
    /// can cancel. For example, 500 out and 500 in gives ForaDoResultado of 0 when the other terms
    /// are zero, yet this still reports movement outside the result.
    /// </summary>
    public bool ForaTemAlgo => ForaQueSaiu != 0m || ForaQueEntrou != 0m;
    /// <summary>
    /// This tests the amount, not the count, so it can differ from TemSemCategoria. Any nonzero
    /// value counts, including a negative one.
    /// </summary>
    public bool TemCreditoSemCategoria => CreditoSemCategoria != 0m;

    // Lançamento sem categoria é a MESMA COISA em duas medidas diferentes — conta um por um, soma em reais. Guardar as duas NÃO é as duas
    // dizerem coisas diferentes sobre o mesmo mês: é dizer, cada uma no seu idioma, que o mesmo buraco tem dois tamanhos.
    public bool TemSemCategoria => SemCategoria > 0;

    // A cara larga do buraco: um, quantos. ValorDataImpossivel traz a régua do outro lado: quanto.
    public bool TemDataImpossivel => DataImpossivel > 0;

    // Sobra é receita menos despesa: sem precisar saber o sinal
    // das contas.
    public decimal Sobra => Receita - Despesa;

    // Quanto da receita sobrou. Sem receita não há taxa — é indefinido,
    // não zero. Arredonda em quatro casas para não aparecer 29,666666666666668%
    // na tela.
    public decimal? TaxaDePoupanca =>
        Receita > 0m ? Math.Round(Sobra / Receita, 4, MidpointRounding.AwayFromZero) : null;

    // Se o período caiu no nada. Uma resposta de "sem dados" aqui é tão
    // enganosa quanto zero — significa "não sei", não "está tudo certo".
    public bool TemDado => Lancamentos > 0;
}
