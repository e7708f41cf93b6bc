namespace BRABELIX.App.Services;

/// <summary>O «Indique e ganhe» na nuvem: o painel, o convite e o lembrete, com a licença de quem indica.</summary>
public interface IClienteIndiqueEGanhe
{
    Task<PainelDoIndique?> PainelAsync(string jwt, CancellationToken ct = default);
    Task<(bool Ok, string Mensagem)> ConvidarAsync(string jwt, string email, string? primeiroNome, bool mostrarNome, CancellationToken ct = default);
    Task<(bool Ok, string Mensagem)> LembrarAsync(string jwt, long convite, CancellationToken ct = default);
}
