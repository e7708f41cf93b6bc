using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data;
using BRABELIX.Import.Planilha;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels
{
    /// Um arquivo na fila de importação: o caminho, o mês, a conta escolhida e o
    /// estado em que está.
    public sealed class ArquivoDaFila : ObservableObject
    {
        public required string Caminho { get; init; }
        public string Nome => Path.GetFileName(Caminho);
        public IReadOnlyList<ContaDoApp> Contas { get; init; } = Array.Empty<ContaDoApp>();

        /// A data lida do nome do arquivo; vale sobre o início do período.
        public DateTime? DataDoNome { get; init; }

        /// O início do período que o conteúdo do arquivo traz.
        internal DateTime? InicioDoPeriodo { get => _inicioDoPeriodo;
            // Mes comes from InicioDoPeriodo, so its text must be raised by hand whenever the
            // period start is set.
            set { _inicioDoPeriodo = value; OnPropertyChanged(nameof(Mes)); OnPropertyChanged(nameof(NomeAcessivel)); } }
        private DateTime? _inicioDoPeriodo;
        /// <summary>
        /// The date read from the file name wins; the content's period start is used only when the
        /// name gives no date.
        /// </summary>
        public DateTime? MesData => DataDoNome ?? InicioDoPeriodo;
        public string Mes => MesData is { } d ? NomeDoMes(d) : "";
        public static string NomeDoMes(DateTime d) =>
            $"{Br.DateTimeFormat.GetMonthName(d.Month)} de {d.Year}";

        private EstadoNaFila _estado;

        /// O estado da linha na fila, posto por quem o decidiu.
        public EstadoNaFila Estado
        {
            get => _estado;
            internal set { if (SetProperty(ref _estado, value)) Notificar(); }
        }
        public bool EhAVez => Estado == EstadoNaFila.AVez;

        public bool EhAImportar => Estado == EstadoNaFila.AImportar;

        /// O arquivo que já deixou a fila: importado, ignorado ou desfeito.
        public bool Tratado => Estado is EstadoNaFila.Importado or EstadoNaFila.Ignorado
            or EstadoNaFila.Desfeito;
        public bool EhImportado => Estado == EstadoNaFila.Importado;
        public bool EhIgnorado => Estado is EstadoNaFila.Ignorado or EstadoNaFila.Desfeito;
        /// <summary>
        /// A file that has left the queue keeps its account fixed.
        /// </summary>
        public bool ContaEditavel => !Tratado;

        /// Ignorado por repetir lançamentos já importados.
        public bool PorRepeticao { get; private set; }
        public int Importados { get; private set; }
        public string? ContaUsada { get; private set; }

        public string Situacao => Estado switch
        {
            EstadoNaFila.Importado => Plural.De(Importados, "importado", "importados"),
            EstadoNaFila.Ignorado => PorRepeticao
                ? "Ignorado: repete lançamentos já importados"
                : Importados < 0 ? "Ignorado: nada entrou" : "Ignorado",
            EstadoNaFila.Desfeito => "Importação desfeita",
            EstadoNaFila.AImportar => "a importar",
            _ => ""
        };

        /// O estado da linha em palavra de gente, para a leitura de tela.
        public string NomeDoEstado => Estado switch
        {
            EstadoNaFila.Importado => "importado",
            EstadoNaFila.Ignorado => "ignorado",
            EstadoNaFila.Desfeito => "importação desfeita",
            EstadoNaFila.AVez => "a vez deste arquivo",
            _ => "na fila"
        };

        private ContaDoApp? _conta;
        public ContaDoApp? Conta
        {
            get => _conta;
            set
            {
                // Nulo ou a mesma conta de volta não é troca.
                if (value is null || Equals(_conta, value)) return;
                _conta = value;
                // A value set through PorConta arrives with _semEco on, so an inferred account is
                // never marked as the user's choice and never fires ContaTrocada.
                if (!_semEco)
                {
                    ContaPeloUsuario = true;
                    ContaTrocada?.Invoke(this);
                }
                OnPropertyChanged(nameof(Conta));
                OnPropertyChanged(nameof(NomeAcessivel));
                OnPropertyChanged(nameof(ContaTexto));
            }
        }

        /// A conta foi escolhida pela pessoa para este arquivo; vale sobre a inferida.
        public bool ContaPeloUsuario { get; private set; }
        internal event Action<ArquivoDaFila>? ContaTrocada;

        private bool _semEco;

        /// Põe a conta inferida sem tratá-la como escolha da pessoa — e, sem
        /// forcar, sem passar por cima da que ela escolheu.
        internal void PorConta(ContaDoApp? conta, bool forcar = false)
        {
            // Once the user has picked an account, inference leaves it alone unless forcar is
            // true.
            if (ContaPeloUsuario && !forcar) return;
            _semEco = true;
            // The finally block always turns _semEco back off, even if a ContaTrocada handler or a
            // notification throws.
            try
            {
                // With the same account there is nothing to store, but Conta is raised again so a
                // bound box that drifted shows the selection again.
                if (conta is not null && Equals(_conta, conta)) { OnPropertyChanged(nameof(Conta)); return; }
                // The null path writes the field directly, because the Conta setter would ignore
                // null.
                if (conta is null) { _conta = null; OnPropertyChanged(nameof(Conta)); OnPropertyChanged(nameof(ContaTexto)); return; }
                Conta = conta;
            }
            finally { _semEco = false; }
        }

        /// O nome da conta como a caixa o mostra: a usada na importação ou a escolhida.
        public string ContaTexto => ContaUsada ?? Conta?.Nome ?? "";

        public IRelayCommand AnalisarCommand { get; internal set; } = null!;

        /// Não importar este arquivo desta vez.
        public IRelayCommand IgnorarCommand { get; internal set; } = null!;

        /// Já há uma análise deste arquivo.
        internal bool TemPrevia { get => _temPrevia;
            // A check by hand so that only a real change raises MostraGestosDaVez.
            set { if (_temPrevia != value) { _temPrevia = value; OnPropertyChanged(nameof(MostraGestosDaVez)); } } }
        private bool _temPrevia;

        /// Os gestos da vez aparecem na linha da vez ainda sem análise.
        public bool MostraGestosDaVez => EhAVez && !TemPrevia;

        /// O contrário, na linha que não é a da vez: a situação.
        public bool MostraSituacao => !EhAVez;

        /// A linha em prosa: nome, mês, conta e estado.
        public string NomeAcessivel => string.Join(" · ", new[] { Nome, Mes,
            ContaTexto, EhAVez ? NomeDoEstado : Situacao }
            .Where(x => !string.IsNullOrEmpty(x)));

        /// Quantos lançamentos entraram e em que conta.
        internal void MarcarImportado(int gravados, string conta)
        {
            Importados = gravados; ContaUsada = conta; PorRepeticao = false;
            // Importing zero entries leaves the file ignored, not imported.
            Estado = gravados > 0 ? EstadoNaFila.Importado : EstadoNaFila.Ignorado;
            // -1 marks "nothing went in", which Situacao reads as "Ignorado: nada entrou"; a zero
            // or negative count both map to -1 and to the Ignorado state.
            if (gravados <= 0) Importados = -1;       // -1 = nada entrou
            // Estado already notifies on change, but if the state did not change, Importados,
            // ContaUsada and PorRepeticao still need their text raised.
            Notificar();
        }

        internal void MarcarIgnorado(bool porRepeticao)
        {
            // A repeat ignore keeps the same Estado, so Notificar is called directly to refresh
            // PorRepeticao and Situacao.
            PorRepeticao = porRepeticao; Estado = EstadoNaFila.Ignorado; Notificar();
        }

        internal void MarcarDesfeito()
        {
            Estado = EstadoNaFila.Desfeito;
            Notificar();
        }

        private void Notificar()
        {
            OnPropertyChanged(nameof(EhAVez));
            OnPropertyChanged(nameof(EhAImportar));
            OnPropertyChanged(nameof(Tratado));
            OnPropertyChanged(nameof(EhImportado));
            OnPropertyChanged(nameof(EhIgnorado));
            OnPropertyChanged(nameof(ContaEditavel));
            OnPropertyChanged(nameof(Situacao));
            OnPropertyChanged(nameof(NomeDoEstado));
            OnPropertyChanged(nameof(MostraGestosDaVez));
            OnPropertyChanged(nameof(MostraSituacao));
            OnPropertyChanged(nameof(NomeAcessivel));
            // ContaTexto depends on ContaUsada, which MarcarImportado sets together with the
            // state.
            OnPropertyChanged(nameof(ContaTexto));
            OnPropertyChanged(nameof(PorRepeticao));
        }

        private static readonly CultureInfo Br = new("pt-BR");
    }
}
