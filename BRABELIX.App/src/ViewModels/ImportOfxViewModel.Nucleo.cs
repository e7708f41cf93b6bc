using System.Text.RegularExpressions;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Import.Pipeline;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// The helpers the other pieces of <see cref="ImportOfxViewModel"/> call and no piece declared:
/// digits of a number, the tags of an OFX header, what counts as a spreadsheet, the categories'
/// fiscal reading and the order of each direction's list, and whether the import may go.
/// </summary>
public sealed partial class ImportOfxViewModel
{
    /// <summary>Só os dígitos (ASCII) do texto; nulo dá vazio.</summary>
    internal static string Digitos(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// The value of an SGML tag of an OFX header (<c>&lt;TAG&gt;valor</c>, with or without the
    /// closing tag), trimmed; null when the tag is absent or empty. Case is ignored.
    /// </summary>
    public static string? ValorDaTag(string tag, string texto)
    {
        var m = Regex.Match(texto, "<" + Regex.Escape(tag) + @">\s*([^<\r\n]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        var v = m.Groups[1].Value.Trim();
        return v.Length == 0 ? null : v;
    }

    /// <summary>The same reading as <see cref="ValorDaTag"/>, for the review's header.</summary>
    private static string? Etiqueta(string tag, ref string texto) => ValorDaTag(tag, texto);

    /// <summary>What the file queue sends to the spreadsheet import instead of the OFX review.</summary>
    private static class Extrato
    {
        private static readonly string[] ExtensoesDePlanilha = { ".csv", ".xls", ".xlsx" };

        public static bool EhPlanilha(string caminho)
            => ExtensoesDePlanilha.Contains(Path.GetExtension(caminho ?? ""), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A line of a non-card file that pays a card's bill: an outflow whose memo reads as a bill
    /// payment. Only these point, by the institution the memo names, at the card the account pays.
    /// </summary>
    private static bool ItemDaConta(ItemPrevia it)
        => it.Transacao.Valor < 0 && ConciliacaoDoOpenFinance.EhPagamentoDeFatura(it.Transacao.Memo);

    /// <summary>A group's institution is the named one: the same grouped name, ignoring case and accents' absence.</summary>
    private static bool EhDaMesmaInstituicao(string? instituicaoDoGrupo, string nome)
        => !string.IsNullOrWhiteSpace(instituicaoDoGrupo)
           && (string.Equals(ArvoreDoPatrimonio.NomeDaInstituicao(instituicaoDoGrupo), nome, StringComparison.CurrentCultureIgnoreCase)
               || string.Equals(instituicaoDoGrupo.Trim(), nome, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// The import can go: a preview with lines, not yet imported, and an account to receive them —
    /// the one the file is mapped to, the one picked to map, or the one chosen in the list.
    /// </summary>
    public bool PodeImportar =>
        Previa is not null && Previa.Itens.Count > 0 && !_previaConsumida
        && (ContaMapeada is not null || ContaParaMapear > 0 || ContaEscolhida is { Id: > 0 });

    /// <summary>
    /// The fiscal treatment a category carries: its own, or else the nearest ancestor's (a child of
    /// a deductible class is deductible). <paramref name="tratamento"/> gives the one found.
    /// </summary>
    private static bool ClassificaFiscal(Categoria c, IReadOnlySet<long> comFilhas,
        IReadOnlyDictionary<long, Categoria> porId, out string? tratamento)
    {
        var atual = c;
        for (var n = 0; n < 10; n++)
        {
            if (!string.IsNullOrWhiteSpace(atual.Tratamento)) { tratamento = atual.Tratamento; return true; }
            if (atual.PaiId is not { } pai || !porId.TryGetValue(pai, out var p)) break;
            atual = p;
        }
        tratamento = null;
        return false;
    }

    /// <summary>A category with children of its own that carry a fiscal treatment (the list says «integra o fiscal»).</summary>
    private static bool TemFilhasFiscais(long id, IReadOnlySet<long> comFilhas, IReadOnlyDictionary<long, Categoria> porId)
        => comFilhas.Contains(id)
           && porId.Values.Any(f => f.PaiId == id && !string.IsNullOrWhiteSpace(f.Tratamento));

    /// <summary>The code the list row carries: the category's own code (a row never borrows its parent's).</summary>
    private static string? CodigoDaFolha(Categoria c, IReadOnlySet<long> comFilhas, IReadOnlyDictionary<long, Categoria> porId)
        => string.IsNullOrWhiteSpace(c.Codigo) ? null : c.Codigo;

    /// <summary>
    /// Where a row goes in a direction's list: the options that are not categories first, then
    /// the categories of that direction's nature (expenses for outflows, 0; income for inflows,
    /// 1), then the others, the opposite nature last. The sort is stable, so each band keeps the
    /// alphabetical order.
    /// </summary>
    private static int PosicaoNaMemoria(CategoriaDaLista c, int sentido)
        => sentido == 0 ? PosicaoDaNatureza(c, "despesa", "receita") : PosicaoDaNatureza(c, "receita", "despesa");
}
