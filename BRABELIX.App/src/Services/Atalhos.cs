/*
 * Builds the keyboard-shortcut groups shown on the help screen. For each top-menu domain title it
 * asks LetrasDeAcesso for a marked version and turns the character after the underscore into an
 * "Alt + letter" entry. That entry is then placed ahead of the fixed menu, form and statement
 * shortcuts. Every call rebuilds the lists from scratch.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;

namespace BRABELIX.App.Services;

/// <summary>A lista dos atalhos de teclado do programa, em grupos, para a tela de ajuda.</summary>
public static class Atalhos
{
    /// <summary>
    /// Its enum name, via ToString, is also the label shown in the Help group.
    /// </summary>
    public const Key TeclaDaAjuda = Key.F1;

    public static IReadOnlyList<GrupoDeAtalhos> Todos()
    {
        // Um atalho Alt + letra para cada menu superior que tem letra de acesso.
        var titulos = MenuPrincipal.Dominios.Select(d => d.Titulo).ToList();
        // Read by the same index as titulos, so each marked string must belong to the title at
        // that position.
        var comAcesso = LetrasDeAcesso.ComAcesso(titulos);
        var doMenu = new List<Atalho>();
        for (var i = 0; i < titulos.Count; i++)
        {
            var sublinhado = comAcesso[i].IndexOf('_');
            // A title with no underscore, or with the underscore as its last character, gets no
            // shortcut; for example "_Contas" gives index 0 and the letter C.
            if (sublinhado >= 0 && sublinhado + 1 < comAcesso[i].Length)
            {
                // Upper-cased so a lowercase access letter still shows as "Alt + C".
                var letra = char.ToUpperInvariant(comAcesso[i][sublinhado + 1]);
                doMenu.Add(new Atalho($"Alt + {letra}", "Abre o menu «" + titulos[i] + "»"));
            }
        }

        // The array order is the order the groups appear in help, and the Alt entries come first
        // in the menu group.
        return new[]
        {
            new GrupoDeAtalhos("Ajuda", new[]
            {
                new Atalho(TeclaDaAjuda.ToString(), "Abre ou fecha a ajuda do campo em foco (o painel à direita acompanha o campo)"),
            }),
            new GrupoDeAtalhos("Menu superior", doMenu.Concat(new[]
            {
                new Atalho("Setas", "Com um menu aberto, andam entre os itens e entre os menus"),
                new Atalho("Enter", "Abre o item escolhido"),
                new Atalho("Letra do item", "Com um menu aberto, a letra sublinhada abre o item daquele menu"),
                new Atalho("Esc", "Fecha o menu aberto"),
            }).ToList()),
            new GrupoDeAtalhos("Formulários e listas", new[]
            {
                new Atalho("Tab", "Vai ao próximo campo ou botão"),
                new Atalho("Shift + Tab", "Volta ao campo ou botão anterior"),
                new Atalho("Enter ou Espaço", "Aciona o botão que está em foco"),
                new Atalho("Enter", "Numa caixa de texto, aciona o botão principal do quadro em que ela está"),
                new Atalho("Esc", "Fecha a seção que você abriu e cancela a pergunta antes de excluir"),
                new Atalho("Setas", "Numa lista ou numa caixa de escolha, mudam o item escolhido"),
            }),
            new GrupoDeAtalhos("Extrato", new[]
            {
                new Atalho("Tab", "No extrato, percorre os botões de cada linha"),
                new Atalho("Setas", "No extrato, as setas para cima e para baixo trocam de linha"),
                new Atalho("C", "No extrato, abre a categoria da linha"),
            }),
        };
    }
}
