using System.Globalization;

namespace BRABELIX.App.Services
{
    // A regra mora em BRABELIX.Vocabulario.Plural; esta fachada preserva as
    // chamadas de tela.
    public static class Plural
    {
        /// <summary>
        /// No rule lives here; change the wording choice in Vocabulario.Plural.
        /// </summary>
        public static string De(long n, string um, string varios)
        {
            return Vocabulario.Plural.De(n, um, varios);
        }

        /// <summary>
        /// Passes the culture through unchanged, so the screen matches the vocabulary rule exactly.
        /// </summary>
        public static string De(long n, string um, string varios, CultureInfo cultura)
        {
            return Vocabulario.Plural.De(n, um, varios, cultura);
        }
    }
}
