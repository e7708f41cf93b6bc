/*
 * Declares the contract for an Open Finance client and the records it returns. Every call except
 * BaixarImagemAsync takes a jwt and an installId. Item-level calls add an itemId, and transaction
 * and invoice calls also add an account id. Members with bodies are default interface
 * implementations. When a client does not override one, it sends no request and returns a failed
 * RespostaOf, with status 0 and reason "sem-porta" or status 501 and reason "nao-suportado", so
 * callers can branch on Ok and Razao. Some defaults pass through to required members instead:
 * ItensLevesAsync to ItensAsync and ConectarNaInstituicaoAsync to ConectarAsync.
 */
namespace BRABELIX.App.Services;

/// <summary>
/// One attempt, carried as four plain strings with no parsing at this level; ItensOf holds an
/// optional list of these.
/// </summary>
public sealed record TentativaOf(string Estado, string Codigo, string Desde, string AtualizadoEm);

/// <summary>
/// Tentativas defaults to null, so a result built without it has no attempt list rather than an
/// empty one, and readers must check for null.
/// </summary>
public sealed record ItensOf(bool Ok, int Contratadas, int EmUso, int Suspensas, string Fase,
                             IReadOnlyList<ItemOf> Itens, string Razao, string Mensagem,
                             IReadOnlyList<TentativaOf>? Tentativas = null);

/// <summary>
/// Json and Url default to null; every default implementation below leaves them unset and fills
/// only Ok, Status, Razao and Mensagem.
/// </summary>
public sealed record RespostaOf(bool Ok, int Status, string Razao, string Mensagem,
                                string? Json = null, string? Url = null);

public interface IClienteDeOpenFinance
{
    Task<LimiteOf> LimiteAsync(string jwt, string installId, CancellationToken ct = default);

    /// <summary>
    /// Consent version and hash travel together; the same pair is also taken by
    /// AceitarConsentimentoAsync, ReautorizarAsync and HerdarAsync.
    /// </summary>
    Task<RespostaOf> ConectarAsync(string jwt, string installId, string consentimentoVersao,
                                   string consentimentoHash, CancellationToken ct = default);

    /// <summary>Aceita o consentimento no servidor nas bancadas que têm esse passo.</summary>
    Task<RespostaOf> AceitarConsentimentoAsync(string jwt, string installId, string consentimentoVersao,
                                               string consentimentoHash, CancellationToken ct = default)
        => Task.FromResult(new RespostaOf(false, 0, "sem-porta", "Esta bancada não registra consentimento."));

    /// <summary>Reautoriza uma conexão já existente, pelo item.</summary>
    Task<RespostaOf> ReautorizarAsync(string jwt, string installId, string consentimentoVersao,
                                      string consentimentoHash, string itemId,
                                      CancellationToken ct = default)
        => Task.FromResult(new RespostaOf(false, 0, "sem-porta", "Esta bancada não reautoriza."));

    /// <summary>
    /// Required member, and also the result of ItensLevesAsync for any client that does not
    /// override that lighter listing.
    /// </summary>
    Task<ItensOf> ItensAsync(string jwt, string installId, CancellationToken ct = default);

    Task<RespostaOf> DesconectarAsync(string jwt, string installId, string itemId, CancellationToken ct = default);

    Task<RespostaOf> ContasAsync(string jwt, string installId, string itemId, CancellationToken ct = default);
    /// <summary>
    /// The period bounds deIso and ateIso pass through as text and page as a plain int; nothing
    /// here checks their format or range.
    /// </summary>
    Task<RespostaOf> TransacoesAsync(string jwt, string installId, string itemId, string contaId,
                                     string deIso, string ateIso, int page, CancellationToken ct = default);
    Task<RespostaOf> FaturasAsync(string jwt, string installId, string itemId, string contaId, CancellationToken ct = default);
    Task<RespostaOf> AtualizarAsync(string jwt, string installId, string itemId, CancellationToken ct = default);

    /// <summary>Lista leve dos itens; por padrão, a mesma de <see cref="ItensAsync"/>.</summary>
    Task<ItensOf> ItensLevesAsync(string jwt, string installId, CancellationToken ct = default)
        => ItensAsync(jwt, installId, ct);

    /// <summary>Transações criadas no banco desde um instante em UTC.</summary>
    Task<RespostaOf> TransacoesCriadasDesdeAsync(string jwt, string installId, string itemId,
                                                 string contaId, string desdeInstante,
                                                 CancellationToken ct = default)
        => Task.FromResult(new RespostaOf(false, 0, "sem-porta", null!));

    /// <summary>Investimentos de uma instituição já conectada, pelo item.</summary>
    Task<RespostaOf> InvestimentosAsync(string jwt, string installId, string itemId, CancellationToken ct = default)
        => Task.FromResult(new RespostaOf(false, 501, "nao-suportado", "Este cliente não lê investimentos."));

    /// <summary>Movimentações de um investimento do item, com paginação.</summary>
    Task<RespostaOf> MovimentosDoInvestimentoAsync(string jwt, string installId, string itemId, string investimentoId,
                                                   int page, CancellationToken ct = default)
        => Task.FromResult(new RespostaOf(false, 501, "nao-suportado", "Este cliente não lê movimentações."));

    /// <summary>Empréstimos do item.</summary>
    Task<RespostaOf> EmprestimosAsync(string jwt, string installId, string itemId, CancellationToken ct = default)
        => Task.FromResult(new RespostaOf(false, 501, "nao-suportado", "Este cliente não lê empréstimos."));

    /// <summary>Identidade declarada pela instituição em <c>credentialsIdentityData</c>.</summary>
    Task<RespostaOf> IdentidadeAsync(string jwt, string installId, string itemId, CancellationToken ct = default)
        => Task.FromResult(new RespostaOf(false, 501, "nao-suportado", "Este cliente não lê a identidade."));

    /// <summary>Baixa uma imagem da instituição. Sem imagem, nulo.</summary>
    Task<ImagemBaixada?> BaixarImagemAsync(string url, CancellationToken ct = default)
        => Task.FromResult<ImagemBaixada?>(null);

    /// <summary>
    /// The default drops conectorId and calls ConectarAsync, so a client that does not override
    /// this connects without choosing an institution, even when an id is given.
    /// </summary>
    Task<RespostaOf> ConectarNaInstituicaoAsync(string jwt, string installId, string consentimentoVersao,
                                                string consentimentoHash, long? conectorId,
                                                CancellationToken ct = default)
        => ConectarAsync(jwt, installId, consentimentoVersao, consentimentoHash, ct);

    // Reaproveitamento de conexões feitas na avaliação. Em bancada que não
    // oferece o recurso, HerdaveisAsync nunca acha algo e o aparelho segue.
    Task<(bool Disponivel, int Retidas, int Transferiveis)> HerdaveisAsync(
        string jwt, string installId, CancellationToken ct = default)
        => Task.FromResult((false, 0, 0));

    /// <summary>
    /// By default this fails with "sem-porta", matching HerdaveisAsync, whose default reports
    /// Disponivel false with zero retained and zero transferable connections.
    /// </summary>
    Task<RespostaOf> HerdarAsync(string jwt, string installId, string consentimentoVersao,
                                 string consentimentoHash, CancellationToken ct = default)
        => Task.FromResult(new RespostaOf(false, 0, "sem-porta",
            "Esta bancada não leva conexões da avaliação."));
}
