namespace BRABELIX.App.ViewModels;

/// <summary>
/// A regra única de e-mail das telas que falam com a nuvem (suporte, indicação, primeira abertura):
/// um endereço com usuário, arroba e domínio com ponto, sem espaços. O canônico é o endereço aparado
/// e em minúsculas.
/// </summary>
public static class EmailDaCasa
{
    /// <summary>O resultado da validação: se vale, a forma canônica e, quando não vale, o porquê.</summary>
    public sealed record Validacao(bool Valido, string? Canonico, string? Mensagem);

    public static Validacao Validar(string? email)
    {
        var t = (email ?? "").Trim();
        if (t.Length == 0) return new(false, null, "Digite o seu e-mail.");
        var arroba = t.IndexOf('@');
        if (arroba <= 0 || arroba != t.LastIndexOf('@') || t.Any(char.IsWhiteSpace))
            return new(false, null, $"«{t}» não é um e-mail: falta o usuário, a arroba ou há espaço no meio.");
        var dominio = t[(arroba + 1)..];
        var ponto = dominio.LastIndexOf('.');
        if (ponto <= 0 || ponto == dominio.Length - 1)
            return new(false, null, $"«{t}» não é um e-mail: o domínio depois da arroba precisa de um ponto (ex.: nome@exemplo.com).");
        return new(true, t.ToLowerInvariant(), null);
    }
}
