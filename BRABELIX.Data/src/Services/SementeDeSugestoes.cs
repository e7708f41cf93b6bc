/*
 * Holds fixed tables that map normalized transaction text to account codes, and helpers that look
 * those keys up in the text. Every lookup pads both the text and each key with one space on each
 * side and searches with ordinal comparison, so a key matches only whole space-separated words
 * with exactly the same case. SoDeSaida and SoDeEntrada mark codes that fit only one direction of
 * movement; CabeNoSinal checks against them, and EmprestimoRecebidoDe uses them to veto a loan
 * match. The fiscal helpers choose the earliest matching key in Fiscais and report where it starts
 * and how long it is.
 */
namespace BRABELIX.Data.Services;

using System;
using System.Collections.Generic;
using System.Linq;

public static class SementeDeSugestoes
{
    /// <summary>
    /// Key/code pairs in uppercase without accents. Many keys share one code, and some keys are
    /// shorter or longer forms of others, such as "TAXA" and "TAXA CUSTODIA" with the same code.
    /// Because the helpers here match whole words, "APLIC" matches the text "APLIC AUT" but not
    /// "APLICACAO".
    /// </summary>
    public static readonly IReadOnlyList<(string Chave, string Codigo)> Todas =
    [
        ("UBER", "V2-03-04-01"), ("UBER TRIP", "V2-03-04-01"), ("CABIFY", "V2-03-04-01"),
        ("SEM PARAR", "V2-03-01-05"), ("CONECTCAR", "V2-03-01-05"), ("VELOE", "V2-03-01-05"),
        ("ESTACIONAMENTO", "V2-03-01-04"), ("ESTAPAR", "V2-03-01-04"),
        ("BILHETE UNICO", "V2-03-03-01"), ("METRO", "V2-03-03-01"),
        ("POSTO", "V2-03-01-01"), ("SHELL", "V2-03-01-01"), ("IPIRANGA", "V2-03-01-01"),
        ("PETROBRAS", "V2-03-01-01"), ("COMBUSTIVEL", "V2-03-01-01"),

        ("NETFLIX", "V2-01-03-03"), ("SPOTIFY", "V2-01-03-03"), ("DISNEY", "V2-01-03-03"),
        ("GLOBOPLAY", "V2-01-03-03"), ("HBO", "V2-01-03-03"), ("PRIME VIDEO", "V2-01-03-03"),
        ("YOUTUBE", "V2-01-03-03"), ("DEEZER", "V2-01-03-03"), ("PARAMOUNT", "V2-01-03-03"),
        ("CLARO", "V2-01-03-02"), ("VIVO", "V2-01-03-02"),

        ("ENEL", "V2-01-02-01"), ("CEMIG", "V2-01-02-01"), ("CPFL", "V2-01-02-01"),
        ("COPEL", "V2-01-02-01"), ("ELEKTRO", "V2-01-02-01"), ("EQUATORIAL", "V2-01-02-01"),
        ("ENERGISA", "V2-01-02-01"),
        ("SABESP", "V2-01-02-02"), ("COPASA", "V2-01-02-02"), ("SANEPAR", "V2-01-02-02"),
        ("CEDAE", "V2-01-02-02"),
        ("COMGAS", "V2-01-02-03"), ("ULTRAGAZ", "V2-01-02-03"),
        ("CONDOMINIO", "V2-01-01-02"), ("ALUGUEL", "V2-01-01-01"), ("IPTU", "V2-01-01-03"),

        ("IFOOD", "V2-02-02-02"), ("RAPPI", "V2-02-02-02"), ("MCDONALDS", "V2-02-02-02"),
        ("MC DONALDS", "V2-02-02-02"), ("BURGER KING", "V2-02-02-02"), ("SUBWAY", "V2-02-02-02"),
        ("HABIBS", "V2-02-02-02"), ("LANCHONETE", "V2-02-02-02"),
        ("RESTAURANTE", "V2-02-02-01"), ("OUTBACK", "V2-02-02-01"),
        ("SUPERMERCADO", "V2-02-01-01"), ("CARREFOUR", "V2-02-01-01"), ("PAO ACUCAR", "V2-02-01-01"),
        ("ASSAI", "V2-02-01-01"), ("ATACADAO", "V2-02-01-01"),
        ("PADARIA", "V2-02-01-02"), ("ACOUGUE", "V2-02-01-02"), ("HORTIFRUTI", "V2-02-01-02"),

        ("FARMACIA", "V2-04-02-01"), ("DROGARIA", "V2-04-02-01"), ("DROGASIL", "V2-04-02-01"),
        ("DROGA RAIA", "V2-04-02-01"), ("PANVEL", "V2-04-02-01"),
        ("ACADEMIA", "V2-04-03-04"), ("SMART FIT", "V2-04-03-04"), ("SMARTFIT", "V2-04-03-04"),
        ("UNIMED", "V2-04-01-01"), ("AMIL", "V2-04-01-01"), ("BRADESCO SAUDE", "V2-04-01-01"),
        ("SULAMERICA", "V2-04-01-01"), ("HAPVIDA", "V2-04-01-01"),
        ("LABORATORIO", "V2-04-01-04"), ("OTICA", "V2-04-02-02"),

        ("CINEMARK", "V2-06-02-01"), ("CINEMA", "V2-06-02-01"), ("INGRESSO", "V2-06-02-01"),
        ("LIVRARIA", "V2-06-02-02"), ("STEAM", "V2-06-02-02"),
        ("ESCOLA", "V2-05-01-01"), ("COLEGIO", "V2-05-01-01"), ("FACULDADE", "V2-05-01-01"),
        ("UNIVERSIDADE", "V2-05-01-01"), ("CURSO", "V2-05-02-01"),

        ("PETZ", "V2-08-01-01"), ("COBASI", "V2-08-01-01"), ("PET SHOP", "V2-08-01-01"),
        ("PETSHOP", "V2-08-01-01"), ("VETERINARIO", "V2-08-01-02"),

        ("RENNER", "V2-07-01-01"), ("RIACHUELO", "V2-07-01-01"), ("ZARA", "V2-07-01-01"),
        ("CENTAURO", "V2-07-01-02"),

        ("TARIFA", "V2-11-01-01"), ("TAR BANCARIA", "V2-11-01-01"), ("CESTA SERVICOS", "V2-11-01-01"),
        ("PACOTE SERVICOS", "V2-11-01-01"), ("ANUIDADE", "V2-11-01-02"),
        ("JUROS", "V2-11-02-01"), ("MULTA", "V2-11-02-02"),

        ("IOF", "V2-10-01-04"),
        ("DARF", "V2-10-01-01"),
        ("SIMPLES NACIONAL", "V2-10-01-02"),

        ("IPVA", "V2-03-02-01"), ("LICENCIAMENTO", "V2-03-02-01"),
        ("CARTORIO", "V2-10-03-01"),

        ("APLICACAO", "V2-11-05-03"), ("APLIC", "V2-11-05-03"),
        ("RESGATE", "V2-11-05-04"), ("RESG", "V2-11-05-04"),

        ("APPLE COM BILL", "V2-01-03-03"), ("APPLECOMBILL", "V2-01-03-03"), ("AMAZON AD FREE", "V2-01-03-03"),
        ("AMAZON PRIME", "V2-01-03-03"),
        ("SKY", "V2-01-03-03"), ("SKY BANDA LARGA", "V2-01-03-03"), ("BANDA LARGA", "V2-01-03-01"),
        ("ALARES", "V2-01-03-01"), ("SKYBANDALARGA", "V2-01-03-03"), ("BANDA LARGA SKY", "V2-01-03-03"),
        ("SKYTV", "V2-01-03-03"), ("SKY TV", "V2-01-03-03"),
        ("ANTHROPIC", "V2-18-05-01"), ("CLAUDE AI", "V2-18-05-01"), ("OPENAI", "V2-18-05-01"),
        ("CHATGPT", "V2-18-05-01"), ("GITHUB", "V2-18-05-01"), ("VERCEL", "V2-18-05-01"),
        ("RENDER COM", "V2-18-05-01"), ("PADDLE NET", "V2-18-05-01"), ("MAKROSYSTEM", "V2-18-05-01"),
        ("MYCAPITAL", "V2-18-05-01"),
        ("FACEBK", "V2-18-06-01"),
        ("PANINI", "V2-06-02-02"),
        ("TAUA", "V2-06-01-01"), ("HOTEL", "V2-06-01-01"), ("POUSADA", "V2-06-01-01"),
        ("RESORT", "V2-06-01-01"), ("AIRBNB", "V2-06-01-01"), ("BOOKING", "V2-06-01-01"),
        ("DECOLAR", "V2-06-01-01"),
        ("BARBEARIA", "V2-04-03-01"), ("CABELEIREIRO", "V2-04-03-01"),
        ("ACADEMI", "V2-04-03-04"), ("BOTICARIO", "V2-04-03-03"), ("OBOTICARIO", "V2-04-03-03"),
        ("OBOTICAR", "V2-04-03-03"), ("SEPHORA", "V2-04-03-03"),
        ("SEGURO VIDA", "V2-11-03-01"), ("SEGURO AUTO", "V2-03-02-02"),
        ("SAQUE", "V2-11-05-01"),
        ("TAXA CUSTODIA", "V2-11-01-01"), ("TAXA SOBRE VALOR EM CUSTODIA", "V2-11-01-01"),
        ("SISPAG TRIB", "V2-18-03-02"),
        ("LIQ BOLSA CORRETAGEM BTC", "V2-11-01-01"), ("TAXA EMOLUMENTOS BTC", "V2-11-01-01"),
        ("LIQ BOLSA TAXA SOBRE VALOR EM CUSTODIA", "V2-11-01-01"),
        ("CASHBACK", "V2-16-01-02"), ("RESGATE CASHBACK", "V2-16-01-02"), ("PROGRAMA CASHBACK", "V2-16-01-02"),

        // aplicacao e resgate em titulo da divida soberana.
        ("COMPRA LTN", "V2-11-05-03"), ("COMPRA LFT", "V2-11-05-03"), ("COMPRA NTN", "V2-11-05-03"),
        ("COMPRA TESOURO", "V2-11-05-03"), ("EMISSAO CDB", "V2-11-05-03"),
        ("VENDA LTN", "V2-11-05-04"), ("VENDA LFT", "V2-11-05-04"), ("VENDA NTN", "V2-11-05-04"),
        ("VENDA TESOURO", "V2-11-05-04"), ("VENDA CDB", "V2-11-05-04"),
        ("VENCIMENTO CDB", "V2-11-05-04"), ("VENCIMENTO LCA", "V2-11-05-04"), ("VENCIMENTO LCI", "V2-11-05-04"),
        ("VENCIMENTO TESOURO", "V2-11-05-04"),

        // pagamento de bem financiado por banco de montadora ou consorcio: e liquidacao de divida.
        ("BANCO TOYOTA", "V2-11-05-07"), ("TOYOTA BRASIL", "V2-11-05-07"), ("BANCO VOLKSWAGEN", "V2-11-05-07"),
        ("BANCO HONDA", "V2-11-05-07"), ("BANCO YAMAHA", "V2-11-05-07"), ("BANCO RCI", "V2-11-05-07"),
        ("BANCO PSA", "V2-11-05-07"), ("BANCO STELLANTIS", "V2-11-05-07"), ("BANCO FIDIS", "V2-11-05-07"),
        ("BANCO MERCEDES BENZ", "V2-11-05-07"), ("BANCO BMW", "V2-11-05-07"), ("BANCO GMAC", "V2-11-05-07"),
        ("HYUNDAI CAPITAL", "V2-11-05-07"), ("AYMORE", "V2-11-05-07"), ("CONSORCIO", "V2-11-05-07"),

        // aporte e resgate em CDB/LCA/LCI do proprio banco.
        ("DINHEIRO GUARDADO", "V2-11-05-03"), ("DINHEIRO RESGATADO", "V2-11-05-04"),
        ("APLICACAO RDB", "V2-11-05-03"), ("RESGATE RDB", "V2-11-05-04"),
        ("RESGATE EMPRESTIMO", "V2-11-02-07"), ("PAGAMENTO EMPRESTIMO", "V2-11-02-07"),

        // aporte e resgate em cripto.
        ("VENDA CRIPTOATIVO", "V2-11-05-06"), ("VENDA CRIPTOATIVOS", "V2-11-05-06"),
        ("COMPRA CRIPTOATIVO", "V2-11-05-05"), ("COMPRA CRIPTOATIVOS", "V2-11-05-05"),
        ("CORRETAGEM CRIPTOATIVO", "V2-11-01-01"), ("CORRETAGEM CRIPTOATIVOS", "V2-11-01-01"),
    ];

    public static readonly IReadOnlyList<(string Chave, string Codigo)> SoAChaveInteira =
    [
        ("CREDITO EM CONTA", "V2-16-01-02"),
    ];

    /// <summary>
    /// Codes that fit only an outgoing movement. Comparison is ordinal, so a code must match
    /// exactly, including case. CabeNoSinal rejects these when entrada is true, and
    /// EmprestimoRecebidoDe returns null when any Todas key carrying one of these codes appears in
    /// the text.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> SoDeSaida =
        new(StringComparer.Ordinal)
        {
            "V2-11-05-03",
            "V2-11-02-03",
            "V2-11-02-07",
            "V2-11-05-05",
        };

    /// <summary>
    /// Codes that fit only an incoming movement. CabeNoSinal rejects these when entrada is false.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> SoDeEntrada =
        new(StringComparer.Ordinal)
        {
            "V2-11-05-04",
            "V2-16-01-02",
            "V2-11-05-06",
        };

    /// <summary>
    /// True quando a chave e de movimento de cripto.
    /// </summary>
    public static bool EhMovimentoDeCripto(string? chaveNormalizada)
        => !string.IsNullOrEmpty(chaveNormalizada)
           && (" " + chaveNormalizada + " ").Contains(" CRIPTOATIVO ", StringComparison.Ordinal)
           || (!string.IsNullOrEmpty(chaveNormalizada)
               && (" " + chaveNormalizada + " ").Contains(" CRIPTOATIVOS ", StringComparison.Ordinal));

    /// <summary>
    /// True quando o codigo cabe no sinal do movimento. Fora da dimensao, sempre cabe.
    /// </summary>
    public static bool CabeNoSinal(string? codigo, bool entrada)
    {
        // A null code has nothing to check against either set, so it is accepted for both
        // directions.
        if (codigo is null) return true;
        // Example: "V2-11-05-03" is in SoDeSaida, so it gives false for entrada true and true for
        // entrada false. A code in neither set gives true both ways.
        return entrada ? !SoDeSaida.Contains(codigo) : !SoDeEntrada.Contains(codigo);
    }

    /// <summary>
    /// Each key carries two codes: CodigoSaida for an outgoing movement and CodigoEntrada for an
    /// incoming one. The caller picks one by the sign of the movement.
    /// </summary>
    public static readonly IReadOnlyList<(string Chave, string CodigoSaida, string CodigoEntrada)> PorSinal =
    [
        ("LIQ BOLSA", "V2-11-05-05", "V2-11-05-06"),
        ("LIQ BOLSA DEBITO MARGEM", "V2-11-05-03", "V2-11-05-04"),
        ("LIQ BOLSA CREDITO MARGEM", "V2-11-05-03", "V2-11-05-04"),
        ("MARGEM EM DINHEIRO", "V2-11-05-03", "V2-11-05-04"),
    ];

    /// <summary>
    /// Each key matches only when the caller's entrada equals its Entrada flag. "IRRF" is therefore
    /// found only for outgoing movements, and "SALARIO" only for incoming ones.
    /// </summary>
    public static readonly IReadOnlyList<(string Chave, string Codigo, bool Entrada)> Fiscais =
    [
        ("RENDIMENTOS FII", "V2-15-02-04", true),
        ("RENDIMENTOS VISTA FII", "V2-15-02-04", true),
        ("RENDIMENTOS FIAGRO", "V2-15-02-04", true),
        ("RENDIMENTOS VISTA FIAGRO", "V2-15-02-04", true),
        ("TAXA REMUNERACAO BTC", "V2-15-02-03", true),
        ("VALORRENDIMENTOSALDOREMUNERADO", "V2-15-02-03", true),
        ("CORRECAO MONETARIA", "V2-15-02-03", true),
        ("RENDIMENTO POUPANCA", "V2-15-02-03", true),
        ("PAGTO SALARIO", "V2-13-01-01", true),
        ("SALARIO", "V2-13-01-01", true),
        ("IRRF", "V2-10-01-01", false),
        ("IR BTC", "V2-10-01-01", false),
        ("IR FII", "V2-10-01-01", false),
        ("JUROS CAPITAL", "V2-15-02-02", true),
        ("JUROS SOBRE CAPITAL", "V2-15-02-02", true),
        ("CONTA REMUNERADA", "V2-15-02-03", true),
    ];

    /// <summary>
    /// Subset of the Fiscais keys, compared ordinally. FiscalAutomaticoDe returns a result only
    /// when the winning key is one of these.
    /// </summary>
    public static readonly IReadOnlySet<string> FiscaisAutomaticos =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "JUROS CAPITAL",
            "JUROS SOBRE CAPITAL",
            "CONTA REMUNERADA",
        };

    /// <summary>
    /// Keys that mark money received from a loan. EmprestimoRecebidoDe matches each one as whole
    /// words.
    /// </summary>
    public static readonly IReadOnlyList<string> EmprestimoRecebido =
    [
        "CREDIARIO",
        "EMPRESTIMO",
        "CRED PESSOAL",
        "CREDITO PESSOAL",
    ];

    /// <summary>
    /// Como <see cref="FiscalComPosicao"/>, mas so devolve o resultado quando a chave
    /// vencedora esta em <see cref="FiscaisAutomaticos"/>.
    /// </summary>
    public static (string Codigo, int Posicao, int Comprimento)? FiscalAutomaticoDe(string? chaveNormalizada, bool entrada)
    {
        // Null or empty text has no key to find.
        if (string.IsNullOrEmpty(chaveNormalizada)) return null;
        // Padding lets a key at the very start or end of the text still be found with spaces on
        // both sides.
        var preparado = " " + chaveNormalizada + " ";
        string? melhorCodigo = null;
        string? melhorChave = null;
        // int.MaxValue is a sentinel, so any real match position beats it.
        var melhorPosicao = int.MaxValue;
        var melhorComprimento = 0;
        foreach (var (chave, codigo, deEntrada) in Fiscais)
        {
            // Skips keys whose direction differs from the movement's direction.
            if (deEntrada != entrada) continue;
            // The match begins at the space before the key. In the padded text that index equals
            // the key's start index in the unpadded text: "SALARIO" in "PAGTO SALARIO" is found at
            // 5.
            var posicao = preparado.IndexOf(" " + chave + " ", StringComparison.Ordinal);
            if (posicao < 0) continue;
            // The earliest position wins. At an equal position the longer key wins; a later key of
            // equal length does not replace an earlier one.
            if (posicao < melhorPosicao || (posicao == melhorPosicao && chave.Length > melhorComprimento))
            {
                melhorPosicao = posicao;
                melhorComprimento = chave.Length;
                melhorCodigo = codigo;
                melhorChave = chave;
            }
        }
        // The choice is made over all fiscal keys first, so a non-automatic winner hides an
        // automatic key found later. Example: "SALARIO JUROS CAPITAL" with entrada true picks
        // "SALARIO" at 0 over "JUROS CAPITAL" at 8 and returns null.
        if (melhorCodigo is null || melhorChave is null || !FiscaisAutomaticos.Contains(melhorChave)) return null;
        // Comprimento is the key's own length, without the padding spaces.
        return (melhorCodigo, melhorPosicao, melhorComprimento);
    }

    /// <summary>
    /// Gives only the code from FiscalComPosicao, or null when no fiscal key of that direction
    /// appears.
    /// </summary>
    public static string? FiscalDe(string? chaveNormalizada, bool entrada)
        => FiscalComPosicao(chaveNormalizada, entrada)?.Codigo;

    /// <summary>
    /// Codigo fiscal da chave que aparece primeiro no texto (a mais longa em caso de empate),
    /// com a posicao e o comprimento dela.
    /// </summary>
    public static (string Codigo, int Posicao, int Comprimento)? FiscalComPosicao(string? chaveNormalizada, bool entrada)
    {
        // Same search as FiscalAutomaticoDe but without the FiscaisAutomaticos filter. Any
        // matching fiscal key in the right direction can win.
        if (string.IsNullOrEmpty(chaveNormalizada)) return null;
        var preparado = " " + chaveNormalizada + " ";
        string? melhorCodigo = null;
        var melhorPosicao = int.MaxValue;
        var melhorComprimento = 0;
        foreach (var (chave, codigo, deEntrada) in Fiscais)
        {
            if (deEntrada != entrada) continue;
            // The position is the key's start index in the unpadded text, for example 6 for "IRRF"
            // in "RETEN IRRF".
            var posicao = preparado.IndexOf(" " + chave + " ", StringComparison.Ordinal);
            if (posicao < 0) continue;
            if (posicao < melhorPosicao || (posicao == melhorPosicao && chave.Length > melhorComprimento))
            {
                melhorPosicao = posicao;
                melhorComprimento = chave.Length;
                melhorCodigo = codigo;
            }
        }
        // The result is null when no key of the given direction appears as whole words.
        if (melhorCodigo is null) return null;
        return (melhorCodigo, melhorPosicao, melhorComprimento);
    }

    /// <summary>
    /// Codigo de emprestimo recebido quando a entrada traz uma chave de emprestimo e
    /// nenhuma chave de movimento so de saida.
    /// </summary>
    public static string? EmprestimoRecebidoDe(string? chaveNormalizada, bool entrada)
    {
        // Applies only to incoming movements. An outgoing movement never yields the loan-received
        // code.
        if (!entrada || string.IsNullOrEmpty(chaveNormalizada)) return null;
        var preparado = " " + chaveNormalizada + " ";
        // The veto runs before the loan keys are checked. "PAGAMENTO EMPRESTIMO" and "RESGATE
        // EMPRESTIMO" are Todas keys with a SoDeSaida code. So "PAGAMENTO EMPRESTIMO 03" returns
        // null even though it contains "EMPRESTIMO".
        if (Todas.Any(t => SoDeSaida.Contains(t.Codigo)
                           && preparado.Contains(" " + t.Chave + " ", StringComparison.Ordinal)))
            return null;
        // At least one EmprestimoRecebido key must appear as whole words. "CREDITO PESSOAL
        // LIBERADO" passes, while "EMPRESTIMOS" alone does not.
        if (!EmprestimoRecebido.Any(p => preparado.Contains(" " + p + " ", StringComparison.Ordinal)))
            return null;
        // Reached only for an incoming movement with a loan key and no outgoing-only key.
        return "V2-11-02-06";
    }

    /// <summary>
    /// True quando a chave e de pagamento de bem financiado (banco de montadora ou consorcio).
    /// </summary>
    public static bool EhPagamentoDeBem(string? chaveNormalizada)
    {
        // Null or empty text is never a financed-asset payment.
        if (string.IsNullOrEmpty(chaveNormalizada)) return false;
        var preparado = " " + chaveNormalizada + " ";
        foreach (var (chave, codigo) in Todas)
        {
            // Checks only Todas entries with this code, so adding a key with this code to Todas
            // extends the check.
            if (codigo != "V2-11-05-07") continue;
            // Whole-word match: "PARCELA CONSORCIO 12" gives true and "CONSORCIOS" gives false.
            if (preparado.Contains(" " + chave + " ", StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
