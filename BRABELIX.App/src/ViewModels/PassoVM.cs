using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.ViewModels
{
    /// <summary>Um passo da rota que você consulta sozinho: resumo, título e o botão «Ir para».</summary>
    public sealed class PassoVM : ViewModelBase
    {
        readonly System.Func<BRABELIX.App.Services.PassoInicial, BRABELIX.App.Services.Disponibilidade> _avaliar;
        readonly System.Func<BRABELIX.App.Services.PassoInicial, BRABELIX.App.Services.Destino> _caminho;
        bool _visitado;
        bool _ehOProximo;
        bool _expandido;
        bool _comBase = true;
        bool _naLista = true;

        public PassoVM(BRABELIX.App.Services.PassoInicial p, int numero,
            System.Func<BRABELIX.App.Services.PassoInicial, BRABELIX.App.Services.Disponibilidade> avaliar,
            System.Func<BRABELIX.App.Services.PassoInicial, BRABELIX.App.Services.Destino> caminho)
        {
            P = p; Numero = numero; _avaliar = avaliar; _caminho = caminho;
        }

        public BRABELIX.App.Services.PassoInicial P { get; }
        public int Numero { get; }
        public string Rotulo => P.Rotulo;
        public string PorQue => P.PorQue;
        public string ODepois => P.ODepois;
        public string Rota => P.Rota;
        public bool TemAlternativa => P.RotaAlternativa != null;
        public string RotuloAlternativo => P.RotuloAlternativo ?? "";
        /// <summary>O passo está aberto para você agir — ou tem motivo para não estar.</summary>
        public BRABELIX.App.Services.Disponibilidade Estado => _avaliar(P);
        public bool Disponivel => Estado.Pode;
        public string MotivoIndisponivel => Estado.Motivo ?? "";
        public bool TemMotivo => !Disponivel && MotivoIndisponivel.Length > 0;
        /// <summary>
        /// A tarefa que falta para este passo abrir. É ela que o botão do passo aciona
        /// quando não dá para abrir o que ele descreve, para você não procurar o próximo
        /// passo sozinho.
        /// </summary>
        public BRABELIX.App.Services.Destino? CaminhoDaSelecao => Disponivel ? null : _caminho(P);
        /// <summary>O botão leva a algum lugar: o próprio passo, ou o que falta para ele.</summary>
        public bool PodeAgir => Disponivel || CaminhoDaSelecao != null;
        public string RotuloDoBotao => Disponivel
            ? (Visitado ? "Abrir de novo" : "Abrir")
            : (CaminhoDaSelecao is { } c ? "Ir para «" + c.Rotulo + "»" : "Abrir");
        /// <summary>Você chegou a abrir este passo.</summary>
        public bool Visitado
        {
            get => _visitado;
            // The button label and the alternative both depend on Visitado, so both are notified
            // only when the value actually changes.
            set { if (SetProperty(ref _visitado, value)) { OnPropertyChanged(nameof(RotuloDoBotao)); OnPropertyChanged(nameof(MostrarAlternativa)); } }
        }
        /// <summary>A disponibilidade é calculada na hora de expor; quem a usa chama isto.</summary>
        public void Reavaliar()
        {
            foreach (var p in new[] { nameof(Estado), nameof(Disponivel), nameof(MotivoIndisponivel),
                nameof(TemMotivo), nameof(CaminhoDaSelecao), nameof(PodeAgir), nameof(RotuloDoBotao) })
                OnPropertyChanged(p);
        }

        /// <summary>O passo em que você está agora. Só ele traz o que fazer à frente.</summary>
        public bool EhOProximo
        {
            get => _ehOProximo;
            set { if (SetProperty(ref _ehOProximo, value)) Notificar(); }
        }
        /// <summary>Quem abre os outros passos controla quais ficam desenrolados.</summary>
        public bool Expandido
        {
            get => _expandido;
            set { if (SetProperty(ref _expandido, value)) Notificar(); }
        }
        /// <summary>O passo faz algo na base.</summary>
        public bool ComBase
        {
            get => _comBase;
            set { if (SetProperty(ref _comBase, value)) Notificar(); }
        }
        /// <summary>
        /// O passo está na lista do que o arquivo faz hoje. O passo <i>fora</i> da lista
        /// continua sendo o seu caminho — só não tem como apontar lá.
        /// </summary>
        public bool NaLista
        {
            get => _naLista;
            // Does not call Notificar, because none of the display flags depend on NaLista.
            set => SetProperty(ref _naLista, value);
        }

        /// <summary>
        /// O detalhe aparece no passo em andamento e nos que você abriu — nos outros,
        /// uma linha basta e a tela não vira uma página de texto para rolar.
        /// </summary>
        public bool MostrarDetalhe => EhOProximo || Expandido;

        /// <summary>O botão de abrir aparece nos passos que fazem algo na base e no primeiro.</summary>
        public bool MostrarBotao => ComBase || Numero == 1;

        /// <summary>
        /// Step 1 offers its alternative only until it has been opened once; the other steps need
        /// only an alternative and a visible button.
        /// </summary>
        public bool MostrarAlternativa => TemAlternativa && MostrarBotao && (Numero != 1 || !Visitado);

        /// <summary>
        /// The current step is always expanded through MostrarDetalhe, so only the other steps that
        /// touch the database offer the toggle.
        /// </summary>
        public bool PodeExpandir => ComBase && !EhOProximo;
        public string RotuloDoDetalhe => Expandido ? "Esconder detalhes" : "Ver detalhes";

        void Notificar()
        {
            foreach (var p in new[] { nameof(MostrarDetalhe), nameof(MostrarBotao), nameof(MostrarAlternativa), nameof(PodeExpandir), nameof(RotuloDoDetalhe) })
                OnPropertyChanged(p);
        }
    }
}
