using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma linha da cesta de cripto, com o que a TELA reforça no que está
/// selecionado: custódia, quantidade total do ativo e o alerta de regime.
/// </summary>
public sealed class CriptoLinhaVM
{
    /// <summary>A fonte de 18 casas.</summary>
    private const string Fonte18 = "0.##################";

    /// <summary>A fonte monetária.</summary>
    public const string DinheiroDaFonte = "#,0.00################";

    public CriptoLinhaVM(long id, string simbolo, decimal quantidade, decimal precoMedio,
        IReadOnlyList<string> exchanges, IReadOnlyList<string> custodias,
        string? custodiaDaLinha = null, decimal quantidadeTotalDoAtivo = 0m)
    {
        Id = id;
        Simbolo = simbolo;
        Quantidade = quantidade;
        Exchanges = exchanges;
        Custodias = custodias;
        CustodiaDaLinha = custodiaDaLinha;
        QuantidadeTotalDoAtivo = quantidadeTotalDoAtivo;
        // The 18-place format keeps up to 18 decimals without trailing zeros, so a fractional coin
        // quantity shows every digit the decimal holds.
        QuantidadeFmt = quantidade.ToString(Fonte18, Br);
        // At least two decimals, with up to 16 more only when present, so a very small average
        // price is not rounded to 0,00.
        PrecoMedioFmt = precoMedio.ToString(DinheiroDaFonte, Br);
    }

    // ═══ A CUSTÓDIA NA TELA ═══
    /// <summary>A custódia da LINHA — SÓ a dela, nunca a do ticker.</summary>
    public string? CustodiaDaLinha { get; }

    /// <summary>
    /// A custódia ESCOLHIDA no preenchimento — EDITÁVEL. Duas propriedades por
    /// motivo: a da linha serve para rotular e decidir o que oferecer; esta
    /// serve ao botão Registrar.
    /// </summary>
    public string? CustodiaEscolhida { get; set; }

    /// <summary>O que o leitor de tela lê da linha. Nunca código de regime.</summary>
    public string NomeAcessivel =>
        Simbolo + " · quantidade " + QuantidadeFmt +
        (string.IsNullOrWhiteSpace(CustodiaDaLinha) ? "" : " · custódia " + CustodiaDaLinha);
    /// <summary>A quantidade total da posição no ATIVO, entre todas as exchanges.</summary>
    public decimal QuantidadeTotalDoAtivo { get; }

    public long Id { get; }
    public string Simbolo { get; }
    public decimal Quantidade { get; }
    public string QuantidadeFmt { get; }
    public string PrecoMedioFmt { get; }
    public IReadOnlyList<string> Exchanges { get; }
    public IReadOnlyList<string> Custodias { get; }

    public string ExchangeFmt => Exchanges.Count switch
    {
        0 => "— não informada",
        1 => Exchanges[0],
        _ => string.Join(" · ", Exchanges),
    };

    /// <summary>Posição sem exchange: avisa.</summary>
    public bool SemExchange => Exchanges.Count == 0;

    /// <summary>
    /// Only the exact lower-case codes are matched; any other text falls into the last arm and is
    /// shown raw.
    /// </summary>
    public string RegimeFmt => CustodiaDaLinha switch
    {
        "nacional" => "nacional — ganho de capital, com isenção de 35 mil/mês",
        "exterior" => "exterior — Lei 14.754: 15% na realização, SEM isenção",
        "propria" => "custódia própria — o regime depende de onde o titular reside; informe na operação",
        null => "custódia não informada — o regime depende dela: custódia no Brasil tem isenção de 35 mil/mês; no exterior, 15% (Lei 14.754), sem isenção. Informe a custódia.",
        _ => "custódia desconhecida: " + CustodiaDaLinha,
    };

    /// <summary>A custódia para o rodapé do grupo (não vazia).</summary>
    public string CustodiaFmt => CustodiaDaLinha ?? "— não informada";

    /// <summary>
    /// A linha NÃO confirmou o regime (guarda do alerta e do convite). EXPLÍCITA:
    /// só nacional e exterior confirmam; uma custódia própria ou desconhecida
    /// não confirma nada.
    /// </summary>
    public bool RegimeIndeterminado => CustodiaDaLinha is not ("nacional" or "exterior");

    /// <summary>O convite aparece SÓ com a custódia em branco e quantidade diferente de zero.</summary>
    public bool PodePreencherCustodia => CustodiaDaLinha is null && Quantidade != 0m;

    public IReadOnlyList<string> OpcoesDeCustodia => CustodiaCripto.Todas;

    /// <summary>O convite, ou nada.</summary>
    public string ConviteParaPreencher =>
        PodePreencherCustodia
            ? "Informe onde esta posição está custodiada — é o que decide qual imposto se aplica."
            : "";

    // ═══ O CONTEXTO DA LINHA NO GRUPO ═══
    /// <summary>A quantidade é PARTE do total do ativo (mais de uma custódia).</summary>
    public bool ParteDeUmTodo => QuantidadeTotalDoAtivo != Quantidade;

    /// <summary>O que o leitor de tela lê desta linha: parte de um todo e o aviso de que os preços médios não se somam. SÓ numa linha que é parte de um todo.</summary>
    public string ContextoDaLinha =>
        ParteDeUmTodo
            ? $"parte de {QuantidadeTotalDoAtivo.ToString(Fonte18, Br)} {Simbolo} no total, em {Plural.De(Custodias.Count, "custódia", "custódias")} — os preços médios NÃO se somam"
            : "";

    private static readonly CultureInfo Br = new("pt-BR");
}
