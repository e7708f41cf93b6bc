namespace BRABELIX.App.Services;

/// <summary>
/// A marca de uma instituição — a que aparece no <c>Border</c> circular de cada card de
/// conta. A cor chega sempre na forma de um hex.
///
/// Por que a tela recebe a marca pronta, em vez de montá-la no XAML a partir dos dados crus:
/// um caminho de binding que não bate é falha silenciosa do Avalonia — a marca sumiria sem
/// nenhum erro no build.
/// </summary>
/// <param name="Resumo">O que a instituição é, em uma linha, para a tela da instituição.</param>
public sealed record MarcaDaInstituicao(
    string Nome,
    string Iniciais,
    string Cor,
    string Origem,
    byte[]? Imagem = null,
    DesenhoDoLogo? Vetor = null,
    string? Resumo = null)
{
    /// <summary>Tem logo de verdade — imagem real ou desenho fiel?</summary>
    public bool TemImagem => Imagem is { Length: > 0 };
    /// <summary>
    /// A vector alone, with no image, also counts as a real logo, and that switches off the
    /// monogram.
    /// </summary>
    public bool TemVetor => Vetor is not null;

    /// <summary>Cor do texto das iniciais: escura sobre cor clara, branca sobre cor escura.</summary>
    public string CorDasIniciais => LogosDasInstituicoes.Claro(Cor) ? "#062753" : "#FFFFFF";

    /// <summary>Sem imagem nem desenho, a marca é o monograma das iniciais.</summary>
    public bool EhMonograma => !TemImagem && !TemVetor;

    /// <summary>
    /// The key combines origin, name, color and summary, so changing any of them gives a different
    /// key. Iniciais and image bytes are not part of it.
    /// </summary>
    public string Chave => $"{Origem}|{Nome}|{Cor}|{Resumo}";
}
