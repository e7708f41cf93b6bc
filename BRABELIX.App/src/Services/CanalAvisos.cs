namespace BRABELIX.App.Services;

/// <summary>O peso de um aviso: informação, atenção ou falha.</summary>
public enum NivelDoAviso { Info, Atencao, Falha }

/// <summary>Um aviso publicado: o peso, o texto e quando saiu.</summary>
public sealed record AvisoDoCanal(NivelDoAviso Nivel, string Texto, DateTimeOffset Em);

/// <summary>
/// O canal por onde o programa fala com a pessoa fora das telas: o rodapé da janela principal
/// mostra o último aviso. Guarda os mais recentes.
/// </summary>
public sealed class CanalAvisos
{
    private const int Guardados = 50;
    private readonly List<AvisoDoCanal> _recentes = new();

    /// <summary>O último aviso publicado; <c>null</c> antes do primeiro.</summary>
    public AvisoDoCanal? Ultimo { get; private set; }

    /// <summary>Os avisos recentes, do mais antigo ao mais novo.</summary>
    public IReadOnlyList<AvisoDoCanal> Recentes => _recentes;

    /// <summary>Um aviso novo saiu (leia <see cref="Ultimo"/>).</summary>
    public event Action? Mudou;

    public void Info(string texto) => Publicar(NivelDoAviso.Info, texto);
    public void Atencao(string texto) => Publicar(NivelDoAviso.Atencao, texto);
    public void Falha(string texto) => Publicar(NivelDoAviso.Falha, texto);

    private void Publicar(NivelDoAviso nivel, string texto)
    {
        var aviso = new AvisoDoCanal(nivel, texto, DateTimeOffset.Now);
        _recentes.Add(aviso);
        if (_recentes.Count > Guardados) _recentes.RemoveAt(0);
        Ultimo = aviso;
        Mudou?.Invoke();
    }
}
