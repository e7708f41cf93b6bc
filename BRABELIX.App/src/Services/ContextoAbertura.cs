namespace BRABELIX.App.Services;

/// <summary>
/// O que uma fábrica de tela (ou uma ação) recebe do <see cref="Navegador"/>: os serviços do
/// programa e o item sobre o qual a tela abre, quando há.
/// </summary>
public sealed record ContextoAbertura(IServiceProvider Sp, ItemSelecionado? Selecionado);
