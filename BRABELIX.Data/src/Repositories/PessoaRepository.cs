using System.Collections.Generic;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Pessoa (titular/dependente), física ou jurídica.
/// </summary>
public sealed class PessoaRepository : RepositorioBase
{
    private const string Cols =
        "id AS Id, nome AS Nome, cpf AS Cpf, data_nascimento AS DataNascimento, estado_ciclo AS EstadoCiclo, visibilidade AS Visibilidade, criado_em AS CriadoEm, natureza AS Natureza, cnpj AS Cnpj";

    public PessoaRepository(SqliteConnection conn, Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    public Pessoa Inserir(Pessoa p, string? papel = null, bool dependenteIrpf = false)
    {
        return Timing.Run("Pessoa.Inserir", () =>
        {
            var agora = Agora();
            var colunas = "nome,cpf,data_nascimento,estado_ciclo,visibilidade,criado_em,dependente_irpf,natureza,cnpj";
            var valores = "@Nome,@Cpf,@DataNascimento,@EstadoCiclo,@Visibilidade,@Agora,@Dep,@Natureza,@Cnpj";
            // When papel is null the column is left out of the INSERT, so the row gets whatever
            // the schema gives it rather than an explicit NULL.
            if (papel != null) { colunas += ",papel"; valores += ",@Papel"; }
            var id = Conn.ExecuteScalar<long>(
                $"INSERT INTO pessoa({colunas}) VALUES({valores}); SELECT last_insert_rowid();",
                new { p.Nome, p.Cpf, p.DataNascimento, p.EstadoCiclo, p.Visibilidade, Agora = agora, Papel = papel, Dep = dependenteIrpf ? 1 : 0, p.Natureza, p.Cnpj });
            // Reset on every call: 0 for a física, so the property always reflects only the latest
            // Inserir.
            CategoriasDaEmpresaReabertas = p.Natureza == "juridica" ? ListaCurtaDeCategorias.QuandoNasceAEmpresa(Conn) : 0;
            return p with { Id = id, CriadoEm = agora };
        });
    }

    /// <summary>Quantas categorias da lista curta foram reabertas por ter nascido uma empresa —
    /// valor zerado quando a pessoa é física.</summary>
    public int CategoriasDaEmpresaReabertas { get; private set; }

    public Pessoa? Obter(long id) => Timing.Run("Pessoa.Obter", () =>
        Conn.QuerySingleOrDefault<Pessoa>($"SELECT {Cols} FROM pessoa WHERE id=@id", new { id }));

    public IReadOnlyList<Pessoa> Listar() => Timing.Run("Pessoa.Listar", () =>
        Conn.Query<Pessoa>($"SELECT {Cols} FROM pessoa WHERE estado_ciclo='ativa' ORDER BY nome").AsList());

    public IReadOnlyList<Pessoa> ListarTodas() => Timing.Run("Pessoa.ListarTodas", () =>
        Conn.Query<Pessoa>($"SELECT {Cols} FROM pessoa ORDER BY nome").AsList());

    public int Alterar(long id, string nome, string? documento, string? dataNascimento,
        string? papel = null, bool? dependenteIrpf = null)
        => Timing.Run("Pessoa.Alterar", () =>
        {
            // O «documento» de uma Pessoa é CPF ou CNPJ, conforme a natureza.
            var natureza = Conn.ExecuteScalar<string>("SELECT natureza FROM pessoa WHERE id=@id", new { id });
            // A jurídica only gets nome and cnpj updated; dataNascimento, papel and dependenteIrpf
            // are ignored. An unknown id yields a null natureza, takes the física branch and
            // matches no row, returning 0.
            return natureza == "juridica"
                ? Conn.Execute("UPDATE pessoa SET nome=@nome, cnpj=@documento WHERE id=@id",
                    new { id, nome, documento })
                : Conn.Execute(
                $"UPDATE pessoa SET nome=@nome, cpf=@documento, data_nascimento=@dataNascimento, " +
                $"papel=COALESCE(@papel,papel), dependente_irpf=COALESCE(@marca,dependente_irpf) WHERE id=@id",
                new { id, nome, documento, dataNascimento, papel, marca = dependenteIrpf.HasValue ? (long?)(dependenteIrpf.Value ? 1 : 0) : null });
        });

    /// <summary>O papel da pessoa ('titular' quando não definido) e se está marcada como
    /// dependente no IRPF.</summary>
    public (string papel, bool marcaDependenteIrpf) PapelEMarca(long id)
        => Timing.Run("Pessoa.PapelEMarca", () =>
        {
            // QuerySingle throws when the id does not exist. NULL papel reads as 'titular' and
            // NULL dependente_irpf as 0.
            var row = Conn.QuerySingle<(string Papel, long Marca)>(
                "SELECT COALESCE(papel,'titular'), COALESCE(dependente_irpf,0) FROM pessoa WHERE id=@id", new { id });
            // Only a stored value of exactly 1 counts as marked.
            return (row.Papel, row.Marca == 1L);
        });

    public int DefinirEstado(long id, bool ativa) => Timing.Run("Pessoa.DefinirEstado", () =>
        Conn.Execute("UPDATE pessoa SET estado_ciclo=@e WHERE id=@id", new { id, e = ativa ? "ativa" : "inativa" }));

    /// <summary>Alterna a visibilidade da pessoa (visível ou oculta).</summary>
    public int DefinirVisibilidade(long id, bool visivel) => Timing.Run("Pessoa.DefinirVisibilidade", () =>
        Conn.Execute("UPDATE pessoa SET visibilidade=@v WHERE id=@id", new { id, v = visivel ? "visivel" : "oculta" }));

    /// <summary>Quem AINDA depende de um cadastro antes de ele sumir. Cada item devolve
    /// (rótulo, quantidade); só entram os itens com quantidade maior que zero.</summary>
    public IReadOnlyList<(string rotulo, long quantos)> Amarras(long id) => Timing.Run("Pessoa.Amarras", () =>
    {
        var fora = new List<(string, long)>();
        void conta(string rotulo, string sql)
        {
            // Any SqliteException drops just this item, so one failing count never empties the
            // whole list.
            try { var q = Conn.ExecuteScalar<long>(sql, new { id }); if (q > 0) fora.Add((rotulo, q)); }
            catch (SqliteException) { /* tabela ainda fora do escopo desta base — não amarra nada */ }
        }
        conta("conta", "SELECT count(*) FROM conta WHERE pessoa_id=@id");
        // Units without any declaração are not counted, because ExcluirComCascataSegura removes
        // those itself.
        conta("registro em «Quem declara» COM declaração",
            "SELECT count(*) FROM unidade_declaratoria u WHERE u.pessoa_id=@id AND EXISTS (SELECT 1 FROM declaracao d WHERE d.unidade_declaratoria_id = u.id)");
        conta("participação em declaração", "SELECT count(*) FROM declaracao_membro WHERE pessoa_id=@id");
        // Only links where she is titular block removal. Links where she is dependente are deleted
        // by the cascade.
        conta("vínculo em que ela é TITULAR de dependente", "SELECT count(*) FROM vinculo_dependencia WHERE titular_id=@id");
        conta("bem", "SELECT count(*) FROM bem WHERE pessoa_id=@id");
        conta("contrato de financiamento", "SELECT count(*) FROM contrato_financiamento WHERE pessoa_id=@id");
        conta("operação de cripto", "SELECT count(*) FROM cripto_operacao WHERE pessoa_id=@id");
        conta("aplicação no exterior", "SELECT count(*) FROM aplicacao_exterior WHERE pessoa_id=@id");
        conta("apuração gravada", "SELECT count(*) FROM apuracao WHERE pessoa_id=@id");
        conta("DARF", "SELECT count(*) FROM darf WHERE pessoa_id=@id");
        conta("doação recebida", "SELECT count(*) FROM doacao WHERE donatario_pessoa_id=@id");
        conta("participação societária (bem da empresa)", "SELECT count(*) FROM bem WHERE empresa_id=@id");
        conta("doação feita", "SELECT count(*) FROM doacao WHERE doador_pessoa_id=@id");
        conta("ajuste do ajuste anual", "SELECT count(*) FROM ajuste_daa_titular WHERE pessoa_id=@id");
        conta("teto do orçamento", "SELECT count(*) FROM orcamento WHERE pessoa_id=@id");
        // lancamento and lancamento_parte are summed into a single item.
        conta("despesa marcada «para quem»",
            "SELECT (SELECT count(*) FROM lancamento WHERE para_quem_id=@id) + (SELECT count(*) FROM lancamento_parte WHERE para_quem_id=@id)");
        return fora;
    });

    /// <summary>
    /// Deletes only the pessoa row and cleans up nothing; see ExcluirComCascataSegura.
    /// </summary>
    public int Excluir(long id) => Timing.Run("Pessoa.Excluir", () =>
        Conn.Execute("DELETE FROM pessoa WHERE id=@id", new { id }));

    /// <summary>Apaga a Pessoa numa única transação, removendo antes os vínculos em que ela é
    /// dependente e as unidades declaratórias dela sem declaração. Devolve (linhas apagadas em
    /// pessoa, vínculos de dependência removidos, unidades declaratórias órfãs removidas).</summary>
    public (int pessoa, int vinculosRemovidos, int unidadesOrfas) ExcluirComCascataSegura(long id)
        => Timing.Run("Pessoa.ExcluirCascata", () =>
        {
            // If any step throws, the transaction is disposed without Commit and none of the three
            // deletes persists.
            using var tx = Conn.BeginTransaction();
            // 1º apaga os vínculos de dependência em que esta pessoa é DEPENDENTE.
            var vinculos = Conn.Execute(
                "DELETE FROM vinculo_dependencia WHERE dependente_id=@id", new { id }, transaction: tx);
            // 2º apaga as unidades declaratórias da pessoa que não têm nenhuma declaração.
            var orfas = Conn.Execute(
                "DELETE FROM unidade_declaratoria WHERE pessoa_id=@id " +
                "AND NOT EXISTS (SELECT 1 FROM declaracao d WHERE d.unidade_declaratoria_id = unidade_declaratoria.id)",
                new { id }, transaction: tx);
            // 3º apaga a própria pessoa.
            var apagadas = Conn.Execute("DELETE FROM pessoa WHERE id=@id", new { id }, transaction: tx);
            // The links and units go before the pessoa row, so none is left pointing at a removed
            // id. An unknown id commits with all counts 0.
            tx.Commit();
            // Tuple order (pessoa, links, units) differs from the order the deletes ran in.
            return (apagadas, vinculos, orfas);
        });
}
