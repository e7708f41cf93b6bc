using System.Globalization;
using BRABELIX.Contracts;

namespace BRABELIX.App.Services;

/// <summary>Apuração de um ano-calendário: o que ENTRA no bolo e o resultado saindo dele.</summary>
public sealed record ApuracaoExteriorAno(
    int Ano,
    decimal PerdaEntrando,
    ResultadoExterior Resultado,
    // Aplicações do ano SEM dono: ficam fora da apuração (sem pessoa, sem regra aplicável).
    // Não são contadas como rendimento NEM como venda; o AvisoSemDono fala delas para o despachante.
    int SemDono = 0,
    // Itens sem valor de venda/resgate e em que o usuário LIGOU a apuração mesmo assim:
    // ninguém verificou se houve rendimento. Entram na apuração (custo +, alíquota 0); o
    // despachante deve conferir antes de declarar — o AvisoNaoRemunerada fala deles.
    IReadOnlyList<string>? NaoRemuneradasComRendimento = null,
    // A apuração veio da DECLARAÇÃO importada, e não dos eventos do BRABELIX. Neste caso, os
    // eventos registrados desse mesmo ano ficam conciliados como «já contidos na declaração» —
    // mostrar como se tivessem entrado de novo seria contar duas vezes.
    int Declaradas = 0,
    // Eventos do BRABELIX no ano que NÃO entraram na apuração por estarem guardados na declaração
    // (com a Declaradas: como saber se a declaração cobriu TUDO ou se falta algo).
    int EventosForaPelaDeclaracao = 0)
{
    /// <summary>para a próxima (Art. 9º, § 2º, in fine)</summary>
    public decimal PerdaSaindo => Resultado.PerdaACompensar;

    /// <summary>
    /// Any positive count of declared items marks the year as taken from the imported return. A
    /// zero or negative count does not.
    /// </summary>
    public bool EhDaDeclaracao => Declaradas > 0;

    /// <summary>
    /// Only Declaradas decides whether this warning appears; the count of left-out events and the
    /// outgoing loss are just appended to it. When PerdaSaindo is zero or negative, the sentence
    /// ends with a bare period.
    /// </summary>
    public string AvisoDeclarado => Declaradas != 0
        ? $"{Ano} segue o resultado guardado da declaração importada ({Plural.De(Declaradas, "aplicação", "aplicações")}, o Rendimento ou Perda de cada uma)" +
          (EventosForaPelaDeclaracao > 0
              ? $"; {Plural.De(EventosForaPelaDeclaracao, "rendimento ou venda registrado", "rendimentos ou vendas registrados")} no BRABELIX neste ano {(EventosForaPelaDeclaracao == 1 ? "ficou" : "ficaram")} fora, para não contar duas vezes"
              : "") +
          (PerdaSaindo > 0
              ? ". A perda a compensar no fim do ano é " + PerdaSaindo.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")) + ": compensa com os rendimentos dos anos seguintes, uma única vez (Lei 14.754/2023, art. 9º, §§ 2º e 3º)."
              : ".")
        : "";

    public string AvisoNaoRemunerada
    {
        get
        {
            // A null list and an empty list both give an empty warning, so the caller never sees a
            // blank contradiction notice.
            var lista = NaoRemuneradasComRendimento;
            return lista is { Count: > 0 }
                ? ApuracaoExteriorService.AvisoDeContradicao(lista, $"em {Ano}")
                : "";
        }
    }

    /// <summary>
    /// A zero or negative SemDono gives an empty string. The message never prints a count of zero
    /// items.
    /// </summary>
    public string AvisoSemDono => SemDono > 0
        ? $"{Plural.De(SemDono, "aplicação", "aplicações")} no exterior SEM dono, com movimento em {Ano}, ficaram fora desta apuração — " +
          "vincule-as acima («Vincular à pessoa escolhida»)."
        : "";
}
