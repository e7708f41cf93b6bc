namespace BRABELIX.App.Services;

/// <summary>
/// Quem abre as janelas de escolha de arquivo e de pasta do sistema para as telas. Cancelar
/// devolve <c>null</c> (ou a lista vazia); sem janela disponível, levanta
/// <see cref="SeletorIndisponivelException"/>, com a frase para a pessoa.
/// </summary>
public interface ISeletorDeArquivo
{
    /// <summary>Um arquivo para abrir, entre os que casam com os <paramref name="padroes"/> (<c>*.ofx</c>…).</summary>
    Task<string?> EscolherAsync(string titulo, string nomeDoFiltro, params string[] padroes);

    /// <summary>Vários arquivos para abrir de uma vez.</summary>
    Task<IReadOnlyList<string>> EscolherVariosAsync(string titulo, string nomeDoFiltro, params string[] padroes);

    /// <summary>Uma pasta.</summary>
    Task<string?> EscolherPastaAsync(string titulo);

    /// <summary>Onde salvar um arquivo novo, com o nome sugerido e a extensão (<c>.pdf</c>, <c>.xlsx</c>).</summary>
    Task<string?> EscolherOndeSalvarAsync(string titulo, string nomeSugerido, string nomeDoFiltro,
        string extensao, string? pastaInicial);
}

/// <summary>Não há janela de escolha neste ambiente (sem interface, ou o sistema a recusou).</summary>
public sealed class SeletorIndisponivelException : Exception
{
    public SeletorIndisponivelException(string mensagem) : base(mensagem) { }
}
