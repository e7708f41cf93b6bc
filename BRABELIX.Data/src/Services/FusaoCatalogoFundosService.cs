using Dapper;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// O <b>portão</b> por onde o robô entrega o que pegou na fonte para o catálogo de fundos:
/// a tabela, a chave, o laudo e o carimbo de vigência.
/// </summary>
/// <remarks>
/// Regras que valem aqui:
///  1. Cada linha registra o dia em que a fonte <b>começou</b> a publicá-la
///     (vigencia_inicio) e em que <b>parou</b> (vigencia_fim). O que some da fonte não é
///     apagado, só recebe vigencia_fim; o que volta a ser publicado deixa de estar datado.
///  2. A data gravada é a que acompanha o que o robô entrega (<c>dataIso</c>), não o
///     instante da gravação.
/// </remarks>
public sealed class FusaoCatalogoFundosService
{
    private readonly SqliteConnection _conn;
    public FusaoCatalogoFundosService(SqliteConnection conn) => _conn = conn;

    /// <summary>
    /// O catálogo destes fundos, do registro único — de onde saem o nome e a série
    /// que os identificam.
    /// </summary>
    public static CatalogoEspelhado Catalogo => CatalogosDoRobo.Por("fundos");

    /// <summary>
    /// Funde o que o robô recebeu. <paramref name="itens"/> vem do robô de ETL:
    /// cada fundo com cadastro e situação.
    ///
    /// Grava o que a fonte publica nesta data; o que estava vigente e não veio
    /// recebe vigencia_fim.
    /// </summary>
    public LaudoDaFusao Fundir(string dataIso, string agoraIso, IReadOnlyList<FundoRecebido> itens)
    {
        var catalogo = Catalogo;

        // Sem CNPJ ou sem nome o item é recusado.
        var validos = itens.Where(i =>
            !string.IsNullOrWhiteSpace(i.Cnpj) && !string.IsNullOrWhiteSpace(i.Nome)).ToList();
        // Example: 10 items with 2 lacking a CNPJ or a name give Recusados 2 and Recebidos 8.
        int recusados = itens.Count - validos.Count;

        // With no valid item nothing is written and nothing is stamped. No row gets an end date,
        // so a delivery made only of refused items leaves the catalogue as it was.
        if (validos.Count == 0) return LaudoDaFusao.Nada(catalogo.Nome, dataIso) with { Recusados = recusados };

        using var tx = _conn.BeginTransaction();

        // O que o catálogo guardava ANTES desta execução: cada chave que NÃO estava lá é
        // nova. Tem que ser lido antes de gravar qualquer coisa.
        // Tupla, e não uma classe nossa: quem monta a lista é o Dapper, a partir do SELECT.
        var anterior = _conn.Query<(string Cnpj, string Subclasse, string VigenciaFim)>(
                "SELECT cnpj AS Cnpj, subclasse AS Subclasse, vigencia_fim AS VigenciaFim FROM catalogo_fundo", transaction: tx)
            .ToDictionary(x => x.Cnpj + "|" + x.Subclasse, x => x.VigenciaFim, StringComparer.Ordinal);

        int primeiraVez = 0, atualizados = 0, ressuscitados = 0;

        // Fonte da nova vigência = todos os CNPJs recebidos na mesma execução.
        _conn.Execute(
            "CREATE TEMP TABLE IF NOT EXISTS fusao_fundos (chave TEXT PRIMARY KEY);DELETE FROM fusao_fundos;", transaction: tx);

        foreach (var c in validos)
        {
            string cnpj = CnpjDoFundo.Pontuar(c.Cnpj);
            string sub = c.Subclasse ?? "";
            // This key must match cnpj || '|' || subclasse in the end-dating UPDATE. That only
            // holds because rows are stored with the CNPJ as Pontuar returns it, and with a null
            // subclass stored as "".
            var chave = cnpj + "|" + sub;

            // The lookup is against the snapshot taken before writing. A key repeated in the same
            // delivery is counted twice: as new twice when it was absent, or as updated twice when
            // present.
            if (anterior.TryGetValue(chave, out var vigenciaFimAntes))
            {
                atualizados++;
                // Ressuscitados is a subset of Atualizados, not a separate count.
                if (vigenciaFimAntes is not null) ressuscitados++;  // vinha datado e voltou a ser emitido
            }
            else primeiraVez++;

            // vigencia_inicio is only set on insert. An update, including a revival, keeps the
            // original start date.
            _conn.Execute($@"
INSERT INTO catalogo_fundo(cnpj,subclasse,nivel,nome,situacao,classificacao,trib_longo_prazo,fonte,vigencia_inicio,vigencia_fim,subclasse_nome)
VALUES(@cnpj,@sub,@nivel,@nome,@situacao,@classificacao,@trib,@fonte,@data,NULL,@subNome)
ON CONFLICT(cnpj,subclasse) DO UPDATE SET
    nivel = @nivel, nome = @nome, situacao = @situacao, classificacao = @classificacao,
    trib_longo_prazo = @trib, fonte = @fonte, subclasse_nome = @subNome,
    -- ✅ RESSUSCITA: o que a fonte voltou a publicar deixa de estar datado.
    vigencia_fim = NULL;",
                new
                {
                    cnpj, sub,
                    nivel = c.Nivel,
                    nome = c.Nome.Trim(),
                    situacao = string.IsNullOrWhiteSpace(c.Situacao) ? null : c.Situacao,
                    classificacao = string.IsNullOrWhiteSpace(c.Classificacao) ? null : c.Classificacao,
                    trib = string.IsNullOrWhiteSpace(c.TribLongoPrazo) ? null : c.TribLongoPrazo,
                    fonte = "robô/" + catalogo.Nome,
                    data = dataIso,
                    subNome = string.IsNullOrWhiteSpace(c.SubclasseNome) ? null : c.SubclasseNome.Trim()
                }, transaction: tx);

            // OR IGNORE because the same key can come twice in one delivery.
            _conn.Execute("INSERT OR IGNORE INTO fusao_fundos(chave) VALUES(@chave);",
                new { chave }, transaction: tx);
        }

        // ✅ A única primitiva que decide "sumiu mesmo": compara o que a fonte
        // publica hoje com o que a gente tinha como vigente.
        int marcados = _conn.Execute("UPDATE catalogo_fundo SET vigencia_fim = @data WHERE vigencia_fim IS NULL AND (cnpj || '|' || subclasse) NOT IN (SELECT chave FROM fusao_fundos);",
            new { data = dataIso }, transaction: tx);

        // Solta a tabela temporária.
        _conn.Execute("DROP TABLE IF EXISTS fusao_fundos;", transaction: tx);

        tx.Commit();

        // The stamp runs after the commit, outside the transaction. If it fails, the merge stays
        // saved.
        new SincronizacaoService(_conn).Carimbar(catalogo.Serie, dataIso, agoraIso);

        return new LaudoDaFusao(
            Catalogo: catalogo.Nome, Data: dataIso,
            Recebidos: validos.Count, Novos: primeiraVez,
            Atualizados: atualizados, Ressuscitados: ressuscitados,
            Marcados: marcados, Recusados: recusados);
    }
}

/// <summary>Um fundo recebido da fonte: cadastro + situação, juntos.</summary>
public sealed record FundoRecebido(
    string Cnpj, string Subclasse, string Nivel, string Nome,
    string Situacao, string Classificacao, string TribLongoPrazo, string VigenciaFim,
    string? SubclasseNome = null);

/// <summary>O que a fusão de um dia fez no catálogo.</summary>
public sealed record LaudoDaFusao(
    string Catalogo, string Data,
    int Recebidos, int Novos, int Atualizados, int Ressuscitados, int Marcados, int Recusados)
{
    /// <summary>
    /// All counts are zero. The caller sets Recusados with `with`.
    /// </summary>
    public static LaudoDaFusao Nada(string catalogo, string data) =>
        new(catalogo, data, 0, 0, 0, 0, 0, 0);
}

/// <summary>Um item recebido da fonte para um catálogo do robô.</summary>
public sealed record ItemDoCatalogoRecebido(
    string Chave, string Classe, string Tipo, string Segmento, string Setor, string Nome,
    string Cnpj);
