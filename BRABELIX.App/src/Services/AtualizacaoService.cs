namespace BRABELIX.App.Services;

/// <summary>Resultado da conferência da versão nova: aprovou ou levou o motivo para a pessoa.</summary>
public sealed record ResultadoDaConferencia(bool Aprovada, string Motivo)
{
    /// <summary>
    /// Shared approved instance; a refusal always builds a new result carrying its reason.
    /// </summary>
    public static readonly ResultadoDaConferencia Aprovado = new(true, "assinatura conferida");
    public static ResultadoDaConferencia Recusado(string motivo) => new(false, motivo);
}

/// <summary>A versão nova foi recusada pela conferência da assinatura.</summary>
public sealed class PacoteRecusadoException : System.Exception
{
    public string Motivo { get; }
    /// <summary>
    /// The message shown to the person stays fixed; the specific reason is kept separately in
    /// Motivo.
    /// </summary>
    public const string TextoParaAPessoa = "por segurança, a assinatura digital da versão nova não confere";

    public PacoteRecusadoException(string motivo) : base(TextoParaAPessoa)
    {
        Motivo = motivo;
    }
}
