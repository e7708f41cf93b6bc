using BRABELIX.Data.Domain;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>
/// Uma cota (ou preço) achada na base para uma data: o valor, o dia de verdade dele, o dia pedido,
/// a fonte (<c>snapshot</c> ou <c>manual</c>) e o serviço que a trouxe, quando se sabe.
/// </summary>
public sealed record CotaEncontrada(decimal Cota, string DataUsada, string DataPedida, string Fonte, string? Provedor)
{
    /// <summary>A cota é de um dia anterior ao pedido (fim de semana, feriado, dia sem pregão).</summary>
    public bool Recuou => !string.Equals(DataUsada, DataPedida, StringComparison.Ordinal);

    /// <summary>De onde a cota veio, para a pessoa.</summary>
    public string Origem => Fonte == "manual"
        ? "cota informada à mão"
        : string.IsNullOrWhiteSpace(Provedor) ? "cota da fonte oficial" : "cota de " + Provedor;

    /// <summary>O dia que a cotação guardada tem; sem ele, o dia em que foi procurada.</summary>
    public static string DataReal(CotacaoLocal c, string procurada)
        => string.IsNullOrWhiteSpace(c.Data) ? procurada : c.Data;
}

/// <summary>Um fundo como a base de cotas o conhece: o CNPJ e, quando há, a subclasse.</summary>
public sealed record ChaveDeFundo(string Cnpj, string Subclasse)
{
    /// <summary>A chave do fundo no bloco de cotas e na base: o CNPJ pontuado, «|», a subclasse.</summary>
    public string Ref => CnpjDoFundo.Chave(Cnpj, Subclasse);
}
