/*
 * Holds the MFE and SAT settings as static fields on the Inicio form, so other classes read them
 * without an Inicio instance. VfpeTimer reads the MFE contributor URL, login, debug flag and
 * Integrador output folder from here. Each string starts empty and each flag false until assigned.
 */
using System.IO.Compression;
using System.Windows.Forms;

namespace SelriRex
{
    public partial class Inicio : Form
    {
        public static string globalMfeCodigoAtivacao = "";
        public static string globalMfeCnpjSh = "";
        public static string globalMfeAssinaturaSh = "";
        public static string globalMfeCaminhoDll = "";
        public static string globalMfeDiretorioLeitura = "";
        public static bool globalMfeEnabled = false;
        public static bool globalMfeDebug = false;
        public static string globalMfeContribCnpj = "";
        public static string globalMfeContribRazao = "";
        /// <summary>
        /// Base address for the /cfe/ endpoints in VfpeTimer; while it is empty the Integrador
        /// status tick returns at once and keeps polling.
        /// </summary>
        public static string globalMfeContribUrl = "";
        public static string globalMfeContribLogin = "";
        public static string globalMfeImpressora = "";
        public static string globalMfeImpressoraCom = "";
        public static string globalMfeImprimeQrcode = "";
        public static string globalMfeCaminhoIntegradorExe = "";
        public static string globalMfeCaminhoIntegrador = "";
        /// <summary>
        /// VfpeTimer lists the *.xml files in this folder on every VFP-e tick; an empty or missing
        /// path makes that listing throw.
        /// </summary>
        public static string globalMfeCaminhoIntegradorO = "";

        public static string globalSatCodigoAtivacao = "";
        public static string globalSatCnpjSh = "";
        public static string globalSatAssinaturaSh = "";
        public static string globalSatMarca = "";
        public static string globalSatVersaoDll = "";
        public static bool globalSatEnabled = false;
        public static bool globalSatDebug = false;
        public static string globalSatContribCnpj = "";
        public static string globalSatContribRazao = "";
        public static string globalSatContribUrl = "";
        public static string globalSatContribLogin = "";
        public static string globalSatImpressora = "";
        public static string globalSatImpressoraCom = "";
    }
}
