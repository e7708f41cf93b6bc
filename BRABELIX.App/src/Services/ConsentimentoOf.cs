/*
 * Holds the consent wording, a version label for it, and a fingerprint of that wording. The
 * fingerprint is recomputed on each read from the UTF-8 bytes of Texto, so any change to the
 * wording, even a space or accent, yields a different value.
 */
using System.Security.Cryptography;
using System.Text;

namespace BRABELIX.App.Services;

public static class ConsentimentoOf
{
    /// <summary>
    /// Kept beside the text but not part of the fingerprint: Hash reads only Texto, so changing
    /// Versao alone leaves Hash unchanged.
    /// </summary>
    public const string Versao = "2";

    /// <summary>
    /// One string built by concatenation, with each piece ending in a space so the sentences join;
    /// every character here, including the « » quotes and the dash, feeds Hash.
    /// </summary>
    public const string Texto =
        "Autorizo a BRABELIX a obter, por meio da PLUGGY BRASIL INSTITUIÇÃO DE PAGAMENTO LTDA. " +
        "(operadora de dados, participante do Open Finance regulado pelo Banco Central), " +
        "das instituições que eu conectar: " +
        "(a) as contas — nome, tipo, número e saldo; " +
        "(b) as transações de conta e de cartão de crédito — valor, data, descrição, " +
        "nome do estabelecimento ou da contraparte, situação, categoria sugerida pela " +
        "instituição e número da parcela; " +
        "(c) as faturas de cartão — vencimento e valor; " +
        "(d) os investimentos — posições (saldo, quantidade, tipo, datas e taxa) e " +
        "movimentações (compra, venda, tributo e transferência, com quantidade e valor); " +
        "(e) os empréstimos e financiamentos — valor contratado, saldo devedor, parcelas pagas e " +
        "a vencer, próxima parcela, datas e número do contrato; e " +
        "(f) a situação da conexão. " +
        "Dados cadastrais do titular não são obtidos. " +
        "Os dados vão da instituição à operadora e daí ao meu computador passando pelo " +
        "servidor da BRABELIX, que não os guarda (nenhuma transação, saldo, " +
        "posição ou descrição fica no servidor). " +
        "A primeira importação de cada conta traz até 12 meses de histórico, além do mês corrente, " +
        "conforme a instituição os entregue. " +
        "Posso revogar quando quiser em «Desconectar» ou nas preferências. " +
        "As conexões param de atualizar e são revogadas quando a licença ou a avaliação " +
        "termina; os dados já importados continuam no meu arquivo. " +
        "Nem toda instituição está disponível, e uma conexão pode falhar quando a instituição " +
        "muda o sistema — a importação por OFX continua funcionando.";

    /// <summary>
    /// SHA-256 gives 32 bytes, and two hex digits per byte make 64 lowercase characters; nothing is
    /// cached, so the hash is computed again on every access.
    /// </summary>
    public static string Hash => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Texto))).ToLowerInvariant();
}
