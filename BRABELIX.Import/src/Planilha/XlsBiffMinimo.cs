/*
 * Reads the first worksheet of a binary .xls file into a grid of strings. LerPrimeiraAba checks
 * the OLE2 signature, has the nested Ole2 class pull the workbook stream out of the container by
 * following its sector chains, and hands that stream to LerWorkbook. LerWorkbook makes two passes
 * over the BIFF records. The first pass collects the shared strings through LerSst, which joins
 * the CONTINUE segments, and also takes the offset of the first sheet's BOF. The second pass walks
 * that sheet's cell records into a sparse dictionary, which is then expanded into a rectangular
 * array padded with empty strings.
 */
using System.Text;

namespace BRABELIX.Import.Planilha;

/// <summary>
/// Leitor em C# puro do formato binário BIFF8 dentro de um contêiner OLE2 - o .xls
/// de 1997-2003.
///
/// Devolve a primeira aba como linhas de strings em colunas contíguas e deixa a
/// conversão de tipo para cada chamador.
///
/// Cobre LABELSST, LABEL, RK, MULRK, NUMBER, BLANK e MULBLANK, o resultado gravado de
/// FORMULA (com o STRING que segue uma fórmula de resultado texto) e a Shared String
/// Table atravessando registros CONTINUE, inclusive no meio de uma string.
/// </summary>
public static class XlsBiffMinimo
{
    /// <summary>
    /// Compares the first eight bytes with the fixed OLE2 signature. Arrays of eight bytes or fewer
    /// return false rather than throwing.
    /// </summary>
    public static bool EhOle2(byte[] b) => b.Length > 8
        && b[0] == 0xD0 && b[1] == 0xCF && b[2] == 0x11 && b[3] == 0xE0
        && b[4] == 0xA1 && b[5] == 0xB1 && b[6] == 0x1A && b[7] == 0xE1;

    /// <summary>
    /// Fails with InvalidDataException when the input is not OLE2 or has no workbook stream. Any
    /// parse error from LerWorkbook propagates unchanged.
    /// </summary>
    public static IReadOnlyList<string[]> LerPrimeiraAba(byte[] bytes)
    {
        if (!EhOle2(bytes)) throw new InvalidDataException("o arquivo não é um .xls (contêiner OLE2)");
        // When no stream named "Workbook" exists, a stream named "Book" is tried next.
        var wb = Ole2.Fluxo(bytes, "Workbook") ?? Ole2.Fluxo(bytes, "Book")
            ?? throw new InvalidDataException("o .xls não tem o fluxo «Workbook»");
        return LerWorkbook(wb);
    }

    /// <summary>
    /// Fixes the number format, so results do not depend on the machine's current culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Takes the raw workbook stream, so a caller that already holds it can skip the OLE2
    /// container.
    /// </summary>
    public static IReadOnlyList<string[]> LerWorkbook(byte[] wb)
    {
        // The double goes through decimal before formatting, so 1234.5 becomes "1234,5" with no
        // thousands separator. A value outside decimal's range, or NaN, raises OverflowException.
        string Num(double v) => ((decimal)v).ToString(Br);
        List<string> sst = new();
        {
            int pos = 0;
            int? bofPrim = null;                          // o BOUNDSHEET referencia esta BOF
            // First pass over the workbook globals: every record is a 2-byte type plus a 2-byte
            // length, followed by that many data bytes.
            while (pos + 4 <= wb.Length)
            {
                ushort tipo = BitConverter.ToUInt16(wb, pos), tam = BitConverter.ToUInt16(wb, pos + 2);
                int dados = pos + 4;
                // The pass stops at the globals' EOF record, or at a record whose declared length
                // runs past the buffer.
                if (dados + tam > wb.Length || tipo == 0x0A) break;
                // Only the first sheet-entry record counts; its first 4 bytes are the stream
                // offset of that sheet's BOF.
                if (tipo == 0x0085 && bofPrim is null && tam >= 4) bofPrim = (int)BitConverter.ToUInt32(wb, dados);
                if (tipo == 0x00FC)
                {
                    // The SST body and each CONTINUE record that directly follows it become
                    // separate segments. LerSst needs those boundaries, because a string that
                    // crosses one carries a fresh options byte.
                    var pedacos = new List<ArraySegment<byte>> { new ArraySegment<byte>(wb, dados, tam) };
                    int c = dados + tam;
                    while (c + 4 <= wb.Length && BitConverter.ToUInt16(wb, c) == 0x003C)
                    {
                        ushort t = BitConverter.ToUInt16(wb, c + 2);
                        if (c + 4 + t > wb.Length) break;
                        pedacos.Add(new ArraySegment<byte>(wb, c + 4, t));
                        c += 4 + t;
                    }
                    sst = LerSst(pedacos);
                    // Scanning resumes after the last CONTINUE that was consumed, so those records
                    // are not read again as top-level records.
                    pos = c;
                    continue;
                }
                pos = dados + tam;
            }
            if (bofPrim is null) throw new InvalidDataException("o .xls não tem aba (BOUNDSHEET)");
            // The offset is read as uint and cast to int, so a value above int.MaxValue shows up
            // here as negative.
            if (bofPrim.Value < 0) throw new InvalidDataException("o BOUNDSHEET aponta para fora do fluxo");
            var celulas = new Dictionary<(int L, int C), string>();
            int maxR = -1, maxC = -1;
            // Records each cell and widens the grid bounds. A later record for the same cell
            // overwrites the earlier one.
            void Poe(int l, int cl, string s)
            {
                if (cl > 0xFF) return;                     // o BIFF8 tem no máximo 256 colunas
                celulas[(l, cl)] = s;
                if (l > maxR) maxR = l;
                if (cl > maxC) maxC = cl;
            }
            int p = bofPrim.Value;
            bool pulouBof = false;
            (int L, int C)? formulaP = null;
            // Second pass, starting at the sheet's BOF. The first BOF seen is that one and is
            // skipped; a second BOF means another substream has begun, and the pass stops there.
            while (p + 4 <= wb.Length)
            {
                ushort tipo = BitConverter.ToUInt16(wb, p), tam = BitConverter.ToUInt16(wb, p + 2);
                int dados = p + 4;
                if (dados + tam > wb.Length) break;
                if (tipo == 0x0809)
                {
                    if (pulouBof) break;
                    pulouBof = true;
                    p = dados + tam;
                    continue;
                }
                if (tipo == 0x000A) break;
                switch (tipo)
                {
                    case 0x00FD: // LABELSST
                    {
                        if (tam < 10) break;
                        int l = BitConverter.ToUInt16(wb, dados), cl = BitConverter.ToUInt16(wb, dados + 2);
                        // An SST index outside the table yields an empty cell instead of an error.
                        int idx = (int)BitConverter.ToUInt32(wb, dados + 6);
                        Poe(l, cl, idx >= 0 && idx < sst.Count ? sst[idx] : "");
                        break;
                    }
                    case 0x0203: // NUMBER
                    {
                        if (tam < 14) break;
                        int l = BitConverter.ToUInt16(wb, dados), cl = BitConverter.ToUInt16(wb, dados + 2);
                        Poe(l, cl, Num(BitConverter.ToDouble(wb, dados + 6)));
                        break;
                    }
                    case 0x027E: // RK
                    {
                        if (tam < 10) break;
                        int l = BitConverter.ToUInt16(wb, dados), cl = BitConverter.ToUInt16(wb, dados + 2);
                        // Example: an RK value of 403 has bits 0 and 1 set, so Rk returns 100 /
                        // 100 = 1, written as "1".
                        Poe(l, cl, Num(Rk(BitConverter.ToUInt32(wb, dados + 6))));
                        break;
                    }
                    case 0x00BD: // MULRK
                    {
                        if (tam < 4) break;
                        int l = BitConverter.ToUInt16(wb, dados), cl0 = BitConverter.ToUInt16(wb, dados + 2);
                        // After row and first column, each 6-byte slot holds a 2-byte XF and a
                        // 4-byte RK, and the last 2 bytes give the final column. So 4 + 6n + 2 =
                        // tam, and n = (tam - 6) / 6.
                        int n = (tam - 6) / 6;
                        for (int i = 0; i < n; i++)
                            Poe(l, cl0 + i, Num(Rk(BitConverter.ToUInt32(wb, dados + 4 + i * 6 + 2))));
                        break;
                    }
                    case 0x0204: // LABEL
                    {
                        if (tam < 9) break;
                        int l = BitConverter.ToUInt16(wb, dados), cl = BitConverter.ToUInt16(wb, dados + 2);
                        int cch = BitConverter.ToUInt16(wb, dados + 6);
                        // The options byte sits at data offset 8, after row, column, XF and the
                        // character count.
                        string s = Texto(wb, dados + 8, cch, wb[dados + 8], out _);
                        Poe(l, cl, s);
                        break;
                    }
                    case 0x0006: // FORMULA
                    {
                        if (tam < 14) break;
                        int l = BitConverter.ToUInt16(wb, dados), cl = BitConverter.ToUInt16(wb, dados + 2);
                        // resultado guardado como string, e vem num STRING que segue logo após este registro
                        if (wb[dados + 12] == 0xFF && wb[dados + 13] == 0xFF)
                        {
                            // The cell is left pending, so the STRING record that follows can
                            // supply its text.
                            if (wb[dados + 6] == 0) formulaP = (l, cl);   // 0 = String
                            else Poe(l, cl, "");          // 1 = Boolean, 2 = Error, 3 = Empty
                        }
                        else Poe(l, cl, Num(BitConverter.ToDouble(wb, dados + 6)));
                        break;
                    }
                    case 0x0207: // STRING - pode seguir uma fórmula com resultado string
                    {
                        // A STRING with no pending formula cell is ignored. The pending cell is
                        // cleared once filled, so each formula uses at most one STRING.
                        if (formulaP is not { } f || tam < 3) break;
                        int cch = BitConverter.ToUInt16(wb, dados);
                        string s = Texto(wb, dados + 2, cch, wb[dados + 2], out _);
                        Poe(f.L, f.C, s);
                        formulaP = null;
                        break;
                    }
                    case 0x0201: // BLANK
                    {
                        if (tam < 4) break;
                        int l = BitConverter.ToUInt16(wb, dados), cl = BitConverter.ToUInt16(wb, dados + 2);
                        Poe(l, cl, "");
                        break;
                    }
                    case 0x00BE: // MULBLANK
                    {
                        if (tam < 6) break;
                        int l = BitConverter.ToUInt16(wb, dados), cl0 = BitConverter.ToUInt16(wb, dados + 2);
                        // The last column is stored in the record's final two bytes. Every column
                        // from first to last becomes an empty cell.
                        int last = BitConverter.ToUInt16(wb, dados + tam - 2);
                        for (int cl = cl0; cl <= last; cl++) Poe(l, cl, "");
                        break;
                    }
                }
                p = dados + tam;
            }
            // If no cell was recorded, maxR stays -1 and an empty list is returned. Every row has
            // maxC + 1 entries, and gaps are filled with "".
            var grade = new List<string[]>(maxR + 1);
            for (int r = 0; r <= maxR; r++)
            {
                var linha = new string[maxC + 1];
                for (int cl = 0; cl <= maxC; cl++) linha[cl] = celulas.TryGetValue((r, cl), out var s) ? s : "";
                grade.Add(linha);
            }
            return grade;
        }
    }

    /// <summary>
    /// Reads a BIFF8 string whose options byte is at posOpcoes and whose characters follow it. Bit
    /// 0 of the options selects UTF-16LE at 2 bytes per character; otherwise it is 1 byte per
    /// character, decoded as Latin-1. fim returns the offset just past the text.
    /// </summary>
    static string Texto(byte[] b, int posOpcoes, int cch, byte opcoes, out int fim)
    {
        bool u16 = (opcoes & 1) != 0;
        int inicio = posOpcoes + 1, bytes = u16 ? cch * 2 : cch;
        fim = inicio + bytes;
        if (fim > b.Length) throw new InvalidDataException("texto além do fim do fluxo");
        return u16 ? Encoding.Unicode.GetString(b, inicio, bytes) : Encoding.Latin1.GetString(b, inicio, bytes);
    }

    /// <summary>RK: o bit 0 divide o valor por 100 e o bit 1 diz se os 30 bits de cima
    /// são um inteiro com sinal ou os 30 bits de cima de uma double.</summary>
    static double Rk(uint rk)
    {
        // With bit 1 set, the arithmetic shift keeps the sign of the 30-bit integer. Otherwise the
        // masked bits become the high 32 bits of a double whose low 32 bits are zero.
        double v = (rk & 2) != 0
            ? (int)rk >> 2
            : BitConverter.Int64BitsToDouble((long)(rk & 0xFFFFFFFCu) << 32);
        return (rk & 1) != 0 ? v / 100 : v;
    }

    static List<string> LerSst(List<ArraySegment<byte>> pedacos)
    {
        var sst = new List<string>();
        // Reading starts at offset 8 of the first segment, skipping the two 4-byte counts at its
        // head.
        int seg = 0, pos = 8;
        if (pedacos[0].Count < 8) return sst;
        // Returns the next byte. When the current segment is used up, it moves to the next segment
        // and throws if none is left.
        byte B() { while (pos >= pedacos[seg].Count) { seg++; pos = 0; if (seg >= pedacos.Count) throw new InvalidDataException("SST truncada"); } var s = pedacos[seg]; return s.Array![s.Offset + pos++]; }
        ushort U16() { byte a = B(), c = B(); return (ushort)(a | c << 8); }
        uint U32() { ushort a = U16(), c = U16(); return (uint)(a | c << 16); }
        // Uses the unique-string count at offset 4. The loop can also end early when the segments
        // run out.
        int cUnicos = (int)BitConverter.ToUInt32(pedacos[0].Array!, pedacos[0].Offset + 4);
        for (int i = 0; i < cUnicos && seg < pedacos.Count; i++)
        {
            int cch = U16();
            byte opcoes = B();
            // Bit 3 flags rich-text runs and bit 2 flags far-east data. Their sizes come before
            // the characters and their bytes after.
            int extRun = (opcoes & 8) != 0 ? U16() : 0;
            int fareast = (opcoes & 4) != 0 ? (int)U32() : 0;
            bool u16 = (opcoes & 1) != 0;
            var sb = new StringBuilder(cch);
            for (int left = cch; left > 0;)
            {
                // When character data crosses a segment boundary, the new segment starts with its
                // own options byte. That byte decides whether the rest of the string is 1 or 2
                // bytes per character.
                if (pos >= pedacos[seg].Count) { seg++; pos = 0; if (seg >= pedacos.Count) throw new InvalidDataException("SST truncada no texto"); u16 = (B() & 1) != 0; }
                // Takes as many whole characters as the segment still holds. Example: a
                // 10-character single-byte string with 6 bytes left takes 6 here, then reads the
                // remaining 4 after the next segment's options byte.
                int passo = Math.Min(u16 ? (pedacos[seg].Count - pos) / 2 : pedacos[seg].Count - pos, left);
                // A UTF-16 segment with a single byte left holds no whole character, so reading
                // moves on to the next segment.
                if (passo <= 0) { seg++; pos = 0; if (seg >= pedacos.Count) throw new InvalidDataException("SST truncada no texto"); u16 = (B() & 1) != 0; continue; }
                var s = pedacos[seg]; var arr = s.Array!; int o = s.Offset + pos;
                sb.Append(u16 ? Encoding.Unicode.GetString(arr, o, passo * 2) : Encoding.Latin1.GetString(arr, o, passo));
                pos += u16 ? passo * 2 : passo;
                left -= passo;
            }
            // Each rich-text run takes 4 bytes and is skipped, as is the far-east block. Skipping
            // them keeps the position aligned on the next string.
            for (int k = 0; k < extRun * 4; k++) B();
            for (int k = 0; k < fareast; k++) B();
            sst.Add(sb.ToString());
        }
        return sst;
    }

    internal static class Ole2
    {
        /// <summary>
        /// Returns the named stream's bytes, or null when no stream entry has that name. Throws
        /// when the header is short or its sector sizes are not the allowed ones.
        /// </summary>
        public static byte[]? Fluxo(byte[] b, string nome)
        {
            if (b.Length < 512) throw new InvalidDataException("cabeçalho OLE2 incompleto");
            ushort potSetor = BitConverter.ToUInt16(b, 30), potMini = BitConverter.ToUInt16(b, 32);
            // O formato só admite setores de 512 ou 4096 bytes e mini-setores de 64 bytes.
            if (potSetor is not (9 or 12) || potMini != 6) throw new InvalidDataException("tamanho de setor OLE2 inválido");
            // A sector number s is found at byte offset (s + 1) * ssz, because the header fills
            // the first sector-sized block.
            int ssz = 1 << potSetor, ess = 1 << potMini;
            // Não há mais setores de FAT do que setores no arquivo.
            int nFat = (int)Math.Min(BitConverter.ToUInt32(b, 44), (uint)(b.Length / ssz + 1));
            uint raizDir = BitConverter.ToUInt32(b, 48), tMini = BitConverter.ToUInt32(b, 56);
            uint gfatMini = BitConverter.ToUInt32(b, 60), gfatDif = BitConverter.ToUInt32(b, 68);
            int nDif = (int)BitConverter.ToUInt32(b, 72);
            int porSetor = ssz / 4;
            // Entradas FREESECT/ENDOFCHAIN na DIFAT são puladas em vez de gravadas como setor de FAT.
            var fatSet = new List<uint>();
            // The header holds up to 109 FAT-sector numbers at offset 76. Later ones come from the
            // DIFAT sector chain.
            for (int i = 0; i < 109 && fatSet.Count < nFat; i++)
            {
                uint s = BitConverter.ToUInt32(b, 76 + i * 4);
                if (s < 0xFFFFFFFE) fatSet.Add(s);
            }
            uint difS = gfatDif;
            for (; nDif-- > 0 && difS < 0xFFFFFFFE && fatSet.Count < nFat; )
            {
                long oDif = (long)(difS + 1) * ssz;
                if (oDif + ssz > b.Length) break;
                int o = (int)oDif;
                // In each DIFAT sector, every slot but the last lists a FAT sector, and the last
                // slot holds the next DIFAT sector.
                for (int i = 0; i < porSetor - 1 && fatSet.Count < nFat; i++)
                {
                    uint s = BitConverter.ToUInt32(b, o + i * 4);
                    if (s < 0xFFFFFFFE) fatSet.Add(s);
                }
                difS = BitConverter.ToUInt32(b, o + (porSetor - 1) * 4);
            }
            // Cadeia reads this list when it is called, not when it is declared. It must therefore
            // only be called after the loop below has filled it.
            var fat = new List<uint>(fatSet.Count * porSetor);
            // Joins the sectors of the chain that starts at ini, in order, and cuts the result to
            // tam bytes.
            byte[] Cadeia(uint ini, long tam)
            {
                using var m = new MemoryStream();
                uint s = ini; int d = 0;
                // Qualquer apontamento além da FAT lida é fim de cadeia, e o número de passos é limitado
                // pelo tamanho da FAT e pelo número de setores do arquivo para que uma cadeia circular
                // não prenda o laço.
                int maxPassos = Math.Min(fat.Count, b.Length / ssz) + 1;
                for (; s < 0xFFFFFFFE && d++ < maxPassos; s = s < fat.Count ? fat[(int)s] : 0xFFFFFFFE)
                {
                    long o = (long)(s + 1) * ssz;
                    if (o >= b.Length) break;
                    m.Write(b, (int)o, (int)Math.Min(ssz, b.Length - o));
                }
                var r = m.ToArray();
                return r.Length > tam ? r[..(int)tam] : r;
            }
            foreach (uint s in fatSet)
            {
                long o = (long)(s + 1) * ssz;
                // Entrada de FAT fora do arquivo vira FREESECT.
                for (int i = 0; i < porSetor; i++) fat.Add(o + i * 4 + 4 <= b.Length ? BitConverter.ToUInt32(b, (int)(o + i * 4)) : 0xFFFFFFFE);
            }
            // The directory is itself a regular sector chain, starting at the header's
            // first-directory sector.
            var mini = Cadeia(raizDir, long.MaxValue);
            uint raizIni = 0; long raizTam = 0; uint? ini = null; long tam = 0;
            // Each directory entry is 128 bytes. The name length at offset 64 counts the 2-byte
            // terminator, which is why cb - 2 bytes are decoded. If several stream entries share
            // the name, the last one wins.
            for (int i = 0; i + 128 <= mini.Length; i += 128)
            {
                ushort cb = BitConverter.ToUInt16(mini, i + 64);
                if (cb < 2 || cb > 64) continue;
                string nome2 = Encoding.Unicode.GetString(mini, i, cb - 2);
                byte tipo = mini[i + 66];
                uint ini2 = BitConverter.ToUInt32(mini, i + 116);
                uint tam2 = BitConverter.ToUInt32(mini, i + 120);
                if (tipo == 5) { raizIni = ini2; raizTam = tam2; continue; }     // raiz: início e tamanho do mini-fluxo
                if (tipo != 2 || nome2 != nome) continue;                        // 2 = fluxo
                ini = ini2; tam = tam2;
            }
            if (ini is null) return null;
            // Streams at least as large as the header's cutoff are stored in regular sectors.
            // Smaller ones live in 64-byte mini-sectors inside the root entry's stream.
            if (tam >= tMini)
            {
                return Cadeia(ini.Value, tam);
            }
            var minifat = new List<uint>();
            // The mini-FAT is a regular chain of 4-byte entries, each naming the next mini-sector.
            foreach (byte[] s in Chunks(Cadeia(gfatMini, long.MaxValue), 4)) minifat.Add(BitConverter.ToUInt32(s, 0));
            var @base = Cadeia(raizIni, raizTam);
            using var m2 = new MemoryStream();
            uint at = ini.Value; int e = 0;
            int maxMini = Math.Min(minifat.Count, @base.Length / ess) + 1;
            for (; at < 0xFFFFFFFE && e++ < maxMini; at = at < minifat.Count ? minifat[(int)at] : 0xFFFFFFFE)
            {
                // Mini-sectors are counted from the start of the root's mini stream, so
                // mini-sector 3 begins at byte 192.
                long off = (long)at * ess;
                if (off >= @base.Length) break;
                m2.Write(@base, (int)off, (int)Math.Min(ess, @base.Length - off));
            }
            var out_ = m2.ToArray();
            return out_.Length > tam ? out_[..(int)tam] : out_;
        }
        /// <summary>
        /// Splits the array into n-byte pieces. A trailing remainder shorter than n is dropped.
        /// </summary>
        static IEnumerable<byte[]> Chunks(byte[] b, int n)
        { for (int i = 0; i + n <= b.Length; i += n) yield return b[i..(i + n)]; }
    }
}
