namespace BRABELIX.App.Services;

/// <summary>
/// Os arquivos dados ao app, à espera da Tela que os importa. Um alvo por vez, tomado uma vez só.
/// </summary>
public static class ArquivoParaImportar
{
    private static (string Rota, IReadOnlyList<string> Caminhos)? _pendente;

    /// <summary>Entrega o arquivo à Tela (da porta única) que o lê e mostra. Substitui o que sobrar de uma entrega que não foi tomada.</summary>
    public static void Entregar(string rota, string caminho)
    {
        // Only one delivery is kept: a new one replaces a pending one for any route, so a file not
        // yet taken is dropped.
        _pendente = (rota, new[] { caminho });
    }

    /// <summary>Entrega os arquivos de uma Tela, para essa importar vários de uma vez.</summary>
    public static void EntregarVarios(string rota, IEnumerable<string> caminhos)
    {
        // The paths are copied into a list now, so later changes to the source sequence do not
        // alter what the screen receives.
        _pendente = (rota, caminhos.ToList());
    }

    /// <summary>Entrega, se for dela, o primeiro arquivo de uma Tela que abre só um; uma entrega de outra rota continua.</summary>
    public static string? Tomar(string rota) => TomarTodos(rota).FirstOrDefault();

    /// <summary>
    /// A rota da Tela a que se pediu um arquivo, sem o tomar.
    /// </summary>
    public static string? RotaEmEspera => _pendente?.Rota;

    /// <summary>Entrega os arquivos de uma Tela que importa vários de uma vez (os extratos).</summary>
    public static IReadOnlyList<string> TomarTodos(string rota)
    {
        // A screen asking for another route gets an empty list and leaves the pending delivery in
        // place for its own screen.
        if (_pendente is not { } entrega || entrega.Rota != rota)
        {
            return Array.Empty<string>();
        }

        // Clearing before returning makes each delivery taken at most once; a second call for the
        // same route gets an empty list.
        _pendente = null;
        return entrega.Caminhos;
    }
}
