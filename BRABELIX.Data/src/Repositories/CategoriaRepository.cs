using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Repositories;

public sealed class CategoriaRepository : RepositorioBase
{
    // `tratamento` guarda o tratamento fiscal da categoria; `codigo` é o
    // código da taxonomia fiscal.
    private const string Cols =
        "id AS Id, nome AS Nome, pai_id AS PaiId, natureza AS Natureza, " +
        "ativa AS Ativa, criado_em AS CriadoEm, tratamento AS Tratamento, " +
        "codigo AS Codigo, ficha_pagamento AS FichaPagamento";

    public CategoriaRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    public Categoria Inserir(Categoria c) => Timing.Run("Categoria.Inserir", () =>
    {
        var agora = Agora();
        // A coluna nao_consumo deriva da natureza.
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO categoria(nome,pai_id,natureza,ativa,criado_em,tratamento,nao_consumo) " +
            "VALUES(@Nome,@PaiId,@Natureza,@Ativa,@Agora,@Tratamento,@NaoConsumo); " +
            "SELECT last_insert_rowid();",
            new { c.Nome, c.PaiId, c.Natureza, c.Ativa, Agora = agora, c.Tratamento, NaoConsumo = c.Natureza == "nao_consumo" ? 1 : 0 });
        return c with { Id = id, CriadoEm = agora };
    });

    public Categoria? Obter(long id) => Timing.Run("Categoria.Obter", () =>
        Conn.QuerySingleOrDefault<Categoria>(
            $"SELECT {Cols} FROM categoria WHERE id=@id", new { id }));

    /// <summary>
    /// Lista as categorias com cada pai antes dos seus filhos, filhos por
    /// nome. A ordenação fica no SQL.
    /// </summary>
    public IReadOnlyList<Categoria> Listar() => Timing.Run("Categoria.Listar", () =>
        Conn.Query<Categoria>(
            $"SELECT {Cols} FROM categoria " +
            "ORDER BY COALESCE(pai_id, id), pai_id IS NOT NULL, nome",
            buffered: true).AsList());

    public void Renomear(long id, string nome) => Timing.Run("Categoria.Renomear",
        () => Conn.Execute("UPDATE categoria SET nome=@nome WHERE id=@id", new { nome, id }));

    public void DefinirAtiva(long id, bool ativa) => Timing.Run("Categoria.DefinirAtiva",
        () => Conn.Execute("UPDATE categoria SET ativa=@ativa WHERE id=@id", new { ativa, id }));

    /// <summary>
    /// Quem ainda aponta esta categoria, por lugar, para a mensagem dizer
    /// exatamente por que não dá para excluir: `lancamento`,
    /// `lancamento_parte`, `previsto`, `orcamento` e `recorrencia`, todos
    /// pela coluna `categoria_id`.
    /// </summary>
    public IReadOnlyList<string> QuemUsa(long id) => Timing.Run("Categoria.QuemUsa", () =>
    {
        var razoes = new List<string>();
        // Each check is its own query; the reasons come out in this fixed order, and an unused
        // category yields an empty list.
        if (Conn.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM lancamento WHERE categoria_id=@id)", new { id }) == 1)
            razoes.Add("lançamentos");
        if (Conn.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM lancamento_parte WHERE categoria_id=@id)", new { id }) == 1)
            razoes.Add("partes de lançamentos divididos");
        if (Conn.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM previsto WHERE categoria_id=@id)", new { id }) == 1)
            razoes.Add("compromissos na agenda");
        if (Conn.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM orcamento WHERE categoria_id=@id)", new { id }) == 1)
            razoes.Add("orçamentos");
        if (Conn.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM recorrencia WHERE categoria_id=@id)", new { id }) == 1)
            razoes.Add("séries de recorrência (mesmo canceladas — são história)");
        return razoes;
    });

    public bool TemFilhas(long id) => Timing.Run("Categoria.TemFilhas", () =>
        Conn.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM categoria WHERE pai_id=@id)", new { id }) == 1);

    /// <summary>
    /// Child categories also block deletion but are not in QuemUsa's reasons. This runs up to six
    /// queries.
    /// </summary>
    public bool EmUso(long id) =>
        QuemUsa(id).Count > 0 ||
        TemFilhas(id);

    /// <summary>
    /// Grava o tratamento fiscal da categoria. O valor precisa ser do
    /// vocabulário <see cref="TratamentoFiscal"/>: a coluna é lida por
    /// igualdade exata, então um valor fora do conjunto é recusado aqui.
    /// </summary>
    public void DefinirTratamento(long id, string tratamento) => Timing.Run("Categoria.DefinirTratamento",
        () =>
        {
            // The check runs before the UPDATE, so an unknown value leaves the stored treatment
            // unchanged.
            if (!TratamentoFiscal.Aceita(tratamento))
            {
                throw new ArgumentException(
                    $"«{tratamento}» não é um tratamento fiscal que esta casa reconheça. A " +
                    "coluna é lida por IGUALDADE EXATA pelos motores — um valor fora do " +
                    "vocabulário existe no banco e não cruza com nada. Conhecidos: " +
                    string.Join(", ", TratamentoFiscal.Conhecidos),
                    nameof(tratamento));
            }
            Conn.Execute("UPDATE categoria SET tratamento=@tratamento WHERE id=@id", new { tratamento, id });
        });

    /// <summary>
    /// Categoria referenciada não pode sumir sem aviso: a violação de FK é
    /// traduzida em <c>FkRestrictException</c>. Mesmo padrão do
    /// <c>ContaRepository.Excluir</c>.
    /// </summary>
    public void Excluir(long id) => Timing.Run("Categoria.Excluir", () =>
    {
        try
        {
            Conn.Execute("DELETE FROM categoria WHERE id=@id", new { id });
        }
        catch (SqliteException ex) when (RepositorioBase.IsFkViolation(ex))
        {
            // As in Conta, only FK violations become FkRestrictException.
            throw new FkRestrictException("categoria");
        }
    });
}
