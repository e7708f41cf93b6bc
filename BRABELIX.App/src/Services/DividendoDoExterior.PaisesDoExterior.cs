using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

// Os países para compor o cadastro, na lista curada de BRABELIX.Vocabulario.Paises (a tabela da
// Receita). 105 é o Brasil da lista e fica de fora: país de aplicação no exterior é outro.
public sealed partial class DividendoDoExterior
{
    /// <summary>Os países da lista curada (<see cref="BRABELIX.Vocabulario.Paises"/>) para a escolha do cadastro.</summary>
    public static IReadOnlyList<PaisOpcao> PaisesDoExterior { get; } =
        Paises.Todos.Where(p => p.Codigo != "105").Select(p => new PaisOpcao(p.Codigo, p.Nome)).ToList();
}
