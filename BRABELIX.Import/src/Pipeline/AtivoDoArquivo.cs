using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Import.Pipeline;

/// <summary>
/// O ativo que um arquivo importado cita (a nota de corretagem, a planilha da B3): o que o
/// BRABELIX já tem pelo ticker ou, sem ele, um ativo novo com a classe do catálogo e, sem o
/// catálogo, a do final do ticker — essa classe é presumida e vai para a lista que a tela mostra.
/// </summary>
internal static class AtivoDoArquivo
{
    public static (Ativo Ativo, bool Criado) Garantir(SqliteConnection conn, string ticker, ICollection<string>? presumidas = null)
    {
        var repo = new AtivoRepository(conn);
        var t = Ativo.TickerDoLotePadrao(ticker).ToUpperInvariant();
        if (repo.PorTicker(t) is { } existente) return (existente, false);
        var classe = new CatalogoAtivoService(conn).Obter(t)?.Classe;
        if (classe is null)
        {
            var final = new string(t.Reverse().TakeWhile(char.IsAsciiDigit).Reverse().ToArray());
            classe = final is "32" or "33" or "34" or "35" or "39" ? "bdr" : final == "11" ? "fii" : "acao";
            if (Nota.NotaImportService.ClasseARever(conn, t) && presumidas is not null && !presumidas.Contains(t))
                presumidas.Add(t);
        }
        return (repo.Inserir(Ativo.Novo(t, classe)), true);
    }
}
