using System.Globalization;
using MiniExcelLibs;

namespace BRABELIX.Data.Services;

/// <summary>
/// O papel dos relatórios para fora da tela: os números no formato da casa (pt-BR) e a escrita de
/// um <see cref="DocumentoDePapel"/> em PDF (<see cref="PapelPdf"/>) ou em planilha xlsx.
/// </summary>
public static class PapelService
{
    public static readonly CultureInfo Br = PapelPdf.Br;

    /// <summary>Dinheiro em reais, «R$ 1.234,50»; sem valor, o traço da ausência.</summary>
    public static string Dinheiro(decimal? v) => v is { } x ? x.ToString("C2", Br) : DocumentoDePapel.Ausencia;

    /// <summary>Uma fração como percentual com uma casa: 0,125 → «12,5%».</summary>
    public static string Percentual(decimal? fracao) => fracao is { } f ? f.ToString("P1", Br) : DocumentoDePapel.Ausencia;

    public static void EscreverPdf(DocumentoDePapel doc, string caminho) => PapelPdf.Escrever(doc, caminho);

    /// <summary>
    /// A planilha: uma aba por seção, com o título e o período no alto e a nota da seção no fim.
    /// A célula que a linha acompanha de número sai como número; as outras, como o texto do papel.
    /// </summary>
    public static void EscreverXlsx(DocumentoDePapel doc, string caminho)
    {
        var abas = new Dictionary<string, object>();
        foreach (var secao in doc.Secoes)
        {
            var linhas = new List<Dictionary<string, object?>>
            {
                Linha([doc.Titulo]), Linha([doc.Periodo]), Linha([]),
            };
            foreach (var l in secao.Linhas)
                linhas.Add(Linha(l.Celulas.Select((c, i) =>
                    l.Numeros is { } n && i < n.Count && n[i] is { } v ? (object)v : c).ToList()));
            if (secao.Nota is { } nota) { linhas.Add(Linha([])); linhas.Add(Linha([nota])); }
            linhas.Add(Linha([])); linhas.Add(Linha([DocumentoDePapel.Rodape]));
            abas[NomeDaAba(secao.Nome, abas.Keys)] = linhas;
        }
        if (abas.Count == 0) abas["Papel"] = new List<Dictionary<string, object?>> { Linha([doc.Titulo]), Linha([doc.Periodo]) };
        MiniExcel.SaveAs(caminho, abas, printHeader: false, overwriteFile: true);
    }

    private static Dictionary<string, object?> Linha(IReadOnlyList<object?> celulas)
    {
        // As chaves só dão a ordem das colunas; a planilha sai sem cabeçalho.
        var d = new Dictionary<string, object?>();
        for (var i = 0; i < Math.Max(celulas.Count, 1); i++) d["c" + i.ToString("D3", CultureInfo.InvariantCulture)] = i < celulas.Count ? celulas[i] : null;
        return d;
    }

    /// <summary>O nome da aba: sem os caracteres que o Excel recusa, até 31 letras, sem repetir.</summary>
    private static string NomeDaAba(string nome, IEnumerable<string> usados)
    {
        var limpo = new string(nome.Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim();
        if (limpo.Length == 0) limpo = "Seção";
        if (limpo.Length > 31) limpo = limpo[..31];
        var final = limpo;
        for (var k = 2; usados.Contains(final, StringComparer.OrdinalIgnoreCase); k++)
            final = (limpo.Length > 27 ? limpo[..27] : limpo) + " " + k.ToString(CultureInfo.InvariantCulture);
        return final;
    }
}
