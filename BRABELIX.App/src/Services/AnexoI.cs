using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BRABELIX.App.Services
{
    public sealed record SecaoDoAnexo(string Ancora, string Titulo, string Texto);

    /// <summary>
    /// O ANEXO I embutido no executável: o texto que o «saiba mais» da ajuda
    /// mostra, fatiado em seções.
    /// </summary>
    public static class AnexoI
    {
        public const string Recurso = "BRABELIX.Anexo1.md";

        private static string? _texto;
        private static IReadOnlyList<SecaoDoAnexo>? _secoes;

        public static string Texto
        {
            get
            {
                // The text is read once and kept. After that, the resource is never opened again.
                if (_texto != null) return _texto;
                using Stream fonte = typeof(AnexoI).Assembly.GetManifestResourceStream(Recurso)
                    ?? throw new InvalidOperationException(
                        "O ANEXO I não foi embutido no executável (recurso «" + Recurso + "»). "
                        + "O «saiba mais» da ajuda depende dele — sem isto ele seria porta pintada.");
                using var leitor = new StreamReader(fonte);
                return _texto = leitor.ReadToEnd();
            }
        }

        /// Cada seção «##» com âncora, do marco até o próximo.
        public static IReadOnlyList<SecaoDoAnexo> Secoes => _secoes ??= Fatiar(Texto);

        private static IReadOnlyList<SecaoDoAnexo> Fatiar(string todo)
        {
            // O marco é cada «##»: o que segue é da seção até o próximo. Só
            // vira seção o título que traz uma âncora como «I.1».
            var marcos = Regex.Matches(todo, @"^##\s+(?<titulo>.*?)$", RegexOptions.Multiline)
                .Cast<Match>().ToList();

            var secoes = new List<SecaoDoAnexo>();
            for (int i = 0; i < marcos.Count; i++)
            {
                string titulo = marcos[i].Groups["titulo"].Value.Trim();
                // The anchor must be a whole token, so a title without it, such as an
                // introduction, does not become a section.
                var m = Regex.Match(titulo, @"\bI\.\d+\b");
                if (!m.Success) continue;

                int de = marcos[i].Index;
                // The last section runs to the end of the text, and headings without an anchor are
                // swallowed into the section before them.
                int ate = i + 1 < marcos.Count ? marcos[i + 1].Index : todo.Length;
                // The section text begins at its own «##» line, so the title is part of it.
                secoes.Add(new SecaoDoAnexo(m.Value, titulo, todo[de..ate].TrimEnd()));
            }
            return secoes;
        }

        /// A seção de uma âncora, ou nula se o anexo não a tem.
        public static SecaoDoAnexo? Secao(string ancora) =>
            Secoes.FirstOrDefault(s => s.Ancora == ancora);
    }
}
