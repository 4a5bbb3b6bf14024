/*
 * Shared helpers for the controller tests. They build minimal unsigned NF-e XML with fresh numbers
 * and wrap it in a batch. They also convert text to and from the gzip-plus-Base64 form that
 * PrivalioController takes and returns. The static constructor runs once per test process,
 * preserves the configuration system and starts the single SEFAZ stub. NFe and NovoCNPJ draw from
 * one counter, so note numbers and CNPJs never repeat within a run.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using SefazStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AcessoNFeSignApp.Tests
{
    /// <summary>
    /// Dados e rotinas comuns aos testes: o certificado do substituto do token A3 e a SEFAZ de teste.
    /// </summary>
    static class Apoio
    {
        public const string Subject = "CN=EMPRESA TESTE LTDA:12345678000195, O=ICP-Brasil, C=BR";
        public const string CNPJ = "12345678000195";
        public const string UrlSefaz = "http://localhost:18095/ws";

        public static readonly Sefaz Sefaz = new Sefaz();
        /// <summary>
        /// The seed differs from run to run and is at most 99,999,000, which still fits in nine
        /// digits. Example: ticks ending in 12345 give 12,345,000, so the first note number is
        /// 012345001.
        /// </summary>
        static int UltimaNota = (int)(DateTime.Now.Ticks % 100000) * 1000;

        static Apoio()
        {
            // Sob o Mono, fora do domínio padrão (o dos testes), o primeiro cliente SOAP faz o System.Web
            // trocar o sistema de configuração por um que não lê o .config dos testes: o original é reposto.
            var campo = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            // This is read before the SOAP client is created, so the value put back is the one in
            // place before the swap.
            var original = campo.GetValue(null);
            new ErpConsumoRFB.NfeStatusServico();
            campo.SetValue(null, original);

            // The stub listens on this prefix, and UrlSefaz addresses its /ws path.
            Sefaz.Iniciar("http://localhost:18095/");
        }

        public static string Raiz()
        {
            var pasta = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(pasta, "AcessoNFeSignApp.sln"))) pasta = Path.GetDirectoryName(pasta.TrimEnd('/'));
            return pasta;
        }

        /// <summary>
        /// NF-e mínima, não assinada, com um número novo a cada chamada.
        /// </summary>
        public static string NFe(string CNPJDestinatario, string cUF = "29")
        {
            string numero = (++UltimaNota).ToString("D9");
            // The key is 2+4+14+5+9+1+8+1 = 44 digits, the length Chave cuts back out.
            string chave = cUF + "2612" + CNPJ + "55001" + numero + "1" + "00000001" + "0";
            return "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe" + chave + "\" versao=\"3.10\">" +
                "<ide><cUF>" + cUF + "</cUF><nNF>" + numero.TrimStart('0') + "</nNF><dhEmi>" + Agora() + "</dhEmi><tpNF>1</tpNF><tpAmb>2</tpAmb></ide>" +
                "<emit><CNPJ>" + CNPJ + "</CNPJ><xNome>EMPRESA TESTE LTDA</xNome></emit>" +
                "<dest><CNPJ>" + CNPJDestinatario + "</CNPJ><xNome>CLIENTE TESTE</xNome></dest>" +
                "<total><ICMSTot><vNF>150.00</vNF></ICMSTot></total></infNFe></NFe>";
        }

        public static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }

        public static string NovoCNPJ()
        {
            return (++UltimaNota).ToString("D14");
        }

        public static string EnviNFe(string NFe)
        {
            return Zip("<enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"3.10\"><idLote>1</idLote><indSinc>0</indSinc>" + NFe + "</enviNFe>");
        }

        public static string Chave(string NFe)
        {
            // Skips the 7 characters of Id="NFe to land on the first digit of the key.
            int inicio = NFe.IndexOf("Id=\"NFe") + 7;
            return NFe.Substring(inicio, 44);
        }

        public static string Zip(string XML)
        {
            var saida = new MemoryStream();
            using (var gzip = new GZipStream(saida, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(XML);
                gzip.Write(bytes, 0, bytes.Length);
            }
            // ToArray runs only after the using block, because the gzip trailer is written when
            // the GZipStream is disposed; MemoryStream.ToArray still works on the closed stream.
            return Convert.ToBase64String(saida.ToArray());
        }

        public static string Unzip(string DocZip)
        {
            var saida = new MemoryStream();
            // Input that is not Base64 throws FormatException here.
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(DocZip)), CompressionMode.Decompress))
            {
                gzip.CopyTo(saida);
            }
            return Encoding.UTF8.GetString(saida.ToArray());
        }
    }
}
