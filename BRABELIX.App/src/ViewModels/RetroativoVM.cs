using System.Collections.Generic;
using System.Globalization;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels
{
    /// <summary>
    /// O que volta do diálogo em que se informa o que foi pago por fora.
    /// </summary>
    public sealed record RespostaDoPagoFora(
        bool Marcado, string Dia, string Valor, OrigemDoDinheiro Origem,
        string Multa, string Juros, string MultaSugerida, string JurosSugeridos);

    /// <summary>
    /// Uma linha do plano, com o que a tela manda mostrar e o que a pessoa pode
    /// marcar. A contagem não fica aqui: o plano a devolve pronta.
    /// </summary>
    public sealed class LinhaDoRetroativoVM : ObservableObject
    {
        /// <summary>
        /// Money is formatted with the Brazilian comma and dot; dates use a fixed dd/MM/yyyy
        /// pattern under the invariant culture.
        /// </summary>
        private static readonly CultureInfo Br = new("pt-BR");

        public LinhaDoPlano L { get; }

        public LinhaDoRetroativoVM(LinhaDoPlano l) => L = l;

        // ---------------- O que se lê ----------------------------------------

        public string Competencia => L.Competencia;
        public string Chave => L.Chave;

        public string CodigoTxt =>
            "DARF " + L.Codigo + (L.NomeDoTributo is not null ? " (" + L.NomeDoTributo + ")" : "");

        public bool NoTotal => L.EntraNoTotal;

        /// <summary>
        /// Lines with no principal leave amount and due date blank rather than showing zero or a
        /// default date.
        /// </summary>
        public string PrincipalFmt   => L.Principal > 0 ? L.Principal.ToString("N2", Br) : "";
        public string VencimentoFmt  => L.Principal > 0
            ? L.Vencimento.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : "";
        /// <summary>
        /// Days late appear only for overdue lines; a paid or on-time line keeps its count hidden.
        /// </summary>
        public string DiasFmt        => L.Situacao == SituacaoNoPlano.EmAtraso
            ? L.Dias.ToString(CultureInfo.InvariantCulture) : "";
        /// <summary>
        /// Fine, interest and total show only for lines that enter the total, so lines outside it
        /// never display amounts.
        /// </summary>
        public string MultaFmt       => NoTotal ? L.Multa.ToString("N2", Br) : "";
        public string JurosFmt       => NoTotal
            ? (L.Juros is { } j ? j.ToString("N2", Br) : "falta SELIC") : "";
        public string TotalFmt       => NoTotal ? L.Total.ToString("N2", Br) : "";

        /// <summary>A frase do plano, pronta para a tela.</summary>
        public string Frase => L.Frase;

        /// <summary>Foi a que acendeu o aviso: mais de cinco anos.</summary>
        public bool Destacada => L.MaisDeCincoAnos;
        public string DestaqueTxt => L.MaisDeCincoAnos
            ? "Venceu há mais de 5 anos: confira se ainda cabe o pagamento."
            : "";

        /// <summary>Só as linhas com DARF a recolher deixam informar o pagamento.</summary>
        public bool PodeInformarPago => L.Situacao is
            SituacaoNoPlano.NoPrazo or SituacaoNoPlano.EmAtraso
            or SituacaoNoPlano.JaPago or SituacaoNoPlano.SemRegraDeMora;

        /// <summary>% como o fisco escreve, com a vírgula do Brasil.</summary>
        private static string P(decimal pct) => pct.ToString("N2", Br) + "%";

        /// <summary>O que a linha é, em poucas palavras, para quem só passa o olho.</summary>
        public string SituacaoCurta => L.Situacao switch
        {
            SituacaoNoPlano.SemImposto =>
                L.Imposto > 0 ? "sem DARF: o IRRF cobriu" : "sem imposto",
            SituacaoNoPlano.AbaixoDoMinimo =>
                L.SomadoEm is not null ? "abaixo de R$ 10: soma ao " + L.SomadoEm
                                       : "abaixo de R$ 10: espera o próximo",
            SituacaoNoPlano.PagoForaDoBrabelix =>
                L.DiaPago is { } dp
                    ? "pago fora em " + dp.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                    : "pago fora",
            SituacaoNoPlano.JaPago => L.PagoEmParte ? "pago em parte" : "já pago",
            SituacaoNoPlano.NoPrazo => "no prazo",
            SituacaoNoPlano.SemRegraDeMora => "mora não calculada",
            _ => $"{L.Dias} {(L.Dias == 1 ? "dia" : "dias")} em atraso",
        };

        public bool EhEmAtraso => L.Situacao == SituacaoNoPlano.EmAtraso;
        public bool EhPago     => L.Situacao is SituacaoNoPlano.JaPago or SituacaoNoPlano.PagoForaDoBrabelix;
        /// <summary>
        /// Lines without a late-payment rule are grouped with on-time ones, as neither shows a
        /// fine.
        /// </summary>
        public bool EhNoPrazo  => L.Situacao is SituacaoNoPlano.NoPrazo or SituacaoNoPlano.SemRegraDeMora;

        /// <summary>Como a multa e os juros foram achados, para quem confere.</summary>
        public string CalculoTxt
        {
            get
            {
                // Only overdue lines carry a fine and interest breakdown; every other situation
                // yields an empty string, which TemCalculo reads as false.
                if (L.Situacao != SituacaoNoPlano.EmAtraso) return "";
                var multa = $"Multa de {L.Multa.ToString("N2", Br)}: {P(L.MultaPct)} de {L.Principal.ToString("N2", Br)}";
                // At 20% or more the fine text names the cap; below it, the 0.33% daily rate, so
                // 10 days late reads 3.30% of the principal.
                multa += L.MultaPct >= 20m
                    ? ", o teto de 20%."
                    : $", {P(0.33m)} por dia corrido de atraso.";
                // Interest text needs both the rate and the amount; if either is missing the line
                // names the SELIC month still lacking instead.
                var juros = L.JurosPct is { } pct && L.Juros is { } jur
                    ? $" Juros de {jur.ToString("N2", Br)}: {P(pct)} de {L.Principal.ToString("N2", Br)}."
                    : $" Juros: falta a SELIC de {L.SelicQueFalta}.";
                return multa + juros;
            }
        }

        /// <summary>
        /// Rebuilds the whole breakdown text on each read just to test whether it is empty.
        /// </summary>
        public bool TemCalculo => CalculoTxt.Length > 0;

        // ---------------- O que a pessoa informa -----------------------------

        private bool _detalhes;
        public bool DetalhesAbertos
        {
            get => _detalhes;
            set => SetProperty(ref _detalhes, value);
        }

        private bool _jaPago;
        /// <summary>Marcar abre o pedaço em que se digita o que saiu. Desmarcar
        /// não apaga o que já foi digitado.</summary>
        public bool JaPagoMarcado
        {
            get => _jaPago;
            // Only a change to true opens the details; unchecking leaves them open and keeps what
            // was typed.
            set { if (SetProperty(ref _jaPago, value) && value) DetalhesAbertos = true; }
        }

        private string _diaPago = "";
        public string DiaPagoDigitado
        {
            get => _diaPago;
            // Null from the view becomes an empty string, so the typed fields are never null for
            // whoever reads them.
            set => SetProperty(ref _diaPago, value ?? "");
        }

        private string _valorPago = "";
        public string ValorPagoDigitado
        {
            get => _valorPago;
            set => SetProperty(ref _valorPago, value ?? "");
        }

        /// <summary>De onde pode ter saído o dinheiro, para a pessoa escolher.</summary>
        public IReadOnlyList<OrigemDoDinheiro> Origens { get; init; } = System.Array.Empty<OrigemDoDinheiro>();

        private OrigemDoDinheiro _origem;
        public OrigemDoDinheiro OrigemEscolhida
        {
            get => _origem;
            set => SetProperty(ref _origem, value);
        }

        // ---------------- Pago com o valor trocado ----------------------------

        /// <summary>Multa e juros que o plano sugere; a pessoa pode digitar
        /// outros nos dois campos abaixo.</summary>
        public string MultaSugerida { get; init; } = "";
        public string JurosSugeridos { get; init; } = "";

        private string _multaPaga = "";
        public string MultaPagaDigitada
        {
            get => _multaPaga;
            set => SetProperty(ref _multaPaga, value ?? "");
        }

        private string _jurosPagos = "";
        public string JurosPagosDigitados
        {
            get => _jurosPagos;
            set => SetProperty(ref _jurosPagos, value ?? "");
        }

        /// <summary>Para leitor de tela: competência, código e frase, e os valores quando a linha entra no total.</summary>
        public string NomeAcessivel =>
            $"{Competencia}, {CodigoTxt}: {Frase}" +
            (NoTotal ? $". Principal {PrincipalFmt}, vence {VencimentoFmt}, multa {MultaFmt}, juros {JurosFmt}, total {TotalFmt}" : "") +
            (Destacada ? ". " + DestaqueTxt : "");
    }
}
