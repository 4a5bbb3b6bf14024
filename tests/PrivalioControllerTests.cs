/*
 * Exercises PrivalioController end to end against the SEFAZ stub from Apoio, passing documents
 * gzip-and-Base64 encoded and unzipping results to inspect them. Private helpers chain the steps:
 * Assinar signs, EnviarEConsultar sends a batch and queries its receipt, and Autorizar runs both
 * on a new note and returns its key. The cancellation, correction, manifestation, query and
 * download tests then act on that key.
 */
using System;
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
        SefazStub.Sefaz Sefaz = Apoio.Sefaz;

        [Fact]
        public void AssinarNFe_AssinaComOCertificadoA3_EEntradaInvalidaDaVazio()
        {
            var assinada = Assinar(Apoio.NFe("98765432000198"));

            var doc = new XmlDocument();
            // Whitespace is kept so the parsed document matches the bytes that were signed.
            doc.PreserveWhitespace = true;
            doc.LoadXml(assinada);
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature")[0]);
            var certificado = new X509Certificate2(Path.Combine(Apoio.Raiz(), "stubs", "certificado", "empresa.cer"));
            // Passing true checks only the signature against the certificate's key, not the
            // certificate chain.
            Assert.True(signedXml.CheckSignature(certificado, true));

            // Input that is not gzip-and-Base64 yields an empty string rather than an exception.
            Assert.Equal(string.Empty, Controller.AssinarNFe("<NFe>sem compactar</NFe>", Apoio.Subject));
        }

        string Assinar(string NFe)
        {
            return Apoio.Unzip(Controller.AssinarNFe(Apoio.Zip(NFe), Apoio.Subject));
        }

        PrivalioController.ConsultaReciboNFe EnviarEConsultar(string NFe)
        {
            var envio = Controller.EnviarNFe(Apoio.EnviNFe(NFe), Apoio.UrlSefaz, Apoio.Subject);
            Assert.Equal(103, envio.Status);
            Assert.True(DateTime.Now - envio.Data < TimeSpan.FromMinutes(1));
            // The receipt is queried with the UF the send reported, not one fixed by the test.
            return Controller.ConsultarReciboNFe(2, envio.UF, envio.Recibo, Apoio.UrlSefaz, Apoio.Subject);
        }

        string Autorizar(string CNPJDestinatario)
        {
            var nfe = Apoio.NFe(CNPJDestinatario);
            Assert.Equal(100, EnviarEConsultar(Assinar(nfe)).Status);
            // The key is returned so later calls can refer to the authorized note.
            return Apoio.Chave(nfe);
        }

        [Theory]
        [InlineData(29)]
        [InlineData(41)]
        [InlineData(35)]
        public void ServiceStatus_EmOperacaoEmCadaRamo(int cUF)
        {
            var status = Controller.ServiceStatus(2, cUF, "3.10", Apoio.Subject, Apoio.UrlSefaz);
            Assert.Equal(107, status.cStat);
            Assert.Equal("Servico em Operacao", status.xMotivo);
        }

        [Fact]
        public void ServiceStatus_SemServicoNoEndereco_DaMenosUm()
        {
            // Nothing listens on port 18099, so the failed call is reported as cStat -1 instead of
            // being thrown.
            Assert.Equal(-1, Controller.ServiceStatus(2, 35, "3.10", Apoio.Subject, "http://localhost:18099/ws").cStat);
        }

        [Fact]
        public void EnviarNFe_ReciboEConsulta_AutorizaAAssinadaERejeitaASemAssinatura()
        {
            var consulta = EnviarEConsultar(Assinar(Apoio.NFe("98765432000198")));
            Assert.Equal(100, consulta.Status);
            Assert.NotEqual(string.Empty, consulta.Protocolo);

            Assert.Equal(100, EnviarEConsultar(Assinar(Apoio.NFe("98765432000198", "41"))).Status);
            // The same kind of note sent unsigned through the same path must come back 297.
            Assert.Equal(297, EnviarEConsultar(Apoio.NFe("98765432000198")).Status);
            // A receipt number the stub never issued gives 106.
            Assert.Equal(106, Controller.ConsultarReciboNFe(2, 29, "999999999999999", Apoio.UrlSefaz, Apoio.Subject).Status);
        }

        [Fact]
        public void InutilizarNumeracaoNFe_Homologa()
        {
            // The justification contains '&', which must be escaped for the request to be
            // well-formed XML.
            var inutilizacao = Controller.InutilizarNumeracaoNFe(2, "3.10", Apoio.UrlSefaz, 29, Apoio.CNPJ, 1, 10, 12, "Falha na emissao das notas & da serie", Apoio.Subject);
            Assert.Equal(102, inutilizacao.Status);
            Assert.Contains("<nNFFin>12</nNFFin>", Apoio.Unzip(inutilizacao.XmlRetorno));
        }

        [Fact]
        public void CancelarNFe_RegistraEDepoisRecusaDuplicidade()
        {
            var chave = Autorizar("98765432000198");
            // One lambda serves both calls, so the second request repeats the first for the same
            // key.
            Func<PrivalioController.CancelamentoNFe> cancelar = () => Controller.CancelarNFe(2, Apoio.UrlSefaz, "1.00", Apoio.CNPJ, chave, 29, Apoio.Agora(), "1", "1", "Cancelamento por erro de digitacao & valor", Apoio.Subject);
            var cancelamento = cancelar();
            Assert.Equal(135, cancelamento.Status);
            Assert.Contains("<tpEvento>110111</tpEvento>", Apoio.Unzip(cancelamento.ConteudoArquivoPedidoCancelamento));
            Assert.Contains("<cStat>135</cStat>", Apoio.Unzip(cancelamento.ConteudoArquivoCancelamento));

            // Cancelling the same note a second time must be refused with 573.
            Assert.Equal(573, cancelar().Status);
        }

        [Fact]
        public void EnviarCorrecaoNFe_RegistraOEvento()
        {
            var correcao = Controller.EnviarCorrecaoNFe(2, Apoio.UrlSefaz, "1.00", Apoio.CNPJ, Autorizar("98765432000198"), "1", 29, Apoio.Agora(), 1, "Endereco do destinatario corrigido: Rua A & B", Apoio.Subject);
            Assert.Equal(128, correcao.StatusLote);
            Assert.Equal(135, correcao.Status);
        }

        [Fact]
        public void ManifestarNFe_CadaTipoNaAutorizadaE217NaDesconhecida()
        {
            // The note is addressed to the issuer's own CNPJ, so that CNPJ can manifest on it.
            var chave = Autorizar(Apoio.CNPJ);
            // Manifestation types 0 through 3 are each accepted for the authorized note.
            for (int tipo = 0; tipo <= 3; tipo++)
            {
                Assert.Equal(135, Controller.ManifestarNFe(2, chave, Apoio.Agora(), Apoio.CNPJ, "1.00", Apoio.UrlSefaz, tipo, "Operacao nao realizada pelo cliente & devolvida", Apoio.Subject).Status);
            }
            // A key taken from a fresh note that was never sent gives 217.
            Assert.Equal(217, Controller.ManifestarNFe(2, Apoio.Chave(Apoio.NFe(Apoio.CNPJ)), Apoio.Agora(), Apoio.CNPJ, "1.00", Apoio.UrlSefaz, 0, string.Empty, Apoio.Subject).Status);
        }

        [Fact]
        public void ConsultarNFesDestinadas_ManifestaEBaixaAsAutorizadasEDepoisTrazOsProcessos()
        {
            // A new recipient CNPJ means the query sees only the two notes authorized here.
            var destinatario = Apoio.NovoCNPJ();
            var chaves = new[] { Autorizar(destinatario), Autorizar(destinatario) };

            var consulta = Controller.ConsultarNFesDestinadas(2, 29, destinatario, "0", Apoio.UrlSefaz, Apoio.UrlSefaz, "1.00", Apoio.Agora(), Apoio.Subject);
            Assert.Equal(138, consulta.Status);
            Assert.Equal(2, consulta.TotalProcessadas);
            for (int i = 0; i < 2; i++)
            {
                // The columns compared are key, issuer CNPJ, issuer name, total, NSU as 15 digits
                // (000000000000001 for the first) and 210210. Column 8 holds the zipped document.
                Assert.Equal(new[] { chaves[i], Apoio.CNPJ, "EMPRESA TESTE LTDA", "150.00", (i + 1).ToString("D15"), "210210" },
                    new[] { consulta.XMLs[i][0], consulta.XMLs[i][1], consulta.XMLs[i][2], consulta.XMLs[i][4], consulta.XMLs[i][6], consulta.XMLs[i][7] });
                Assert.Contains("<nfeProc", Apoio.Unzip(consulta.XMLs[i][8]));
            }

            // Querying again from the last NSU reported must return the same keys in the same
            // order, now with documents containing protNFe.
            var processos = Controller.ConsultarNFesDestinadas(2, 29, destinatario, consulta.UltimoNSUConsultado.ToString(), Apoio.UrlSefaz, Apoio.UrlSefaz, "1.00", Apoio.Agora(), Apoio.Subject);
            Assert.Equal(138, processos.Status);
            Assert.Equal(chaves, processos.XMLs.ConvertAll(x => x[0]));
            Assert.All(processos.XMLs, x => Assert.Contains("<protNFe", Apoio.Unzip(x[8])));

            // A CNPJ with no notes gives 137.
            Assert.Equal(137, Controller.ConsultarNFesDestinadas(2, 29, Apoio.NovoCNPJ(), "0", Apoio.UrlSefaz, Apoio.UrlSefaz, "1.00", Apoio.Agora(), Apoio.Subject).Status);
        }

        [Fact]
        public void DownloadXML_TrazAAutorizadaE137NaDesconhecida()
        {
            var destinatario = Apoio.NovoCNPJ();
            var chave = Autorizar(destinatario);
            var download = Controller.DownloadXML(2, 29, destinatario, chave, Apoio.Subject);
            Assert.Equal(138, download.Status);
            Assert.Contains("Id=\"NFe" + chave + "\"", Apoio.Unzip(download.NFe));

            // A well-formed key of a note never sent gives 137.
            Assert.Equal(137, Controller.DownloadXML(2, 29, destinatario, Apoio.Chave(Apoio.NFe(destinatario)), Apoio.Subject).Status);
        }

        [Fact]
        public void EnviarNFe_EntradaInvalida_EnviaORelatorioDeErro()
        {
            Controller.EnviarNFe("<NFe>sem compactar</NFe>", Apoio.UrlSefaz, Apoio.Subject);
            // The stub's report list is read under a lock on the list itself.
            lock (Sefaz.Relatorios)
            {
                Assert.Contains(Sefaz.Relatorios, r => r.Contains("SYSTEM.FORMATEXCEPTION") && r.Contains("Acesso NF-e Sign Service"));
            }
        }
    }
}
