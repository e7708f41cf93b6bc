using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels
{
    /// <summary>Opção de select/RadioButton: valor gravado e rótulo na tela.</summary>
    public sealed record OpcaoRotulada(string Valor, string Rotulo);

    /// <summary>
    /// Uma alocação que conta pra uma meta: caixinha (inteira ou em parte) ou
    /// investimento, com o nome, o percentual quando houver, o valor e a data.
    /// O mesmo conteúdo vai junto, numa linha só, no nome acessível da linha pra
    /// quem usa um leitor de tela.
    /// </summary>
    public sealed record AlocadaNaMetaLinha(AlocadoNaAplicacao A)
    {
        /// <summary>
        /// Formatting is pinned to pt-BR so amounts and percentages come out the same whatever the
        /// machine's culture is.
        /// </summary>
        private static readonly CultureInfo Br = new CultureInfo("pt-BR");

        public long MetaId { get; init; }

        /// <summary>Nome mais o percentual, quando houver: "Caixinha Casa (inteira)" na caixinha inteira, "Caixinha Casa" na parte sem detalhe, o nome seguido de ", na caixinha Casa" quando a alocação está numa caixinha, e ", 20%" no fim quando há percentual.</summary>
        public string NomeTxt => NomeBase + (A.Percentual is not { } p ? "" : ", " + p.ToString("0.##", Br) + "%");

        /// <summary>
        /// A whole pot wins over every other case. A part with no detail shows only the pot name,
        /// and any other allocation in a pot gets the pot appended to its own name.
        /// </summary>
        private string NomeBase => !A.CaixinhaInteira
            ? A.EhParteSemDetalhe && A.Caixinha is { } nc ? "Caixinha " + nc
                : A.Caixinha is { } c ? A.Nome + ", na caixinha " + c
                : A.Nome
            : "Caixinha " + A.Nome + " (inteira)";

        /// <summary>
        /// With pt-BR "C2", 1234.5 becomes "R$ 1.234,50".
        /// </summary>
        public string ValorFmt => A.Valor.ToString("C2", Br);

        /// <summary>
        /// O que o valor diz sobre o que ele é. No ativo é o valor de mercado:
        /// mostra a data da cotação junto, e avisa que sem cotação a linha conta
        /// zero. A data da última alocação segue junto, quando houver. Fora do ativo
        /// só aparece a data da última alocação, sem cotação.
        /// </summary>
        public string DataFmt
        {
            get
            {
                if (!A.EhAtivo)
                {
                    var ua = A.UltimaAlocacao;
                    // Only an exact 10-character date is shown. Any other length, or null, yields
                    // an empty string, which NomeAcessivel then leaves out.
                    return ua is { Length: 10 } ? "última alocação em " + DataDoDominio.ParaTela(ua) : "";
                }
                var c = A.DataDaCotacao;
                // The quote date may carry more than the date, so only its first 10 characters go
                // to ParaTela. Anything shorter counts as having no quote.
                var d = c is { Length: >= 10 } ? "valor de mercado, cotação de " + DataDoDominio.ParaTela(c[..10])
                    : "sem cotação: conta zero até você atualizar as cotações";
                var u = A.UltimaAlocacao;
                return d + (u is { Length: 10 } ? "; alocado em " + DataDoDominio.ParaTela(u) : "");
            }
        }

        /// <summary>Nome, o valor e a data, quando houver: um leitor de tela anuncia tudo, na ordem, sem ler os componentes avulsos.</summary>
        public string NomeAcessivel =>
            NomeTxt + ": " + ValorFmt + (DataFmt.Length > 0 ? ", " + DataFmt : "");
    }
}
