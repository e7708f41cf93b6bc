namespace BRABELIX.App.Services;

/// <summary>Busca o endereço de um CEP; sem endereço, o erro para a pessoa.</summary>
public interface IEnderecoPorCep
{
    Task<(EnderecoDoCep? Endereco, string? Erro)> BuscarAsync(string cep, CancellationToken ct = default);
}
