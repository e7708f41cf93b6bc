using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Domain;

/// <summary>
/// Aplicação financeira — M17: a tabela é a
/// verdade; o Vocabulario (Classes/Tipos, snapshot v3) dá o texto humano.
/// Registro puro, sem lógica de cálculo (B17 fora do MVP).
/// </summary>
/// <param name="Id">Id da aplicação (0 antes de persistir).</param>
/// <param name="Classe">Chave da classe (Vocabulario.Classes).</param>
/// <param name="Tipo">Chave do tipo (Vocabulario.Tipos).</param>
/// <param name="Nome">Apelido/identificação.</param>
/// <param name="Indexador">Indexador (ex: CDI, IPCA); null se não se aplica.</param>
/// <param name="TaxaContratada">Taxa contratada; null se não se aplica.</param>
/// <param name="PrazoFiscal">Chave de Vocabulario.PrazosFiscais; pode ser null.</param>
/// <param name="DataAplicacao">Data ISO (yyyy-MM-dd) da aplicação.</param>
/// <param name="DataVencimento">Data ISO (yyyy-MM-dd) do vencimento; null = indefinido.</param>
/// <param name="ValorAplicado">Valor aplicado (decimal).</param>
/// <param name="ContaId">Conta vinculada de origem; null = aplicação avulsa.</param>
/// <param name="Ativa">true se a aplicação está vigente.</param>
/// <param name="OrigemId">Traço opcional (M15) `M[n]` do lançamento que originou a aplicação.</param>
/// <param name="CriadoEm">ISO 8601 com offset; vazio antes de persistir.</param>
/// <param name="Plano">Plano de previdência (ex.: PGBL/VGBL); null fora dele.</param>
/// <param name="RegimeTributario">Chave de Vocabulario.RegimesTributarios; null fora da previdência.</param>
/// <param name="Cnpj">CNPJ; null se não se aplica.</param>
/// <param name="Subclasse">Chave de Vocabulario.Subclasses (renda variável); null fora dela.</param>
/// <param name="Titulo">Nome do título de renda fixa; null se não se aplica.</param>
/// <param name="Vencimento">Vencimento soberano do título (ISO yyyy-MM-dd), distinto de DataVencimento (contrato); null se não se aplica.</param>
public sealed record AplicacaoFinanceira(
    long Id,
    string Classe,
    string Tipo,
    string Nome,
    string? Indexador,
    string? TaxaContratada,
    string? PrazoFiscal,
    string DataAplicacao,
    string? DataVencimento,
    decimal ValorAplicado,
    long? ContaId,
    bool Ativa,
    long? OrigemId,
    string CriadoEm,
    string? Plano = null,
    string? RegimeTributario = null,
    string? Cnpj = null,
    string? Subclasse = null,
    string? Titulo = null,
    string? Vencimento = null)
{
    /// <summary>Fábrica da aplicação avulsa genérica: Id 0, ativa e
    /// `CriadoEm` vazio até persistir.</summary>
    public static AplicacaoFinanceira Nova(
        string classe,
        string tipo,
        string nome,
        decimal valorAplicado,
        string dataAplicacao,
        string? indexador = null,
        string? taxaContratada = null,
        string? prazoFiscal = null,
        string? dataVencimento = null,
        long? contaId = null,
        long? origemId = null,
        string? plano = null,
        string? regimeTributario = null) =>
        new(0, classe, tipo, nome, indexador, taxaContratada, prazoFiscal,
            dataAplicacao, dataVencimento, valorAplicado, contaId, true,
            origemId, "", plano, regimeTributario);

    /// <summary>Fábrica dedicada de previdência (v38): classe/tipo são fixos
    /// (`previdencia`/`outro`) — única fábrica de aplicação que NÃO recebe
    /// classe/tipo do usuário. `plano` chave de Vocabulario.Planos,
    /// `regimeTributario` chave de Vocabulario.RegimesTributarios.</summary>
    public static AplicacaoFinanceira NovaPrevidencia(
        string nome,
        decimal valorAplicado,
        string dataAplicacao,
        string plano,
        string regimeTributario,
        long? contaId = null) =>
        new(0, "previdencia", "outro", nome, null, null, null,
            dataAplicacao, null, valorAplicado, contaId, true, null, "",
            plano, regimeTributario);
}

/// <summary>
/// Evento de aplicação financeira — M17: a
/// tabela é a verdade; o Vocabulario (TiposEvento, snapshot v3) dá o texto humano.
/// </summary>
/// <param name="Id">Id do evento (0 antes de persistir).</param>
/// <param name="AplicacaoId">Aplicação alvo do evento.</param>
/// <param name="Tipo">Chave de Vocabulario.TiposEvento.</param>
/// <param name="Data">Data ISO (yyyy-MM-dd) do evento (aporte/resgate).</param>
/// <param name="Valor">Valor do evento (decimal).</param>
/// <param name="OrigemId">Traço opcional (M15) `M[n]` de origem.</param>
/// <param name="CriadoEm">ISO 8601 com offset; vazio antes de persistir.</param>
public sealed record EventoAplicacao(
    long Id,
    long AplicacaoId,
    string Tipo,
    string Data,
    decimal Valor,
    long? OrigemId,
    string CriadoEm)
{
    /// <summary>Fábrica do evento genérico: Id 0 e `CriadoEm` vazio até
    /// persistir.</summary>
    public static EventoAplicacao Novo(
        long aplicacaoId,
        string tipo,
        string data,
        decimal valor,
        long? origemId = null) =>
        new(0, aplicacaoId, tipo, data, valor, origemId, "");
}

/// <summary>As classes da aplicação financeira (a coluna <c>classe</c>): renda fixa, fundo e previdência.</summary>
public static class ClasseAplicacao
{
    public const string RendaFixa = "rf";
    public const string Fundo = "fundo";
    public const string Previdencia = "previdencia";
}
