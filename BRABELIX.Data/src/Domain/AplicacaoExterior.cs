namespace BRABELIX.Data.Domain;

/// <summary>
/// Instrumentos/veículos estrangeiros passíveis de estarem no estoque do formulário oficial do ano
/// BENS E DIREITOS. Fora do espelho derivado ⇒ fora do conjunto auditado por
/// CNPJ faltante; a própria linha do estoque é o aviso. Tabela MUTÁVEL local: fora de
/// <c>EspelhoBase::ApagarDerivados</c> e do extrator/rebuild/gatilhos.
/// </summary>
public sealed record AplicacaoExterior(long Id, string Nome, string? Tipo, string Moeda, string? Pais, bool Ativa,
    string CriadoEm, string? Ticker = null, string? Quantidade = null, long? PessoaId = null)
{
    /// <summary>Entrada nova, pré-criação. Código BCB e país são preenchidos na tela; só nome e moeda são
    /// obrigatórios (o cadastro é a fila de trabalho do auditor fiscal).</summary>
    public static AplicacaoExterior Nova(string nome, string moeda, string? tipo = null, string? pais = null,
        long? pessoaId = null) => new(0, nome, tipo, moeda, pais, true, "", null, null, pessoaId);
}
