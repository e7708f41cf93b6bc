using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>O guarda dos atalhos: lê o <see cref="Atalhos"/> e devolve os grupos. A tela só mostra.</summary>
public sealed class AtalhosViewModel : ViewModelBase
{
    public string Titulo => "Atalhos de teclado";

    /// <summary>Resumo da forma de usar (fica por cima da lista).</summary>
    public string Introducao => "O que dá para fazer sem o mouse. As letras do menu acompanham os nomes dos menus: se um menu mudar, a letra aqui muda junto.";

    /// <summary>
    /// The group list is built once per view model, when it is created; later changes in Atalhos
    /// show only on a new instance.
    /// </summary>
    public IReadOnlyList<GrupoDeAtalhos> Grupos { get; } = Atalhos.Todos();
}
