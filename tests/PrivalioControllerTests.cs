using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.IO;
using System.Xml;
using TellaRen;
using Xunit;

namespace AcessoNFeSignApp.Tests
{
    public class PrivalioControllerTests
    {
        PrivalioController Controller = new PrivalioController();

        [Fact]
        public void AssinarNFe_AssinaComOCertificadoA3_EEntradaInvalidaDaVazio()
        {
            var assinada = Controller.AssinarNFe(Apoio.Zip(Apoio.NFe("98765432000198")), Apoio.Subject);

            var doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(Apoio.Unzip(assinada));
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature")[0]);
            var certificado = new X509Certificate2(Path.Combine(Apoio.Raiz(), "stubs", "certificado", "empresa.cer"));
            Assert.True(signedXml.CheckSignature(certificado, true));

            Assert.Equal(string.Empty, Controller.AssinarNFe("isto nao e gzip", Apoio.Subject));
        }
    }
}
