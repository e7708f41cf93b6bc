using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.App.Views;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Próximo vencimento da tela inicial, contrato inteiro: quando e a conta do pagamento, quando
/// existem, entram no detalhe.
/// </summary>
public sealed record VencimentoDoPainelVM(VencimentoNoPainel V, string? Quando = null, string? Conta = null, MarcaDaInstituicao? Marca = null)
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Quando e de onde, em texto bruto (sem a marca, que a tela desenha por cor): o detalhe do item
    /// pendente. Une o que existe, com ponto central; vazio quando o vencimento não tem de onde vir.
    /// </summary>
    public string DetalheFmt => string.Join(" · ", new[] { Quando, Conta }.Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>Tem o que mostrar? A tela só acrescenta a linha quando tem.</summary>
    public bool TemDetalhe => DetalheFmt.Length > 0;

    // "dd/MM"; a data crua quando não está no formato ISO.
    public string DataFmt => DateTime.TryParseExact(V.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        ? d.ToString("dd/MM", Br) : V.Data;

    /// <summary>
    /// A data com o ano ("dd/MM/yyyy") quando o vencimento cai em outro ano que o de hoje; senão, a de <see cref="DataFmt"/>.
    /// <paramref name="hojeIso"/> é a data de hoje no formato ISO.
    /// </summary>
    public string DataComAno(string hojeIso)
        => V.Data.Length >= 4 && hojeIso.Length >= 4
            && V.Data[..4] != hojeIso[..4]
            && DateTime.TryParseExact(V.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy", Br) : DataFmt;

    // Descrição: o que o usuário preencheu ou, na falta, o rótulo do tipo.
    public string Descricao => V.Descricao.Length > 0 ? V.Descricao : RotuloDoSlug.De(V.Tipo);
    /// <summary>
    /// Zero shows a dash rather than "R$ 0,00", so a due date with no amount reads as unknown
    /// instead of free.
    /// </summary>
    public string ValorFmt => V.Valor != 0m ? V.Valor.ToString("C2", Br) : "—";
    public bool Negativo => V.Valor < 0m;

    /// <summary>
    /// Screen-reader text: date, description and amount, plus the detail only when there is one, so
    /// no dangling separator.
    /// </summary>
    public string NomeAcessivel => $"{DataFmt} · {Descricao} · {ValorFmt}" + (TemDetalhe ? " · " + DetalheFmt : "");
}
