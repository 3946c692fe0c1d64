// Stand-in for the third-party PrinterUtility ESC/POS library, which NuGet does not serve here.
// Only the members SelriRex calls; each returns the ESC/POS bytes of its command, written from
// the callers and the ESC/POS command set.
using System;
using System.Text;

namespace PrinterUtility
{
    public static class PrintExtensions
    {
        /// <summary>Returns a new array with <paramref name="extra"/> appended to <paramref name="bytes"/>.</summary>
        public static byte[] AddBytes(byte[] bytes, byte[] extra)
        {
            byte[] result = new byte[bytes.Length + extra.Length];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            Buffer.BlockCopy(extra, 0, result, bytes.Length, extra.Length);
            return result;
        }
    }

    public static class Enums
    {
        /// <summary>QR module size in dots (GS ( k, function 167).</summary>
        public enum QrCodeSize
        {
            Size3 = 3,
            Three = 3
        }
    }
}

namespace PrinterUtility.EscPosElginCommands
{
    public class EscPosElgin
    {
        public QrCode QrCode { get; } = new QrCode();
        public BarCode BarCode { get; } = new BarCode();

        /// <summary>The column count does not change any command called here.</summary>
        public EscPosElgin(int colunas)
        {
        }

        /// <summary>LF: prints the buffer and feeds one line.</summary>
        public byte[] Lf()
        {
            return new byte[] { 0x0A };
        }
    }

    public class QrCode
    {
        /// <summary>
        /// GS ( k sequence: model 2, module size, error correction L, store the data, print it.
        /// </summary>
        public byte[] Print(string conteudo, Enums.QrCodeSize tamanho)
        {
            byte[] dados = Encoding.UTF8.GetBytes(conteudo ?? "");
            int tamanhoArmazenar = dados.Length + 3;
            byte[] inicio = {
                0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00,
                0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)tamanho,
                0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x30,
                0x1D, 0x28, 0x6B, (byte)(tamanhoArmazenar % 256), (byte)(tamanhoArmazenar / 256), 0x31, 0x50, 0x30
            };
            byte[] fim = { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 };
            return PrintExtensions.AddBytes(PrintExtensions.AddBytes(inicio, dados), fim);
        }
    }

    public class BarCode
    {
        /// <summary>GS k 73 n: CODE128 in code set B, n counting the "{B" prefix and the data.</summary>
        public byte[] Code128(string conteudo)
        {
            byte[] dados = Encoding.ASCII.GetBytes("{B" + (conteudo ?? ""));
            byte[] inicio = { 0x1D, 0x6B, 0x49, (byte)dados.Length };
            return PrintExtensions.AddBytes(inicio, dados);
        }
    }
}
