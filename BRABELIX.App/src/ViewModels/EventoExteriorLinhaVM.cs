using System.Globalization;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels
{
    // A linha da tabela de eventos do exterior: um evento (rendimento, perda, imposto pago lá fora,
    // aporte ou alienação) com o valor na moeda de origem e em reais.
    //
    // AplicacaoId: a aplicação do exterior em que o evento foi lançado.
    // Quantidade: a quantidade de cotas do evento; null quando não se sabe.
    // ImpostoReembolsavel: se o imposto retido lá fora é reembolsável; null quando não se sabe.
    // PorQueNaoMexe: por que o evento não dá para apagar daqui; null quando não tem o que prender.
    public sealed record EventoExteriorLinhaVM(
        long Id,
        long AplicacaoId,
        string Tipo,
        string Data,
        decimal ValorMoeda,
        decimal ValorBrl,
        decimal? Quantidade,
        bool? ImpostoReembolsavel,
        string Moeda,
        string? PorQueNaoMexe)
    {
        public string DataFmt => DataDoDominio.ParaTela(Data);
        /// <summary>
        /// A type outside the five known ones is shown as its raw code.
        /// </summary>
        public string TipoFmt => NomeDoTipo(Tipo);

        /// <summary>
        /// Drops trailing zeros and shows up to six decimals, so 2.500000 becomes "2,5 unidades".
        /// Only a value equal to 1 takes the singular, and 1.0 counts as equal.
        /// </summary>
        public string QuantidadeFmt => Quantidade is decimal q
            ? q.ToString("0.######", BrL) + (q == 1 ? " unidade" : " unidades")
            : "";

        /// <summary>
        /// Always two decimals with Brazilian separators: 1234.5 in USD shows as "1.234,50 USD".
        /// </summary>
        public string ValorMoedaFmt => ValorMoeda.ToString("N2", BrL) + " " + Moeda;
        /// <summary>
        /// 1234.5 shows as "R$ 1.234,50".
        /// </summary>
        public string ValorBrlFmt => "R$ " + ValorBrl.ToString("N2", BrL);

        /// <summary>
        /// Any reason blocks deletion, even an empty string; only null allows it.
        /// </summary>
        public bool PodeMexer => PorQueNaoMexe is null;

        /// <summary>Por que o evento não se apaga daqui, ou (sem isso) o aviso de imposto
        /// reembolsável lá fora.</summary>
        public string Observacao => PorQueNaoMexe
            ?? (ImpostoReembolsavel == true ? "reembolsável lá fora: não entra como crédito" : "");

        /// <summary>O tipo e a data, o valor na moeda e a quantidade quando houver.</summary>
        public string Resumo => $"{TipoFmt.ToLowerInvariant()} de {DataFmt}, {ValorMoedaFmt}"
            + (Quantidade is null ? "" : ", " + QuantidadeFmt);

        /// <summary>Alienação e perda pedem o feminino.</summary>
        public string ComArtigo => (Tipo == "alienacao" || Tipo == "perda" ? "a " : "o ") + Resumo;

        /// <summary>Os nomes dos cinco tipos: rendimento, perda, imposto pago lá fora, aporte e
        /// alienação.</summary>
        public static string NomeDoTipo(string tipo) => tipo switch
        {
            "rendimento" => "Rendimento",
            "perda" => "Perda",
            "imposto_pago" => "Imposto pago lá fora",
            "aporte" => "Aporte",
            "alienacao" => "Alienação",
            _ => tipo,
        };

        /// <summary>
        /// One shared pt-BR culture gives dot thousands and comma decimals everywhere, whatever the
        /// machine's culture.
        /// </summary>
        private static readonly CultureInfo BrL = new("pt-BR");
    }
}
