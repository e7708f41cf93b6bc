using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// A *pessoa* como contexto de aplicação — o "whose view" do produto (modelo conceitual
/// v2 §2.4, Decisão D-014 / D-015). A pessoa já existe na base desde a D-007
/// (<c>pessoa_id</c> na <c>declaracao</c>): esta camada é a superfície que a aplicação usa —
/// listar, trocar de titular.
/// </summary>
public sealed record PessoaNaCasa(Pessoa Pessoa, long? UnidadeId, string? UnidadeRotulo, int Declaracoes, IReadOnlyList<int>? Anos = null)
{
    /// <summary>A pessoa está "em casa": é dona de ao menos uma unidade declaratória.</summary>
    public bool TemUnidade => UnidadeId is not null;
}

/// <summary>Quem está representada pelo app nesta casa — o contexto de titular (§4 do modelo v2).</summary>
/// <param name="Rotulo">Rótulo para o rodapé da janela ("Titular: …" — vocabulário oficial).</param>
/// <param name="Unidades">
/// Quantas unidades declaratórias (titulares) a casa tem *em casa* — o app tem multi-titular
/// (todas vêm na ficha; cada uma declara).
/// </param>
/// <remarks>
/// As listas ("Onde aparece", "Em conflito", "Firmezas em disputa") ainda não filtram por
/// titular — esse corte chega com os relatórios da integração da ficha (P10).
/// </remarks>
public sealed record ContextoTitular(string Rotulo, int Unidades)
{
    /// <summary>Mais de uma pessoa ocupa a casa — os relatórios não filtram por titular (chega com a ficha v2, P10).</summary>
    public bool Ambiguo => Unidades > 1;
}

/// <summary>
/// Serviço da pessoa (v2): leitura para a UI (quem está na casa) e o titular em uso.
/// Cadastro editável é a vez da *Ficha da pessoa* (P10); aqui, "quem declara aqui"
/// continua selecionado na gestão da casa ("Casa", menu Arquivo).
/// </summary>
public sealed class PessoaService
{
    private readonly SqliteConnection _conn;
    private readonly PessoaRepository _pessoas;

    public PessoaService(SqliteConnection conn)
    {
        _conn = conn;
        _pessoas = new PessoaRepository(conn, null);
    }

    /// <summary>Só os dígitos do CPF — o dado cru do documento (D-017).</summary>
    public static string? NormalizarCpf(string? cru)
    {
        if (string.IsNullOrWhiteSpace(cru)) return null;
        // Only ASCII digits survive, so "123.456.789-09" becomes "12345678909". Input with no
        // digits at all returns null rather than an empty string.
        var digitos = new string(cru.Where(char.IsAsciiDigit).ToArray());
        return digitos.Length == 0 ? null : digitos;
    }

    /// <summary>Pessoas que declaram nesta casa (com unidade), em ordem de nome.</summary>
    public IReadOnlyList<PessoaNaCasa> Listar() => Listar(incluirInativas: false);

    /// <summary>Os anos que a unidade declarou (lista crua "2020,2021,…" → anos ordenados).</summary>
    private static IReadOnlyList<int> AnosDe(string? lista)
        => string.IsNullOrWhiteSpace(lista)
            ? Array.Empty<int>()
            : lista.Split(',').Select(a => int.TryParse(a.Trim(), out var n) ? n : 0)
                   .Where(n => n > 0).Distinct().OrderBy(n => n).ToList();

    /// <summary>Pessoas da casa (com a sua unidade e contagem de declarações por unidade);
    /// com <paramref name="incluirInativas"/>, todas — inclusive as sem unidade (v2: pessoa-base
    /// só como membro; o app não declara por ela até ter unidade). (D-045)</summary>
    public IReadOnlyList<PessoaNaCasa> Listar(bool incluirInativas)
    {
        var pessoasBase = incluirInativas ? _pessoas.ListarTodas() : _pessoas.Listar();
        // Returning early skips the unit query when there is nobody to match it against.
        if (pessoasBase.Count == 0) return Array.Empty<PessoaNaCasa>();

        // Unidade(s) declaratória(s) ativa(s) por pessoa, com contagem de declarações e os anos.
        var unidades = _conn.Query<dynamic>(@"
            SELECT u.id AS Id, u.pessoa_id AS PessoaId, u.rotulo AS Rotulo,
                   (SELECT COUNT(*) FROM declaracao d WHERE d.unidade_declaratoria_id = u.id) AS Decls,
                   (SELECT GROUP_CONCAT(d.ano) FROM declaracao d WHERE d.unidade_declaratoria_id = u.id) AS Anos
            FROM unidade_declaratoria u
            WHERE u.ativa = 1 AND u.pessoa_id IS NOT NULL
            ORDER BY u.id").ToList();
        // The query is ordered by u.id, so when one person owns several active units only the
        // lowest-id unit is kept. Its count and years stand for that person, and the other units'
        // declarations are not added in.
        var porPessoa = unidades.GroupBy(u => (long)u.PessoaId).ToDictionary(g => g.Key, g => g.First());

        return pessoasBase.Select(p =>
            porPessoa.TryGetValue(p.Id, out var u)
                ? new PessoaNaCasa(p, (long)u.Id, (string)u.Rotulo, (int)(long)u.Decls, AnosDe((string?)u.Anos))
                : new PessoaNaCasa(p, null, null, 0)).ToList();
    }

    /// <summary>Quem declara nesta casa — o titular em uso, para o rodapé da janela e para os
    /// relatórios ("integridade patrimonial da pessoa"). (D-015)</summary>
    public ContextoTitular Titular()
    {
        var pessoas = Listar();
        if (pessoas.Count == 0) return new("Titular: — (nenhuma pessoa cadastrada)", 0);
        // Pessoa-base sem unidade (D-045) não "declara": titular = quem está em «Quem declara».
        var declarando = pessoas.Where(p => p.TemUnidade).ToList();
        // People exist but none owns an active unit. Unidades is 0, so Ambiguo stays false.
        if (declarando.Count == 0)
            return new("Titular: — (" + Vocabulario.Plural.De(pessoas.Count, "pessoa", "pessoas") + ", ninguém em «Quem declara»)", 0);
        // Unidades counts declaring people, one unit each as picked above, not units in the table.
        // Any count above 1 makes Ambiguo true.
        return declarando.Count == 1
            ? new($"Titular: {declarando[0].Pessoa.Nome}", 1)
            : new($"Titular: {declarando.Count} pessoas que declaram — escolha em «Pessoas»", declarando.Count);
    }
}
