using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>
/// O CONTEÚDO da ajuda — embutido no executável a partir de
/// <c>BRABELIX.Ajuda.json</c>, ou lido do arquivo de override ao lado do programa.
///
/// <para>As telas são indexadas pela rota, e os campos pela chave (o <c>id</c> do
/// campo), junto com a tela que os ensina.</para>
/// </summary>
public static class AjudaConteudo
{
    /// <summary>O recurso embutido.</summary>
    public const string Recurso = "BRABELIX.Ajuda.json";

    /// <summary>
    /// Arquivo de override: se existir na pasta do programa, vence o embutido,
    /// sem recompilar.
    /// </summary>
    public const string ArquivoDeOverride = "ajuda.json";

    /// <summary>
    /// Cache filled on first access. The indexes are assigned before _telas, so once Telas is
    /// non-null both dictionaries are ready.
    /// </summary>
    private static IReadOnlyList<TelaDaAjuda>? _telas;
    private static Dictionary<string, TelaDaAjuda>? _porRota;
    private static Dictionary<string, (CampoDaAjuda Campo, TelaDaAjuda Tela)>? _porChave;

    /// <summary>Todas as telas, na ORDEM em que aparecem no JSON.</summary>
    public static IReadOnlyList<TelaDaAjuda> Telas => _telas ?? Carregar();

    /// <summary>A tela de uma rota — e nenhuma para uma tela que a ajuda não conhece.</summary>
    public static TelaDaAjuda? DaRota(string? rota)
    {
        if (string.IsNullOrWhiteSpace(rota)) return null;
        // This only forces the load, so _porRota is non-null on the next line.
        var _ = Telas;
        return _porRota!.TryGetValue(rota, out var t) ? t : null;
    }

    /// <summary>O campo de uma chave, JUNTO com a tela que o ensina.</summary>
    public static (CampoDaAjuda Campo, TelaDaAjuda Tela)? DaChave(string? chave)
    {
        // A blank or null key answers null without loading the file.
        if (string.IsNullOrWhiteSpace(chave)) return null;
        // This forces the load so _porChave is set before the lookup.
        var _ = Telas;
        return _porChave!.TryGetValue(chave, out var v) ? v : null;
    }

    private static IReadOnlyList<TelaDaAjuda> Carregar()
    {
        string texto;
        // The override beside the executable wins whenever it exists. Its content replaces the
        // embedded resource entirely, not field by field.
        var caminho = Path.Combine(AppContext.BaseDirectory, ArquivoDeOverride);
        if (File.Exists(caminho))
        {
            texto = File.ReadAllText(caminho);
        }
        else
        {
            // A missing embedded resource is a build error, so it throws instead of showing an
            // empty panel.
            using var fluxo = typeof(AjudaConteudo).Assembly.GetManifestResourceStream(Recurso)
                ?? throw new InvalidOperationException(
                    "A AJUDA não foi embutida no executável (recurso «" + Recurso + "»). "
                    + "O painel de ajuda depende dela — sem isto ele seria porta pintada.");
            using var leitor = new StreamReader(fluxo);
            texto = leitor.ReadToEnd();
        }

        // Malformed JSON, or a missing "telas", "campos", "id", "controle", "rota", "rotulo" or
        // "grupo", throws here or below, and nothing is cached.
        using var doc = JsonDocument.Parse(texto);
        var telas = new List<TelaDaAjuda>();
        foreach (var t in doc.RootElement.GetProperty("telas").EnumerateArray())
        {
            var campos = new List<CampoDaAjuda>();
            foreach (var c in t.GetProperty("campos").EnumerateArray())
            {
                campos.Add(new CampoDaAjuda(
                    Id: c.GetProperty("id").GetString()!,
                    Controle: c.GetProperty("controle").GetString()!,
                    Rotulo: Texto(c, "rotulo"),
                    Aceita: Texto(c, "aceita"),
                    Fonte: Texto(c, "fonte") ?? "vazio",
                    Titulo: Texto(c, "titulo"),
                    EmMiudos: Texto(c, "em_miudos"),
                    Exemplo: Texto(c, "exemplo"),
                    AncoraDoAnexo: Texto(c, "ancora_do_anexo")));
            }
            telas.Add(new TelaDaAjuda(
                Rota: t.GetProperty("rota").GetString()!,
                Rotulo: t.GetProperty("rotulo").GetString()!,
                Grupo: t.GetProperty("grupo").GetString()!,
                OQueFaz: Texto(t, "o_que_faz"),
                Campos: campos,
                Video: Texto(t, "video"),
                VideoSegundos: Inteiro(t, "video_segundos")));
        }

        // A repeated rota makes ToDictionary throw, so every rota must be unique across screens.
        _porRota = telas.ToDictionary(t => t.Rota, StringComparer.Ordinal);
        _porChave = new Dictionary<string, (CampoDaAjuda, TelaDaAjuda)>(StringComparer.Ordinal);
        foreach (var t in telas)
        {
            foreach (var c in t.Campos)
            {
                // The indexer overwrites, so a field id repeated on several screens points to the
                // last screen in the JSON.
                _porChave[c.Id] = (c, t);
            }
        }
        // _telas is assigned last, which ends the reloads done by Telas.
        return _telas = telas;
    }

    private static int? Inteiro(JsonElement e, string nome)
    {
        if (!e.TryGetProperty(nome, out var v) || v.ValueKind != JsonValueKind.Number) return null;
        // A fractional number, or one outside int range (for example 3.5 or 1e10), yields null
        // instead of throwing.
        return v.TryGetInt32(out var n) ? n : (int?)null;
    }

    /// <summary>
    /// An absent property or a non-string value (JSON null, number) yields null.
    /// </summary>
    private static string? Texto(JsonElement e, string nome)
        => e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
