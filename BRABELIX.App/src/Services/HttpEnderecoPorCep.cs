using System.Linq;
using System.Net.Http.Json;

namespace BRABELIX.App.Services;

/// <summary>O endereço que a nuvem devolveu para o CEP digitado.</summary>
public sealed record EnderecoDoCep(string Cep, string Logradouro, string Bairro, string Municipio, string Uf, string Ibge);

/// <summary>
/// Endereço de um CEP, pela nuvem. Falha sem exceção: fora do ar ou com resposta inválida, devolve
/// <c>null</c> e a razão, e o formulário continua editável à mão.
/// </summary>
public sealed class HttpEnderecoPorCep : IEnderecoPorCep
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public HttpEnderecoPorCep(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
    }

    /// <summary>Deixa só os dígitos: <c>"01001-000"</c> → <c>"01001000"</c>.</summary>
    public static string SoDigitos(string cep) => new(((cep ?? "").Where(char.IsAsciiDigit)).ToArray());

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public async Task<(EnderecoDoCep? Endereco, string? Erro)> BuscarAsync(string cep, CancellationToken ct = default)
    {
        var digitos = SoDigitos(cep);
        // "01001-000" yields 8 digits and passes; 7 or 9 digits are refused here before any
        // network call.
        if (digitos.Length != 8)
            return (null, "O CEP tem 8 dígitos.");
        if (string.IsNullOrWhiteSpace(_baseUrl))
            return (null, "A consulta de CEP está indisponível agora.");

        try
        {
            using var resp = await _http.GetAsync($"{_baseUrl}/v1/cep/{digitos}", ct);
            if (resp.IsSuccessStatusCode)
            {
                var e = await resp.Content.ReadFromJsonAsync<EnderecoDoCep>(Json, ct);
                // A success body of literal JSON null deserializes to null, which is reported as
                // an answer without an address rather than thrown.
                return e is null ? (null, "A nuvem respondeu sem endereço.") : (e, null);
            }
            return resp.StatusCode switch
            {
                System.Net.HttpStatusCode.NotFound => (null, "CEP não encontrado. Confira os 8 dígitos; se estiver certo, preencha o endereço à mão."),
                System.Net.HttpStatusCode.BadRequest => (null, "O CEP tem 8 dígitos."),
                System.Net.HttpStatusCode.TooManyRequests => (null, "Muitas consultas de CEP em um minuto. Aguarde um pouco e tente de novo."),
                _ => (null, "A consulta de CEP está indisponível agora."),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (null, "Não foi possível consultar o CEP agora.");
        }
    }
}
