using BRABELIX.Contracts;
using BRABELIX.Data;
using BRABELIX.Motores;

namespace BRABELIX.App.Services;

/// <summary>Uma parcela de encargo abatida na apuração do carnê-leão.</summary>
public sealed record AbatimentoCarne(string Bem, string Categoria, decimal Valor);

/// <summary>
/// Apuração do carnê-leão de um mês: renda bruta, lançamentos, cenário e resultado do motor,
/// encargos abatidos e deduções pessoais informadas.
/// </summary>
public sealed record ApuracaoCarne(
    int Ano, int Mes, decimal RendaBruta, int Lancamentos,
    CenarioCarne Cenario, ResultadoCarne Resultado, IReadOnlyList<AbatimentoCarne> Abatimentos,
    int SemDono = 0, decimal DeducoesPessoais = 0m, decimal SimplificadoDoMes = 0m,
    decimal PorDependente = 0m, DeducoesPessoaisDoMes? Pessoais = null)
{
    /// <summary>Soma dos encargos abatidos, calculada na criação da apuração.</summary>
    public decimal TotalEncargos { get; } = Abatimentos.Sum(a => a.Valor);

    /// <summary>
    /// Avisa quando há recebimento de carnê-leão em CONTA SEM DONO neste mês: ele NÃO entra nesta apuração.
    /// </summary>
    public string AvisoSemDono => SemDono <= 0
        ? ""
        : Plural.De(SemDono, "recebimento", "recebimentos")
          + " de carnê-leão neste mês em conta SEM dono ficaram fora desta apuração — dê dono à conta em "
          + "Cadastros › Contas e apure de novo.";

    /// <summary>Mês sem nenhum lançamento.</summary>
    public bool SemRendimento => Lancamentos == 0;

    /// <summary>A base líquida do resultado do motor.</summary>
    public decimal BaseLiquida => Resultado.BaseLiquida;

    /// <summary>O imposto DESTE mês.</summary>
    public decimal Imposto => Resultado.Imposto;

    /// <summary>O quanto de dedução entrou efetivamente = renda bruta − base líquida.</summary>
    public decimal DeducaoEfetiva => RendaBruta - Resultado.BaseLiquida;

    /// <summary>A parte da dedução efetiva que não vem dos encargos abatidos (nunca negativa).</summary>
    public decimal DescontoSimplificado => Math.Max(0m, DeducaoEfetiva - TotalEncargos);

    /// <summary>As deduções pessoais foram usadas quando existem e não ficam abaixo do simplificado do mês.</summary>
    public bool UsouDeducoesPessoais => DeducoesPessoais > 0 && DeducoesPessoais >= SimplificadoDoMes;
}

/// <summary>As deduções pessoais informadas para o mês: dependentes, pensão e INSS.</summary>
public sealed record DeducoesPessoaisDoMes(int Dependentes, decimal Pensao, decimal Inss)
{
    /// <summary>Nada informado.</summary>
    public bool Vazias => Dependentes <= 0 && Pensao <= 0 && Inss <= 0;
}

/// <summary>Apuração de UM CPF. PessoaId nulo = a conta era SEM dono.</summary>
public sealed record ApuracaoCarneDoCpf(long? PessoaId, string Nome, string CpfTxt, ApuracaoCarne Apuracao)
{
    /// <summary>
    /// True for the record whose account had no owner; its income is the one the AvisoSemDono
    /// warning on the monthly assessment reports as left out of the calculation.
    /// </summary>
    public bool SemDono => PessoaId is null;
}
