using Dapper;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>O aviso que o saber SUGERIU, despachado ao catálogo, e SÓ se a pessoa disse que sim.</summary>
public sealed record AvisoDePendencia(string Catalogo, string Codigo, string Envio, string Pergunta);

/// <summary>Uma pendência que a fila guardou e que volta pra consentida.</summary>
public sealed record PendenciaNaFila(long Id, string Catalogo, string Codigo);

/// <summary>
/// A porta do lado do app. Repete a checagem do abridor de propósito: duas fechaduras não são
/// redundância, são a distância entre a regra e um remendo.
/// </summary>
public sealed class PendenciaCatalogoService
{
    private readonly SqliteConnection _conn;
    public PendenciaCatalogoService(SqliteConnection conn) => _conn = conn;

    /// <summary>
    /// Devolve o aviso, NUNCA o envio em si. Quem pergunta mostra o texto e só chama
    /// Registrar com consentida=true quando a pessoa apertar o botão.
    /// </summary>
    public AvisoDePendencia? Avaliar(CatalogoEspelhado cat, string codigo)
    {
        // The key is trimmed and upper-cased invariantly, exactly as Registrar and Decisao do, so
        // a notice, its stored decision and later lookups all match the same row; null or blank
        // input yields no notice.
        var chave = (codigo ?? "").Trim().ToUpperInvariant();
        if (chave.Length == 0) return null;
        if (_conn.ExecuteScalar<long>($"SELECT COUNT(*) FROM {cat.Tabela} WHERE {cat.ChaveColuna} = @chave", new { chave }) > 0)
            return null;                                                              // está lá: nada a dizer
        // Any stored decision, refused or consented, suppresses a new notice, so a person who said
        // no is never asked again.
        if (_conn.ExecuteScalar<long>("SELECT COUNT(*) FROM pendencia_catalogo WHERE catalogo = @cat AND codigo = @chave",
                                      new { cat = cat.Nome, chave }) > 0)
            return null;                                                              // já sabemos dele

        // The question embeds this exact text, so what the person approves is what the queue would
        // send.
        var envio = $"{{\"catalogo\":\"{cat.Nome}\",\"codigo\":\"{chave}\"}}";
        var pergunta = $"«{chave}» não está no catálogo. Podemos avisar o robô para que ele avalie incluí-lo? " +
                       $"Sairia da sua máquina exatamente isto: {envio} — o código e nada mais, nem seu saldo, nem " +
                       $"quanto você tem. Se preferir não enviar, o ativo continua cadastrado do mesmo jeito: só a " +
                       $"cotação automática não vai funcionar para ele.";
        return new AvisoDePendencia(cat.Nome, chave, envio, pergunta);
    }

    /// <summary>Guarda a decisão. O key_id da máquina entra no envio, nunca aqui: decifra noutra.</summary>
    public void Registrar(string catalogo, string codigo, bool consentida, string agoraIso)
        => _conn.Execute(@"
INSERT INTO pendencia_catalogo(catalogo, codigo, consentida, decidida_em, enviada_em)
VALUES(@catalogo, @codigo, @consentida, @agora, NULL)
ON CONFLICT(catalogo, codigo) DO UPDATE SET consentida = @consentida, decidida_em = @agora;",
            new { catalogo, codigo = (codigo ?? "").Trim().ToUpperInvariant(), consentida = consentida ? 1 : 0, agora = agoraIso });

    /// <summary>Só o que foi CONSENTIDO e ainda não saiu. Não-consentida nunca aparece aqui.</summary>
    public IReadOnlyList<PendenciaNaFila> ParaEnviar()
        => _conn.Query<PendenciaNaFila>(
                "SELECT id AS Id, catalogo AS Catalogo, codigo AS Codigo FROM pendencia_catalogo " +
                "WHERE consentida = 1 AND enviada_em IS NULL ORDER BY id")
            .AsList();

    /// <summary>
    /// Setting enviada_em drops the row from ParaEnviar; consentida is left as it was.
    /// </summary>
    public void MarcarEnviada(long id, string agoraIso)
        => _conn.Execute("UPDATE pendencia_catalogo SET enviada_em = @agora WHERE id = @id", new { id, agora = agoraIso });

    /// <summary>null = nunca foi decidida; true = consentida (aguarda o envio); false = não mandar jamais.</summary>
    public bool? Decisao(string catalogo, string codigo)
    {
        // With no row this yields null, which means the code was never decided.
        var v = _conn.QuerySingleOrDefault<long?>(
            "SELECT consentida FROM pendencia_catalogo WHERE catalogo = @catalogo AND codigo = @codigo",
            new { catalogo, codigo = (codigo ?? "").Trim().ToUpperInvariant() });
        // Only a stored 1 counts as consent; any other stored value reads as refusal.
        return v is null ? null : v == 1L;
    }
}
