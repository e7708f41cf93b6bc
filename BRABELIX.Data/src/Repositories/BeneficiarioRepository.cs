namespace BRABELIX.Data.Repositories;

using Dapper;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

/// <summary>
/// Every public method runs inside Timing.Run under its own label, which includes the write in
/// Criar.
/// </summary>
public sealed class BeneficiarioRepository : RepositorioBase
{
    // Aliases batem com o record Beneficiario: posicional, o Id vai primeiro (senão o Dapper
    // preenche o primeiro parâmetro com a coluna "nome" e ele vira o Id).
    private const string Cols =
        "id AS Id, nome AS Nome, documento AS Documento, tipo AS Tipo, " +
        "origem_obrigacao AS OrigemObrigacao, categoria_ficha AS CategoriaFicha, criado_em AS CriadoEm";

    // As origens da obrigação que decidem o código da ficha (30/33).
    public static readonly string[] OrigensDaObrigacao = ["judicial", "acordo_homologado", "escritura_publica"];

    /// <summary>
    /// Keep these entries lowercase. The input is trimmed and lowercased before the lookup, so an
    /// entry with capitals could never match.
    /// </summary>
    public static readonly string[] CategoriasFicha =
        ["medico", "dentista", "psicologo", "fisioterapeuta", "terapeuta_ocupacional", "fonoaudiologo",
         "hospital_clinica_lab", "plano_saude"];

    public BeneficiarioRepository(SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>
    /// Documento é opcional (vai em branco se não informado — muitos recibos/notas vêm sem CNPJ/CPF);
    /// se veio, é validado e normalizado. <paramref name="origemObrigacao"/>, se informada, é uma de
    /// <see cref="OrigensDaObrigacao"/>. <paramref name="categoriaFicha"/> é a categoria (médico, dentista...)
    /// que escolhe o código da ficha; em branco, o beneficiário fica sem categoria.
    /// </summary>
    public Beneficiario Criar(string nome, string? documento, string tipo, string? categoriaFicha, string? origemObrigacao = null)
        => Timing.Run("Beneficiario.Criar", () =>
        {
            // The origin is matched exactly as given, with no trimming or lowercasing, unlike the
            // category below. Null skips the check.
            if (origemObrigacao is not null && Array.IndexOf(OrigensDaObrigacao, origemObrigacao) < 0)
                throw new ArgumentException(
                    "A origem da obrigação é «judicial», «acordo_homologado» ou «escritura_publica» — é ela que decide o código da ficha (30/33).");
            // A null name becomes empty, so it fails with the "missing name" message rather than a
            // NullReferenceException.
            var n = (nome ?? "").Trim();
            if (n.Length == 0) throw new ArgumentException("Informe o NOME do beneficiário — é ele que vai à ficha da declaração.");
            // This comparison is case-sensitive and untrimmed, so "PF" or " pf" is rejected.
            if (tipo is not ("pf" or "pj"))
                throw new ArgumentException("O tipo do beneficiário é «pf» (pessoa) ou «pj» (empresa/instituição).");

            string? doc = null;
            // A blank or whitespace-only document counts as absent and is stored as NULL.
            if (!string.IsNullOrWhiteSpace(documento))
            {
                var v = Vocabulario.DocumentoFiscal.Validar(documento);
                if (!v.Valido) throw new ArgumentException(v.Mensagem ?? "Documento inválido.");
                doc = v.Normalizado;
                // Only the normalized length tells the two apart: 14 is a CNPJ, and any other
                // valid length is treated as a CPF.
                var ehCnpj = doc.Length == 14;
                if (tipo == "pf" && ehCnpj)
                    throw new ArgumentException("O documento informado é um CNPJ — para pessoa física o documento é o CPF.");
                if (tipo == "pj" && !ehCnpj)
                    throw new ArgumentException("O documento informado é um CPF — para empresa/instituição o documento é o CNPJ.");
            }

            // a categoria é opt-in: vazio quer dizer que ninguém escolheu ainda.
            var cat = string.IsNullOrWhiteSpace(categoriaFicha) ? null : categoriaFicha.Trim().ToLowerInvariant();
            if (cat is not null && Array.IndexOf(CategoriasFicha, cat) < 0)
                throw new ArgumentException(
                    $"Categoria da ficha desconhecida: «{cat}». As conhecidas (o código de saúde depende dela): " +
                    string.Join(" · ", CategoriasFicha) + ".");

            // The same timestamp goes into the row and into the returned record.
            var agora = Agora();
            // last_insert_rowid() runs in the same command on this connection, so it returns this
            // row's id.
            var id = Conn.ExecuteScalar<long>(
                "INSERT INTO beneficiario(nome,documento,tipo,categoria_ficha,criado_em,origem_obrigacao) " +
                "VALUES(@n,@doc,@tipo,@cat,@agora,@origemObrigacao); SELECT last_insert_rowid();",
                new { n, doc, tipo, origemObrigacao, cat, agora });
            // The record is built from the values written, not read back, so the category is in
            // its normalized form.
            return new Beneficiario(id, n, doc, tipo, origemObrigacao, cat, agora);
        });

    /// <summary>
    /// NOCASE folds only ASCII letters, so names starting with accented capitals sort apart from
    /// their lowercase forms.
    /// </summary>
    public IReadOnlyList<Beneficiario> Listar()
        => Timing.Run("Beneficiario.Listar", () => Conn.Query<Beneficiario>(
            $"SELECT {Cols} FROM beneficiario ORDER BY nome COLLATE NOCASE").AsList());

    public Beneficiario? Obter(long id)
        => Timing.Run<Beneficiario?>("Beneficiario.Obter", () => Conn.QuerySingleOrDefault<Beneficiario?>(
            $"SELECT {Cols} FROM beneficiario WHERE id=@id", new { id }));

    /// <summary>Null = desvincula.</summary>
    public void VincularALancamento(long lancamentoId, long? beneficiarioId)
        => Timing.Run("Beneficiario.Vincular", () => Conn.Execute(
            "UPDATE lancamento SET beneficiario_id=@beneficiarioId WHERE id=@lancamentoId",
            new { lancamentoId, beneficiarioId }));
}
