using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Capital de origem (ARQ §7.37.4): aplicações no exterior do MESMO proprietário.
/// Uma aplicação com Tipo = 'conta' fica ligada à conta (`Tipo` em `conta`) recém-criada do Pilar 2:
/// UMA fonte de verdade para o saldo (ARQ §7.37.1) e para a paridade (ARQ §7.37.2). Raiz de `retencao`.
/// </summary>
public sealed class AplicacaoExteriorRepository(Microsoft.Data.Sqlite.SqliteConnection conn, Infra.TimedExecutor? timing = null) : RepositorioBase(conn, timing)
{
    public const string TipoConta = "conta";
    public const string AtivoEmprestimoConcedido = "emprestimo_concedido";
    public const string AtivoCripto = "cripto";
    /// <summary>
    /// Holds the same text as TipoConta but is compared against ativo_tipo, not tipo.
    /// </summary>
    public const string AtivoConta = "conta";

    /// <summary>
    /// remunerada, grupo_codigo, ativo_tipo and conta_id are optional columns, so they stay out of
    /// Cols and are read only through their own methods.
    /// </summary>
    private const string Cols = "id AS Id, nome AS Nome, tipo AS Tipo, moeda AS Moeda, pais AS Pais, ativa AS Ativa, criado_em AS CriadoEm, ticker AS Ticker, quantidade AS Quantidade, pessoa_id AS PessoaId";

    /// <summary>
    /// A blank ticker is stored as null, otherwise upper-case. Quantity is written as
    /// invariant-culture text so the decimal separator is always '.'.
    /// </summary>
    public void DefinirTicker(long id, string? ticker, decimal? quantidade) => Timing.Run("AplicacaoExterior.DefinirTicker", () =>
        Conn.Execute("UPDATE aplicacao_exterior SET ticker=@ticker, quantidade=@quantidade WHERE id=@id",
            new { ticker = string.IsNullOrWhiteSpace(ticker) ? null : ticker.Trim().ToUpperInvariant(),
                  quantidade = quantidade?.ToString(CultureInfo.InvariantCulture), id }));

    public AplicacaoExterior Inserir(AplicacaoExterior a) => Timing.Run("AplicacaoExterior.Inserir", () =>
    {
        // Called only for its validation; the value actually stored comes from Normalizar.
        MoedaCanonica.Resolver(Conn, a.Moeda);         // resolve ou REJEITA no repositório (ARQ §23.10)
        var moeda = MoedaCanonica.Normalizar(a.Moeda);
        var agora = Agora();
        var id = Conn.ExecuteScalar<long>(
            "INSERT INTO aplicacao_exterior(nome,tipo,moeda,pais,ativa,criado_em,ticker,quantidade,pessoa_id) " +
            "VALUES(@Nome,@Tipo,@Moeda,@Pais,@Ativa,@Agora,@Ticker,@Quantidade,@PessoaId); SELECT last_insert_rowid();",
            new { a.Nome, a.Tipo, Moeda = moeda, a.Pais, a.Ativa, Agora = agora, Ticker = string.IsNullOrWhiteSpace(a.Ticker) ? null : a.Ticker.Trim().ToUpperInvariant(), a.Quantidade, a.PessoaId });
        // Invariante da impossibilidade estrutural (ARQ §7.43.1): uma conta (poupança) NÃO rende
        // por padrão — marca o flag (remunerada=0), MESMO na importação do arquivo, que grava direto
        // e não passa pela virada do patrimônio (que também marcaria).
        if (string.Equals(a.Tipo, TipoConta, StringComparison.Ordinal) && TemMarcaDeRemuneracao())
        {
            // Runs after the insert and only when the column exists. Older schemas fall back to
            // the "earns" default in Remunerada.
            Conn.Execute("UPDATE aplicacao_exterior SET remunerada=0 WHERE id=@id", new { id });
        }
        // The returned record carries the normalized currency, not the one passed in.
        return a with { Id = id, Moeda = moeda, CriadoEm = agora };
    });

    /// <summary>Liga (ou desliga, com null) a aplicação a uma pessoa do cadastro.</summary>
    public void DefinirPessoa(long id, long? pessoaId) => Timing.Run("AplicacaoExterior.DefinirPessoa", () =>
        Conn.Execute("UPDATE aplicacao_exterior SET pessoa_id=@pessoaId WHERE id=@id", new { id, pessoaId }));

    /// <summary>Há o vínculo estável (= o do patrimônio, ARQ §7.38+).</summary>
    public bool TemGrupoECodigo() => Timing.Run("AplicacaoExterior.TemGrupoECodigo", () =>
        Conn.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info('aplicacao_exterior') WHERE name='grupo_codigo'") > 0);

    public void DefinirGrupoECodigo(long id, string? grupoECodigo) => Timing.Run("AplicacaoExterior.DefinirGrupoECodigo", () =>
    {
        if (!TemGrupoECodigo())
        {
            return;
        }

        // Blank text clears the link; any other value is trimmed.
        Conn.Execute("UPDATE aplicacao_exterior SET grupo_codigo=@g WHERE id=@id",
            new { id, g = string.IsNullOrWhiteSpace(grupoECodigo) ? null : grupoECodigo!.Trim() });
    });

    public IReadOnlyDictionary<long, string> GruposECodigos() => Timing.Run("AplicacaoExterior.GruposECodigos", () =>
    {
        if (!TemGrupoECodigo())
        {
            return new Dictionary<long, string>();
        }

        return Conn.Query<(long Id, string Grupo)>(
                "SELECT id, grupo_codigo FROM aplicacao_exterior WHERE grupo_codigo IS NOT NULL")
            .ToDictionary(x => x.Id, x => x.Grupo);
    });

    /// <summary>
    /// Remuneração das aplicações no exterior — MESMO motivo das do País (ARQ §7.43). O flag é
    /// GERAL (não fica no vínculo do patrimônio), e a impossibilidade estrutural vale no caminho
    /// da importação mesmo sem patrimônio: <b>a raiz nunca rende sem affirmative declaration</b>,
    /// só marcada. Migração ALTER-only (ARQ §7.29/§22.3.H).
    /// </summary>
    public bool TemMarcaDeRemuneracao() => Timing.Run("AplicacaoExterior.TemMarcaDeRemuneracao", () =>
        Conn.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info('aplicacao_exterior') WHERE name='remunerada'") > 0);

    /// <summary>Padrão RENDE (legado/capturas sem marca).</summary>
    public bool Remunerada(long id) => Timing.Run("AplicacaoExterior.Remunerada", () =>
    {
        // Without the column, every application counts as earning.
        if (!TemMarcaDeRemuneracao())
        {
            return true;
        }

        // Only an explicit 0 means not earning. A missing row or a NULL value counts as earning.
        return Conn.ExecuteScalar<long?>("SELECT remunerada FROM aplicacao_exterior WHERE id=@id", new { id }) is not 0;
    });

    public void DefinirRemunerada(long id, bool remunerada) => Timing.Run("AplicacaoExterior.DefinirRemunerada", () =>
    {
        if (!TemMarcaDeRemuneracao())
        {
            return;
        }

        // The flag is stored as 1 or 0.
        Conn.Execute("UPDATE aplicacao_exterior SET remunerada=@r WHERE id=@id", new { id, r = remunerada ? 1 : 0 });
    });

    /// <summary>id → nome das NÃO remuneradas — cercas estruturais do renda fixa.</summary>
    public IReadOnlyDictionary<long, string> NaoRemuneradas() => Timing.Run("AplicacaoExterior.NaoRemuneradas", () =>
    {
        if (!TemMarcaDeRemuneracao())
        {
            return new Dictionary<long, string>();
        }

        // Rows with NULL are left out, matching Remunerada, which treats NULL as earning.
        return Conn.Query<(long Id, string Nome)>("SELECT id, nome FROM aplicacao_exterior WHERE remunerada = 0")
            .ToDictionary(x => x.Id, x => x.Nome);
    });

    /// <summary>
    /// Âncora do PATRIMÔNIO (ARQ §7.44.1 — a virada que falta): a aplicação carrega o ativo do retrato —
    /// o TIPO e o ID da tabela do dono (caixa/título/crypto/conta/empréstimo). Raiz única de moeda e
    /// identidade, acima das legadas. ALTER-only (ARQ §7.29).
    /// </summary>
    public bool TemAtivoDoPatrimonio() => Timing.Run("AplicacaoExterior.TemAtivoDoPatrimonio", () =>
        Conn.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info('aplicacao_exterior') WHERE name='ativo_tipo'") > 0);

    public void DefinirAtivoDoPatrimonio(long id, string ativoTipo, long ativoId) => Timing.Run("AplicacaoExterior.DefinirAtivoDoPatrimonio", () =>
    {
        if (!TemAtivoDoPatrimonio())
        {
            return;
        }

        Conn.Execute("UPDATE aplicacao_exterior SET ativo_tipo=@ativoTipo, ativo_id=@ativoId WHERE id=@id",
            new { id, ativoTipo, ativoId });
    });

    /// <summary>id da aplicação → (tipo do ativo, id na tabela do dono) — a âncora do retrato por identidade.
    /// O vínculo confirmado entra sobre o derivado da conta legada (ClassificadorDoPatrimonio, ARQ §7.45.F).</summary>
    public IReadOnlyDictionary<long, (string AtivoTipo, long AtivoId)> AtivosDoPatrimonio() =>
        Timing.Run("AplicacaoExterior.AtivosDoPatrimonio", () =>
        {
            // Confirmed anchors are loaded first so they take precedence over the linked account.
            var mapa = new Dictionary<long, (string, long)>();
            if (TemAtivoDoPatrimonio())
            {
                foreach (var r in Conn.Query<(long Id, string AtivoTipo, long AtivoId)>(
                             "SELECT id, ativo_tipo, ativo_id FROM aplicacao_exterior WHERE ativo_tipo IS NOT NULL AND ativo_id IS NOT NULL"))
                {
                    mapa[r.Id] = (r.AtivoTipo, r.AtivoId);
                }
            }

            // A CONTA É O PATRIMÔNIO (ARQ §7.47.C): a aplicação que ficou para trás no registro
            // antigo mesmo com a conta ligada de volta — a reunião — é tratada como ligada à conta.
            foreach (var (id, contaId) in ContasLigadas())
            {
                // TryAdd only fills gaps; an application that already has an anchor keeps it.
                mapa.TryAdd(id, ("conta", contaId));
            }

            return mapa;
        });

    /// <summary>Checagem linear, sob demanda — sem vínculo reverso (ARQ §7.31.B.4).</summary>
    public long? DoAtivo(string ativoTipo, long ativoId) => Timing.Run("AplicacaoExterior.DoAtivo", () =>
    {
        // A CONTA É O PATRIMÔNIO (ARQ §7.47.C): a identidade do registro é o ID da conta — a mesma
        // trava que segura a exclusão também acha a aplicação (o patrimônio é o dono).
        if (ativoTipo == AtivoConta)
        {
            // For accounts the lookup goes through conta_id, not ativo_tipo. With no such column
            // the result is null.
            return !TemContaLigada()
                ? (long?)null
                : Conn.ExecuteScalar<long?>("SELECT id FROM aplicacao_exterior WHERE conta_id=@ativoId ORDER BY id LIMIT 1", new { ativoId });
        }

        if (!TemAtivoDoPatrimonio())
        {
            return null;
        }

        // If several applications point at the same asset, the lowest id is returned.
        return Conn.ExecuteScalar<long?>("SELECT id FROM aplicacao_exterior WHERE ativo_tipo=@ativoTipo AND ativo_id=@ativoId ORDER BY id LIMIT 1",
            new { ativoTipo, ativoId });
    });

    public bool TemContaLigada() => Timing.Run("AplicacaoExterior.TemContaLigada", () =>
        Conn.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info('aplicacao_exterior') WHERE name='conta_id'") > 0);

    /// <summary>Liga a aplicação à conta (ouro físico/crypto) — vínculo estável; sem mudança de schema (ARQ §7.37.4).</summary>
    public void DefinirContaLigada(long id, long contaId) => Timing.Run("AplicacaoExterior.DefinirContaLigada", () =>
    {
        if (!TemContaLigada())
        {
            return;
        }

        // With no conta_id column the link is not stored, and there is no error.
        Conn.Execute("UPDATE aplicacao_exterior SET conta_id=@contaId WHERE id=@id", new { id, contaId });
    });

    /// <summary>id da aplicação → id da conta ligada (vínculo por id, ARQ §7.37.4.C.5). Vazio se a coluna não existe.</summary>
    public IReadOnlyDictionary<long, long> ContasLigadas() => Timing.Run("AplicacaoExterior.ContasLigadas", () =>
    {
        if (!TemContaLigada())
        {
            return new Dictionary<long, long>();
        }

        return Conn.Query<(long Id, long ContaId)>("SELECT id, conta_id FROM aplicacao_exterior WHERE conta_id IS NOT NULL")
            .ToDictionary(x => x.Id, x => x.ContaId);
    });

    /// <summary>
    /// Only active applications are listed, sorted by name.
    /// </summary>
    public IReadOnlyList<AplicacaoExterior> Listar() => Timing.Run("AplicacaoExterior.Listar", () =>
        Conn.Query<AplicacaoExterior>($"SELECT {Cols} FROM aplicacao_exterior WHERE ativa=1 ORDER BY nome").AsList());
}
