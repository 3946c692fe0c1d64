using System;
using System.Collections.Generic;
using System.IO;

namespace SelriRex
{
    /// <summary>
    /// Reads and writes an INI file of [section] headers and key=value lines. The file is read
    /// again on every call, so each Read sees what the last Write left.
    /// </summary>
    class IniFile
    {
        private string caminho;

        public IniFile(string IniPath)
        {
            caminho = IniPath;
        }

        /// <summary>
        /// Returns the value of the key in the section, or "" when the file, the section or the
        /// key is absent. Section and key names are matched without regard to case.
        /// </summary>
        public string Read(string Key, string Section)
        {
            if (!File.Exists(caminho)) return "";
            string secaoAtual = null;
            foreach (string linha in File.ReadAllLines(caminho))
            {
                string texto = linha.Trim();
                if (texto.StartsWith("[") && texto.EndsWith("]"))
                {
                    secaoAtual = texto.Substring(1, texto.Length - 2).Trim();
                    continue;
                }
                int igual = texto.IndexOf('=');
                if (igual > 0 && string.Equals(secaoAtual, Section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(texto.Substring(0, igual).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                {
                    return texto.Substring(igual + 1).Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Sets the key in the section, replacing its line when present, adding it at the end of
        /// the section otherwise, and adding the section at the end of the file when it is missing.
        /// </summary>
        public void Write(string Key, string Value, string Section)
        {
            List<string> linhas = File.Exists(caminho) ? new List<string>(File.ReadAllLines(caminho)) : new List<string>();
            string novaLinha = Key + "=" + (Value ?? "");
            string secaoAtual = null;
            int fimSecao = -1;
            for (int i = 0; i < linhas.Count; i++)
            {
                string texto = linhas[i].Trim();
                if (texto.StartsWith("[") && texto.EndsWith("]"))
                {
                    secaoAtual = texto.Substring(1, texto.Length - 2).Trim();
                    if (string.Equals(secaoAtual, Section, StringComparison.OrdinalIgnoreCase)) fimSecao = i + 1;
                    continue;
                }
                if (!string.Equals(secaoAtual, Section, StringComparison.OrdinalIgnoreCase)) continue;
                int igual = texto.IndexOf('=');
                if (igual > 0 && string.Equals(texto.Substring(0, igual).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                {
                    linhas[i] = novaLinha;
                    File.WriteAllLines(caminho, linhas);
                    return;
                }
                if (texto != "") fimSecao = i + 1;
            }
            if (fimSecao < 0)
            {
                linhas.Add("[" + Section + "]");
                fimSecao = linhas.Count;
            }
            linhas.Insert(fimSecao, novaLinha);
            File.WriteAllLines(caminho, linhas);
        }
    }
}
