using System.Text.RegularExpressions;

namespace BRABELIX.Data.Domain;

public sealed record Transferencia(long Id, string Data, decimal Valor, long ContaOrigemId, long ContaDestinoId,
    string Descricao, string CriadoEm);

/// <summary>Ativo: o quê se compra/vende.</summary>
public sealed record Ativo(long Id, string Ticker, string Classe, string Moeda,
    string Nome, bool Ativo_, string CriadoEm)
{
    public static Ativo Novo(string ticker, string classe, string moeda = "BRL", string nome = null)
        => new(0, TickerDoLotePadrao(ticker), classe, moeda, nome, true, "");

    public static string TickerDoLotePadrao(string ticker)
    {
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        // Fractional-lot tickers (four letters, one or two digits, trailing F, e.g. ABCD4F) become
        // the standard lot ABCD4; others are only trimmed and keep their casing.
        return Regex.IsMatch(t, @"^[A-Z]{4}[0-9]{1,2}F$") ? t[..^1] : (ticker ?? "").Trim();
    }

    /// <summary>Classificações anteriores, "classe&lt;data;..." (separadas por pontos-e-vírgulas). A classe
    /// que vale para uma data é a da troca mais antiga posterior a ela (<see cref="ClasseEm"/>).</summary>
    public string ClassesAnteriores { get; init; }

    /// <summary>A classe que o ativo tinha em <paramref name="dataIso"/>.</summary>
    public string ClasseEm(string dataIso)
    {
        if (string.IsNullOrWhiteSpace(ClassesAnteriores)) return Classe;
        // Cuts a timestamp to its date part before comparing.
        var d = dataIso.Length >= 10 ? dataIso[..10] : dataIso;
        string melhor = null, melhorData = null;
        foreach (var par in ClassesAnteriores.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int lt = par.IndexOf('<');
            if (lt <= 0 || par.Length - lt - 1 < 10) continue;
            string classe = par[..lt], di = par.Substring(lt + 1, 10);
            // ISO dates compare ordinally; this keeps the earliest change strictly after the date.
            if (string.CompareOrdinal(d, di) < 0 && (melhorData == null || string.CompareOrdinal(di, melhorData) < 0))
            { melhor = classe; melhorData = di; }
        }
        // With no later change, the current class applies.
        return melhor ?? Classe;
    }
}
