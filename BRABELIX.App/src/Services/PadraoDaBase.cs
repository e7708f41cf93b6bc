namespace BRABELIX.App.Services;

/// <summary>
/// O onde e o como de nascer uma base nova: a base do usuário é o seu arquivo <c>.db3</c>. A decisão junta o
/// nome sugerido, a pasta padrão (<see cref="PastaSincronizada"/>) e o teste de nome livre — a mesma lógica
/// para mais de uma tela, sem o UI duplicar.
/// </summary>
public sealed class PadraoDaBase
{
    /// <summary>O nome padrão de uma base nova.</summary>
    public const string NomeSugerido = "minhas-financas";
    /// <summary>
    /// Kept as given; an empty or whitespace value is resolved to the default folder only when
    /// Pasta is read.
    /// </summary>
    private readonly string? _pasta;

    /// <param name="pasta">A pasta escolhida; <c>null</c> ou vazia = a pasta padrão da base.</param>
    public PadraoDaBase(string? pasta = null) => _pasta = pasta;

    /// <summary>A pasta da base nova: a informada, ou — sem ela — a pasta padrão da base.</summary>
    public string Pasta => string.IsNullOrWhiteSpace(_pasta) ? PastaSincronizada.PastaPadraoDaBase() : _pasta;

    /// <summary>O nome padrão, já no primeiro livre da pasta (<c>nome</c>, <c>nome-2</c>, …): nunca um nome
    /// que apague um arquivo existente.
    /// </summary>
    public string Nome => NomeLivre(Pasta, NomeSugerido);

    /// <summary>O primeiro nome livre de <paramref name="nome"/> em <paramref name="pasta"/>.
    /// </summary>
    public static string NomeLivre(string pasta, string nome = NomeSugerido)
    {
        try
        {
            // The check is made only for the .db3 extension; other files sharing the name do not
            // make it taken.
            if (!System.IO.File.Exists(System.IO.Path.Combine(pasta, $"{nome}.db3"))) return nome;
            // Only suffixes 2 through 999 are tried; if all exist, the loop ends and the bare name
            // is returned even though it is taken.
            for (var i = 2; i < 1000; i++)
                if (!System.IO.File.Exists(System.IO.Path.Combine(pasta, $"{nome}-{i}.db3")))
                    return $"{nome}-{i}";
        }
        catch { /* caminho inválido: o nome pedido mesmo, a criação reporta */ }
        // Reached after an invalid path or after all suffixes are used up; the existence of the
        // file is left for the creation step to report.
        return nome;
    }

    /// <summary>A linha do formulário sobre o padrão: o nome e a pasta.</summary>
    public static string Linha(string nome, string pasta)
        => $"A base vai se chamar «{nome}» e ficar em {pasta}.";

    /// <summary>O aviso da pasta quando ela é sincronizada. Vazio quando não há o que dizer.</summary>
    public static string AvisoDaPasta(string pasta)
    {
        var veredicto = PastaSincronizada.Avaliar(pasta);
        // Non-empty only when the folder is judged synchronised and carries a notice; a null
        // verdict or null notice gives "".
        return veredicto is null || !veredicto.Sincronizada ? "" : veredicto.Aviso ?? "";
    }
}
