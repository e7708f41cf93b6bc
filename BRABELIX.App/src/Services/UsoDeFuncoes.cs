using System.IO;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>
/// Quais funções o cliente abriu neste mês. O uso mora na máquina do cliente, no arquivo
/// <c>uso_funcoes.json</c> da pasta do perfil, agrupado por período; o cliente pode apagá-lo a
/// qualquer hora.
///
/// • Identificação: direto pela rota do destino do nav (<c>RegistroTelas.Destinos</c>); rota
///   fora da tabela é ignorada.
/// • Só o período atual e o anterior ficam guardados.
/// </summary>
public sealed class UsoDeFuncoes
{
    private readonly string _arquivo;
    private readonly Func<string> _periodoAgora;
    private readonly object _trava = new();
    private Dictionary<string, SortedSet<string>> _porPeriodo = new();

    /// <summary>
    /// periodoAgora must return keys that sort in date order as plain text, because pruning orders
    /// them with Ordinal.
    /// </summary>
    public UsoDeFuncoes(string pastaPerfil, Func<string> periodoAgora)
    {
        _arquivo = Path.Combine(pastaPerfil, "uso_funcoes.json");
        _periodoAgora = periodoAgora;
        try
        {
            if (File.Exists(_arquivo))
            {
                var lido = JsonSerializer.Deserialize<Dictionary<string, SortedSet<string>>>(
                    File.ReadAllText(_arquivo));
                // A file holding JSON null leaves the dictionary empty. Sets read from the file
                // use the default comparer, not the Ordinal one given to new sets.
                if (lido != null) _porPeriodo = lido;
            }
        }
        catch
        {
            // JSON corrompido: começa de novo — o uso é informação de leitura, nunca bloqueio.
        }
    }

    /// <summary>As rotas conhecidas — as mesmas da tabela que monta o nav
    /// (RegistroTelas.Destinos): toda tela nova entra sozinha.</summary>
    public static IReadOnlyList<string> FuncoesConhecidas() =>
        RegistroTelas.Destinos.Select(d => d.Rota).ToList();

    /// <summary>Uma abertura de tela: só a primeira vez da rota no mês reescreve o arquivo.
    /// Falha de disco/arquivo é engolida, nunca exceção na cara do clique.</summary>
    public void Marcar(string rota)
    {
        try
        {
            // Só conta o que a tabela de registro enxerga.
            if (!RegistroTelas.Destinos.Any(d => d.Rota == rota))
                return;

            lock (_trava)
            {
                var periodo = _periodoAgora();
                if (!_porPeriodo.TryGetValue(periodo, out var rotas))
                {
                    rotas = new SortedSet<string>(StringComparer.Ordinal);
                    _porPeriodo[periodo] = rotas;

                    // Meses mais antigos que o anterior saem na primeira abertura do mês novo.
                    var manter = _porPeriodo.Keys.Where(k => k != periodo)
                        .OrderByDescending(k => k, StringComparer.Ordinal).Skip(1).ToList();
                    foreach (var k in manter) _porPeriodo.Remove(k);
                }
                if (!rotas.Add(rota)) return; // já marcada neste mês: nada reescreve o arquivo
                File.WriteAllText(_arquivo, JsonSerializer.Serialize(_porPeriodo));
            }
        }
        catch
        {
            // Sem arquivo, sem disco, sem problema: a leitura de uso é informação, nunca bloqueio.
        }
    }

    /// <summary>Rotas abertas neste mês.</summary>
    public IReadOnlyCollection<string> UsadasNoPeriodo()
    {
        lock (_trava)
        {
            return _porPeriodo.TryGetValue(_periodoAgora(), out var rotas)
                ? rotas.ToList()
                : new List<string>();
        }
    }

    /// <summary>O JSON do uso neste mês: o período e cada rota aberta marcada como true.</summary>
    public string PayloadProposto()
    {
        lock (_trava)
        {
            var p = _periodoAgora();
            var rotas = _porPeriodo.TryGetValue(p, out var s) ? s : new SortedSet<string>();
            // Routes are written into the JSON without escaping, so this assumes they hold no
            // quotes or backslashes.
            var funcoes = string.Join(",", rotas.Select(r => $"\"{r}\":true"));
            return $"{{\"periodo\":\"{p}\",\"funcoes\":{{{funcoes}}}}}";
        }
    }
}
