namespace BRABELIX.App.Services;

/// <summary>
/// Onde a atualização da abertura mostra o andamento (a janela de abertura): a frase, o
/// progresso de 0 a 100 e se ainda dá para pular; e o pedido da pessoa para pular.
/// </summary>
public interface IPainelDaAtualizacao
{
    /// <summary>A pessoa pediu para pular a atualização.</summary>
    event Action? PediuParaPular;

    void Mostrar(string texto, int progresso, bool podePular);

    /// <summary>Esconde o andamento: a atualização acabou.</summary>
    void Recolher();
}
