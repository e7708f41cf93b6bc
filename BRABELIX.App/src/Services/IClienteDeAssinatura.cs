/*
 * Describes the client the app uses for subscription requests: payment links, cancellation,
 * refunds, price, purchase checks, terms acceptance, referral codes and e-mail codes. Only the
 * members without bodies must be implemented. Each newer PedirLinkAsync or VerificarCompraAsync
 * overload drops its extra arguments and forwards to an older one. The remaining defaults return a
 * failed tuple, often with "porta-desconhecida" and a fixed message.
 */
using BRABELIX.Contracts;

namespace BRABELIX.App.Services;






public interface IClienteDeAssinatura
{


    /// <summary>
    /// Abstract; each longer PedirLinkAsync overload with a default body ends in the tomador
    /// overload instead.
    /// </summary>
    Task<RespostaDaAssinatura> PedirLinkAsync(string email, CancellationToken ct = default);




    Task<RespostaDaAssinatura> PedirLinkAsync(string email, int ciclos, CancellationToken ct = default);
    Task<RespostaDaAssinatura> PedirLinkAsync(string email, int ciclos, TomadorInformado tomador,
        CancellationToken ct = default);
    Task<(bool funcionou, string mensagem)> CancelarCobrancaAsync(string jwtDaLicenca, CancellationToken ct = default);
    Task<(bool funcionou, string mensagem)> PedirDevolucaoAsync(string jwtDaLicenca, CancellationToken ct = default);


    Task<(decimal? preco, decimal? setup, string moeda)> PrecoAsync(CancellationToken ct = default);
    Task<(bool conectou, string jwt, string porta)> VerificarCompraAsync(string email, CancellationToken ct = default);




    /// <summary>
    /// By default ok is false and both version and hash are null, so check ok before reading them.
    /// </summary>
    Task<(bool ok, string mensagem, string versao, string hash)>
        TermoProximoAsync(CancellationToken ct = default)
        => Task.FromResult<(bool, string, string, string)>((false, null, null, null));

    Task<(bool ok, string detalhe)> AceitarTermoAsync(string jwtDaLicenca, string versao, string hash,
        CancellationToken ct = default)
        => Task.FromResult((false, "Esta bancada não registra o aceite do Termo."));

    /// <summary>
    /// The default ignores prova and forwards to the abstract overload with the tomador.
    /// </summary>
    Task<RespostaDaAssinatura> PedirLinkAsync(string email, int ciclos, TomadorInformado tomador,
        string prova, CancellationToken ct = default)
        => PedirLinkAsync(email, ciclos, tomador, ct);



    /// <summary>
    /// The default drops sku; the prova overload then drops prova, so the call ends at the abstract
    /// overload.
    /// </summary>
    Task<RespostaDaAssinatura> PedirLinkAsync(string email, int ciclos, TomadorInformado tomador,
        string prova, string sku, CancellationToken ct = default)
        => PedirLinkAsync(email, ciclos, tomador, prova, ct);


    /// <summary>
    /// By default the list is empty, never null.
    /// </summary>
    Task<IReadOnlyList<ProdutoInformado>> ProdutosAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ProdutoInformado>>(Array.Empty<ProdutoInformado>());
    /// <summary>
    /// The default drops codigoIndicacao and installId, then continues down the same chain, losing
    /// sku and prova too.
    /// </summary>
    Task<RespostaDaAssinatura> PedirLinkAsync(string email, int ciclos, TomadorInformado tomador,
        string prova, string sku, string codigoIndicacao, string installId, CancellationToken ct = default)
        => PedirLinkAsync(email, ciclos, tomador, prova, sku, ct);

    /// <summary>
    /// The default always fails with reason "porta-desconhecida" and a null code.
    /// </summary>
    Task<(bool ok, string codigo, string raza)> MeuCodigoDeIndicacaoAsync(string jwt, CancellationToken ct = default)
        => Task.FromResult<(bool, string, string)>((false, null, "porta-desconhecida"));

    Task<(bool valido, string raza)> ValidarCodigoDeIndicacaoAsync(string codigo, CancellationToken ct = default)
        => Task.FromResult((false, "porta-desconhecida"));

    /// <summary>
    /// The default ignores prova and calls the e-mail-only check.
    /// </summary>
    Task<(bool conectou, string jwt, string porta)> VerificarCompraAsync(string email, string prova,
        CancellationToken ct = default)
        => VerificarCompraAsync(email, ct);


    Task<(bool ok, string porta, string mensagem)> PedirCodigoDoEmailAsync(string email, string prova,
        CancellationToken ct = default)
        => Task.FromResult((false, "porta-desconhecida", "Este cliente de assinatura não sabe pedir o código do e-mail."));

    Task<(bool verificado, string porta, string mensagem)> ConfirmarCodigoDoEmailAsync(string email, string codigo,
        string prova, CancellationToken ct = default)
        => Task.FromResult((false, "porta-desconhecida", "Este cliente de assinatura não sabe conferir o código do e-mail."));


    Task<(bool ok, string porta, string mensagem)> PedirCodigoDaTrocaDeEmailAsync(string jwt, string emailNovo,
        string prova, CancellationToken ct = default)
        => Task.FromResult((false, "porta-desconhecida", "Este cliente de assinatura não sabe trocar o e-mail da licença."));

    /// <summary>
    /// In the default the returned jwt is null alongside ok false.
    /// </summary>
    Task<(bool ok, string porta, string mensagem, string jwt)> ConfirmarTrocaDeEmailAsync(string jwt, string emailNovo,
        string codigo, string prova, CancellationToken ct = default)
        => Task.FromResult((false, "porta-desconhecida", "Este cliente de assinatura não sabe trocar o e-mail da licença.", (string)null));
}
