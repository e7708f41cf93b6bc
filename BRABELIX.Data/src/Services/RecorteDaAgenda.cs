using System.Globalization;

namespace BRABELIX.Data.Services;

// Os recortes da agenda — a parte do leitor que pode ser por família, por empresa, ou por
// pessoa. Os dois primeiros são palavras prontas; o terceiro é a pessoa, e nele o identificador
// viaja colado na própria palavra.
public static class RecorteDaAgenda
{
    public const string Familia = "familia";
    public const string Empresas = "empresas";

    // A forma pessoa:N — pessoa seguida do identificador, sem espaço.
    private const string PrefixoDaPessoa = "pessoa:";

    // Constrói a palavra de quem se está vendo. Invariante de cultura, para o identificador sair igual em qualquer lugar.
    public static string DaPessoa(long pessoaId) =>
        PrefixoDaPessoa + pessoaId.ToString(CultureInfo.InvariantCulture);

    // Entende a palavra pessoa:N. Devolve null se for qualquer outra coisa.
    public static long? PessoaDe(string? recorte)
    {
        // The ordinal match is case-sensitive, so "Pessoa:7" is not a person.
        if (recorte is null || !recorte.StartsWith(PrefixoDaPessoa, StringComparison.Ordinal))
        {
            return null;
        }

        // NumberStyles.None accepts digits only, so a sign, spaces, an empty tail ("pessoa:"), or
        // a value above long.MaxValue all yield null. DaPessoa never writes a negative id, so its
        // output only reads back when the id is zero or more.
        return long.TryParse(
            recorte[PrefixoDaPessoa.Length..],
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var id)
            ? id
            : null;
    }
}

// Uma opção que aparece no seletor: a palavra que se guarda, o nome que aparece, e a frase em
// que o nome entra.
public sealed record OpcaoDeRecorte(string Chave, string Rotulo, string NaFrase);
