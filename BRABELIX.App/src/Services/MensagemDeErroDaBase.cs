using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A falha de uma operação na base dita para a pessoa: a cerca de somente leitura, o registro
/// repetido, o registro de que outros dependem, a base ocupada — e a frase das cercas da própria
/// base, quando é ela que recusa.
/// </summary>
public static class MensagemDeErroDaBase
{
    /// <summary>O complemento do «Não foi possível …»: « na base» quando foi a base que recusou.</summary>
    public static string Tipo(Exception e) => e is SqliteException ? " na base" : "";

    /// <summary>A frase da falha; <paramref name="oQue"/> nomeia a operação (a tela, a gravação).</summary>
    public static string Para(Exception e, string oQue) => e switch
    {
        SqliteException { SqliteErrorCode: 8 } =>
            "a base está em somente leitura — a licença não permite gravar agora. Ver, exportar, backup e restaurar continuam.",
        SqliteException { SqliteErrorCode: 5 or 6 } =>
            "a base está ocupada com outra operação. Tente de novo em instantes.",
        SqliteException { SqliteErrorCode: 19 } s when s.Message.Contains("UNIQUE", StringComparison.Ordinal) =>
            "já existe um registro igual a este.",
        SqliteException { SqliteErrorCode: 19 } s when s.Message.Contains("FOREIGN KEY", StringComparison.Ordinal) =>
            "outros registros dependem deste, ou ele aponta para um que não existe.",
        SqliteException s => $"{oQue}: {TextoDaBase(s)}",
        _ => e.Message,
    };

    /// <summary>A frase da falha sem nomear a operação.</summary>
    public static string SemParametro(Exception e) => Para(e, "a base recusou");

    // "SQLite Error 19: 'texto da cerca'." gives "texto da cerca".
    private static string TextoDaBase(SqliteException s)
    {
        var m = s.Message;
        var i = m.IndexOf('\'');
        var j = m.LastIndexOf('\'');
        return i >= 0 && j > i ? m[(i + 1)..j] : m;
    }
}
