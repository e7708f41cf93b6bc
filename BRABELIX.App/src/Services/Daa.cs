using System.Collections.Generic;
using System.Linq;
using BRABELIX.Contracts;

namespace BRABELIX.App.Services;

/// <summary>
/// O que uma declaração JÁ ENTREGUE diz que entregou — e o ajuste do dono por cima.
///
/// <para><b>Lido</b> é o que saiu do documento, do lançamento, da soma. <b>Efetivo</b>
/// é o que vale para o cálculo: <c>Ajuste ?? Lido</c>.</para>
///
/// <para><c>Campo</c> é o nome na máquina (<c>rend_trib</c>, contadores incluídos).
/// <c>EhContagem</c> separa o contador do valor para a tela não formatar dinheiro onde
/// vai uma quantidade.</para>
/// </summary>
public sealed record ItemDaa(
    string Campo,
    string Rotulo,
    decimal Lido,
    string Origem,
    decimal? Ajuste,
    bool EhContagem = false)
{
    /// <summary>O que efetivamente entra na conta.</summary>
    public decimal Efetivo => Ajuste ?? Lido;
}

/// <summary>Uma PESSOA na casa e o que o seu CPF recebeu no ano. Quem não tem pessoa
/// associada cai no balde «contas sem dono».</summary>
public sealed record RendaDoCpf(
    long? PessoaId,
    string Nome,
    string CpfTxt,
    bool EhTitular,
    decimal Tributaveis,
    decimal CarnePago)
{
    /// <summary>
    /// A null PessoaId takes priority, so EhTitular is ignored for the ownerless bucket.
    /// </summary>
    public string PapelTxt => PessoaId is null ? "contas sem dono" : EhTitular ? "titular" : "dependente";
}

/// <summary>
/// A leitura inteira de UM ano da DAA — todas as fontes, um campo só de cada vez.
///
/// <para><b>TitularId</b> é o recorte por pessoa; <c>null</c> → a casa inteira, e
/// <c>DeQuem</c> o diz.</para>
///
/// <para><c>InstrucaoDedutivelPorBeneficiario</c> é o teto de instrução rateado
/// (<c>null</c> = não rateou). Só vai para o cenário quando o dono não ajustou o campo
/// <c>instrucao</c>.</para>
/// </summary>
public sealed record LeituraDaa(
    int Ano,
    IReadOnlyList<ItemDaa> Itens,
    IReadOnlyList<string> Ressalvas,
    long? TitularId = null,
    string DeQuem = "a casa inteira, sem recorte por pessoa",
    decimal? InstrucaoDedutivelPorBeneficiario = null,
    IReadOnlyList<RendaDoCpf>? PorCpf = null)
{
    /// <summary>
    /// Single throws if the field is missing from Itens or appears twice, so every field read by
    /// Cenario must occur exactly once.
    /// </summary>
    public decimal V(string campo) => Itens.Single(i => i.Campo == campo).Efetivo;

    /// <summary>O cenário que alimenta a comparação, montado com os valores efetivos
    /// do ano.</summary>
    public CenarioDaa Cenario() => new(
        Ano, V("rend_trib"), V("inss"), (int)V("dependentes"), V("pgbl"), V("saude"),
        V("instrucao"), V("irrf"), V("carne_pago"), V("doacao_eca"),
        V("renda_ampla"), V("excluido"), V("ir_exclusivo"), V("ir_definitivo"),
        V("dividendos"), V("irrf_dividendos"), Caso: $"daa-{Ano}",
        InstrucaoDedutivelPorBeneficiario: Itens.Single(i => i.Campo == "instrucao").Ajuste is null
            ? InstrucaoDedutivelPorBeneficiario
            : null);
}
