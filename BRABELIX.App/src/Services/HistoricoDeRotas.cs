namespace BRABELIX.App.Services;

/// <summary>
/// A trilha de navegação: as últimas 20 rotas no máximo, descartando a mais antiga.
/// </summary>
public sealed class HistoricoDeRotas
{
    private readonly Queue<string> _rotas = new();
    private readonly object _trava = new();

    public void Lembrar(string rota)
    {
        // Blank routes are dropped so they never push real entries out of the limit.
        if (string.IsNullOrWhiteSpace(rota)) return;
        // Lembrar and Ultimas lock the same object, so a reader never sees the queue halfway
        // through an update.
        lock (_trava)
        {
            _rotas.Enqueue(rota);
            while (_rotas.Count > 20) _rotas.Dequeue();
        }
    }

    /// <summary>As mais recentes no fim, as mais antigas no começo.</summary>
    public IReadOnlyList<string> Ultimas { get { lock (_trava) return _rotas.ToArray(); } }
}
