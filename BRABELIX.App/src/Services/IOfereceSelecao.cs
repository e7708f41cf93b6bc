namespace BRABELIX.App.Services;

/// <summary>Uma tela que lista itens e diz qual está escolhido — o «sobre» das telas que se abrem dela.</summary>
public interface IOfereceSelecao
{
    ItemSelecionado? Selecionado { get; }
}
