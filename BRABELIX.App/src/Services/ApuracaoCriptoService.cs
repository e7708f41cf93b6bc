using BRABELIX.Contracts;

namespace BRABELIX.App.Services;

/// <summary>O mês apurado de cripto, por custódia.</summary>
public sealed record ApuracaoCripto(
    int Ano, int Mes,
    IReadOnlyList<ApuracaoCriptoCustodia> PorCustodia,
    int SemDono = 0)
{
    /// <summary>
    /// True when no custody has any disposal in the month, which is also the case when every
    /// disposal had no owner.
    /// </summary>
    public bool SemAlienacao => PorCustodia.Count == 0;

    /// <summary>Aviso das alienações sem dono informado, que ficaram fora desta apuração.</summary>
    public string AvisoSemDono => SemDono <= 0 ? ""
        : Plural.De(SemDono, "alienação", "alienações")
          + " de cripto neste mês SEM dono informado (da casa) ficaram fora desta apuração — "
          + "em Cripto, edite a operação e diga de quem é.";

    /// <summary>Soma do imposto de todas as custódias.</summary>
    public decimal ImpostoTotal => PorCustodia.Sum(p => p.Imposto);

    /// <summary>Soma do imposto só das custódias cujo resultado gera DARF 4600.</summary>
    public decimal ImpostoDarf4600 => PorCustodia.Where(p => p.Resultado.GeraDarf4600)
        .Sum(p => p.Imposto);

    /// <summary>Soma do ganho de todas as custódias.</summary>
    public decimal GanhoTotal => PorCustodia.Sum(p => p.Ganho);
}

/// <summary>Uma custódia do mês: volume alienado, custos, cenário e resultado do motor.</summary>
public sealed record ApuracaoCriptoCustodia(
    string Custodia,
    decimal VolumeAlienacoes,
    decimal CustoDosLotes,
    decimal CustosDaVenda,
    int Operacoes,
    CenarioCripto Cenario,
    ResultadoCripto Resultado)
{
    public decimal CustoTotal => CustoDosLotes + CustosDaVenda;
    public decimal Ganho => Resultado.Ganho;
    public decimal Imposto => Resultado.Imposto;
    public bool Isento => Resultado.Isento;
    /// <summary>
    /// Only the custody named exactly "exterior" carries this caveat; every other name gives an
    /// empty string and TemRessalva is false.
    /// </summary>
    public string Ressalva => Custodia == "exterior"
        ? "PROVISÓRIO: apurado com o preço gravado em BRL — sem PTAX, sem compensação de perdas e "
          + "sem crédito do imposto pago no exterior (Lei 14.754/2023, arts. 2º–4º). O BRABELIX ainda "
          + "não faz a apuração completa de cripto no exterior; confira com quem assina antes de recolher."
        : "";
    public bool TemRessalva => Ressalva.Length > 0;
}
