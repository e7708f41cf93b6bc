using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Import;
using BRABELIX.Motores;

namespace BRABELIX.App.ViewModels;

public sealed partial class ExtratoViewModel : ViewModelBase, IOfereceSelecao
{
    /// <summary>
    /// O que depende de um lançamento a excluir: as linhas, cada uma com a etiqueta e os valores
    /// lidos, e os elos.
    /// </summary>
    private sealed record DependentesDoExcluido(
        IReadOnlyList<(string Etiqueta, IDictionary<string, object?> Leitor)> Linhas,
        IReadOnlyList<(string Termo, long AplicacaoId)> Elos);

    /// <summary>
    /// A categoria no seletor do extrato. <c>EhClasse</c> marca a classe de nó;
    /// <c>DaLinhaEmEdicao</c> marca a opção vinda da linha em edição.
    /// </summary>
    public sealed partial record CategoriaOpcao : IOpcaoDeCategoria;

    /// <summary>
    /// O destino de uma linha a retificar, com a moeda da sua conta.
    /// </summary>
    public sealed record DestinoDaLinha(long Id, string Nome, string? Moeda = null)
    {
        /// <summary>
        /// The picker shows ToString when no template is set; without this override the record's
        /// default text would list every member.
        /// </summary>
        public override string ToString() => Nome;
    }

    /// <summary>
    /// Uma perna candidata: a identificação e o rótulo que a lista mostra.
    /// </summary>
    public sealed record PernaCandidata(long Id, string Rotulo)
    {
        /// <summary>
        /// Overridden so the list shows only the label, not the record's members.
        /// </summary>
        public override string ToString() => Rotulo;
    }

    /// <summary>
    /// A linha do seletor de aplicação: a identificação, o nome e o rótulo que a lista mostra;
    /// sem rótulo, a lista mostra o nome.
    /// </summary>
    public sealed record AplicacaoOpcao(long Id, string Nome, string Rotulo = "")
    {
        /// <summary>
        /// An empty Rotulo falls back to Nome, so an option with Nome "Fundo" and Rotulo "" shows
        /// "Fundo" and one with Rotulo "Fundo (BRL)" shows that label instead.
        /// </summary>
        public override string ToString() =>
            Rotulo.Length > 0 ? Rotulo : Nome;
    }

    /// <summary>
    /// O item do beneficiário na coluna Quem: a identificação e o rótulo que o item mostra.
    /// </summary>
    public sealed record BeneficiarioOpcao(long? Id, string Rotulo)
    {
        /// <summary>
        /// Mirrors Rotulo so the accessible name always matches the visible text of the item.
        /// </summary>
        public string NomeAcessivel => Rotulo;

        public override string ToString() =>
            Rotulo;
    }

    /// <summary>
    /// A opção do seletor "para quem": a identificação e o rótulo que o item mostra.
    /// </summary>
    public sealed record ParaQuemOpcao(long? Id, string Rotulo)
    {
        public override string ToString() =>
            Rotulo;
    }

    /// <summary>
    /// Holds the moved transfer's lines, its pair and its aliases together; as a record struct its
    /// equality compares the list references, not their contents.
    /// </summary>
    private readonly record struct TransferenciaGuardada(
        IReadOnlyList<Lancamento> Linhas,
        Transferencia Par,
        IReadOnlyList<(string Tipo, long AuxiliarId, string Rotulo)> Apelidos);

    public sealed record ContaDestinoVM(long Id, string Nome)
    {
        /// <summary>
        /// Shows only the name in the destination list.
        /// </summary>
        public override string ToString() => Nome;
    }
}
