/*
 * Checks that settings written through IniFile read back from a new instance, and that the file
 * keeps one line per key.
 */
using System.IO;
using Xunit;

namespace SelriRex.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void ConfiguracoesSalvasVoltamAoLerDeNovo()
        {
            string caminho = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");
            IniFile ini = new IniFile(caminho);
            // A file that does not exist yet reads as an empty string.
            Assert.Equal("", ini.Read("Diretorio", "ImpEtiq"));

            ini.Write("Diretorio", @"C:\etiquetas", "ImpEtiq");
            ini.Write("Intervalo", "1500", "ImpEtiq");
            ini.Write("Enabled", "True", "MFE");
            // Writing a key that already exists replaces its line instead of adding a second one.
            ini.Write("Intervalo", "2000", "ImpEtiq");

            IniFile lida = new IniFile(caminho);
            Assert.Equal(@"C:\etiquetas", lida.Read("Diretorio", "ImpEtiq"));
            Assert.Equal("2000", lida.Read("Intervalo", "ImpEtiq"));
            Assert.Equal("True", lida.Read("Enabled", "MFE"));
            Assert.Equal("", lida.Read("Enabled", "ImpEtiq"));
            // MFE is appended after the last ImpEtiq line, and no blank lines are added.
            Assert.Equal(new[] { "[ImpEtiq]", @"Diretorio=C:\etiquetas", "Intervalo=2000", "[MFE]", "Enabled=True" }, File.ReadAllLines(caminho));
        }
    }
}
