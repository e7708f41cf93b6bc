using System.Globalization;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Um evento vimo, pronto para colocar na tela: o valor em moeda, a data do jeito
/// daqui. Quem apresenta mostra a palavra do Vocabulario. A apresentação vive no vimo.
/// <para>
/// <see cref="TemOrigem"/> e o <see cref="OrigemTxt"/> dizem DE ONDE esta linha veio — a sua
/// origem — para a tela mostrar no rodapé («do extrato: Itaú · 5/3/2026 COMPRA REND PAGO PELO
/// APLIC AUT MAIS» / «lançado aqui»).
/// </para>
/// </summary>
public sealed record EventoLinhaVM(EventoAplicacao E, long? LancamentoId = null,
                                   long? ContaId = null, string? Conta = null,
                                   string? Descricao = null)
{
    /// <summary>
    /// A fixed culture, so 1234.5 always shows as "1.234,50" whatever the system locale.
    /// </summary>
    private static readonly CultureInfo BrE = new("pt-BR");

    /// <summary><c>false</c> quando você lançou o dinheiro aqui e ele não veio de conta
    /// corrente alguma.</summary>
    public bool TemOrigem => LancamentoId.HasValue;

    /// <summary>O que vai ao rodapé da mesa: de onde veio este evento.</summary>
    public string OrigemTxt => LancamentoId.HasValue
        ? $"do extrato: {Conta} · {(string.IsNullOrWhiteSpace(Descricao) ? "sem descrição" : Descricao)}"
        : "lançado aqui";

    /// <summary>
    /// The raw domain date stays available alongside DataFmt, for anything that needs the
    /// unformatted value.
    /// </summary>
    public string Data => E.Data;
    public string DataFmt => DataDoDominio.ParaTela(E.Data);

    /// <summary>
    /// Unknown types fall back to the raw domain word rather than failing.
    /// </summary>
    public string TipoTxt => E.Tipo switch
    {
        "aporte" => "Aporte",
        "rendimento" => "Rendimento",
        "resgate" => "Resgate",
        "come_cotas" => "Come-cotas (retido)",
        "ir_retido" => "IR retido na fonte",
        _ => E.Tipo
    };

    public string ValorFmt => E.Valor.ToString("N2", BrE);
}
