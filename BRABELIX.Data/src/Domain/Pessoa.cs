namespace BRABELIX.Data.Domain;

/// Pessoa - fisica (CPF) ou juridica (CNPJ). Um unico discriminador `Natureza` ("fisica"/
/// "juridica") em vez de tabelas separadas. `Cpf` e `Cnpj` sao ramos paralelos, cada um
/// preenchido conforme a natureza. Imutavel.
public sealed record Pessoa(long Id, string Nome, string? Cpf, string? DataNascimento,
    string EstadoCiclo, string Visibilidade, string CriadoEm, string Natureza = "fisica",
    string? Cnpj = null)
{
    /// Pessoa fisica recem-criada (antes de persistir): estado "ativa", visibilidade "visivel",
    /// `criado_em` vazio (preenchido ao gravar). Natureza "fisica".
    public static Pessoa Nova(string nome, string? cpf = null, string? dataNascimento = null)
        => new(0, nome, cpf, dataNascimento, "ativa", "visivel", "", "fisica");

    /// Pessoa juridica recem-criada (antes de persistir). Cnpj opcional. Mesmos defaults de
    /// `Nova` (estado "ativa", visibilidade "visivel"), com natureza "juridica".
    public static Pessoa NovaJuridica(string nome, string? cnpj = null)
        => new(0, nome, null, null, "ativa", "visivel", "", "juridica", cnpj);

    /// `true` quando a pessoa e juridica (Natureza "juridica").
    public bool EhJuridica => Natureza == "juridica";

    /// Documento de identificacao conforme a natureza: Cnpj se juridica, senao Cpf.
    /// `null` quando o documento correspondente nao foi informado.
    public string? Documento => EhJuridica ? Cnpj : Cpf;
}
