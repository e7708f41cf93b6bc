using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace BRABELIX.Import.Nota;

/// <summary>Token de texto con la página y la posición (Y desde abajo, X desde la izquierda).</summary>
public readonly record struct TokenPosicionado(int Pagina, decimal X, decimal Y, string Texto);
