using Avalonia.Controls;
using Avalonia.Platform.Storage;
using BRABELIX.App.Services;

namespace BRABELIX.App.Views;

/// <summary>
/// O <see cref="ISeletorDeArquivo"/> das telas: as janelas de escolha de arquivo e de pasta do
/// sistema, pela <see cref="TopLevel"/> da tela. Sem janela (a tela fora de uma janela, ou um sistema
/// que não abre a escolha), levanta <see cref="SeletorIndisponivelException"/>.
/// </summary>
public sealed class SeletorAvalonia : ISeletorDeArquivo
{
    private readonly TopLevel? _janela;

    public SeletorAvalonia(TopLevel? janela) => _janela = janela;

    private IStorageProvider Armazenamento =>
        _janela?.StorageProvider is { } s && (s.CanOpen || s.CanPickFolder || s.CanSave)
            ? s
            : throw new SeletorIndisponivelException(
                "Não há janela de escolha de arquivo aqui: digite o caminho no campo.");

    private static FilePickerFileType Filtro(string nome, string[] padroes) => new(nome) { Patterns = padroes };

    public async Task<string?> EscolherAsync(string titulo, string nomeDoFiltro, params string[] padroes)
        => (await EscolherVariosAsync(titulo, nomeDoFiltro, false, padroes)).FirstOrDefault();

    public Task<IReadOnlyList<string>> EscolherVariosAsync(string titulo, string nomeDoFiltro, params string[] padroes)
        => EscolherVariosAsync(titulo, nomeDoFiltro, true, padroes);

    private async Task<IReadOnlyList<string>> EscolherVariosAsync(string titulo, string nomeDoFiltro, bool varios,
        string[] padroes)
    {
        var arquivos = await Armazenamento.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = titulo,
            AllowMultiple = varios,
            FileTypeFilter = padroes.Length > 0 ? new[] { Filtro(nomeDoFiltro, padroes) } : null,
        });
        return arquivos.Select(a => a.TryGetLocalPath()).OfType<string>().ToList();
    }

    public async Task<string?> EscolherPastaAsync(string titulo)
    {
        var pastas = await Armazenamento.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = titulo });
        return pastas.Select(p => p.TryGetLocalPath()).OfType<string>().FirstOrDefault();
    }

    public async Task<string?> EscolherOndeSalvarAsync(string titulo, string nomeSugerido, string nomeDoFiltro,
        string extensao, string? pastaInicial)
    {
        var armazenamento = Armazenamento;
        var inicio = pastaInicial is { Length: > 0 } ? await armazenamento.TryGetFolderFromPathAsync(pastaInicial) : null;
        var arquivo = await armazenamento.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = titulo,
            SuggestedFileName = nomeSugerido,
            DefaultExtension = extensao.TrimStart('.'),
            SuggestedStartLocation = inicio,
            FileTypeChoices = new[] { Filtro(nomeDoFiltro, new[] { "*" + extensao }) },
        });
        return arquivo?.TryGetLocalPath();
    }
}
