// Substituto da SEFAZ e do servidor de suporte, para uso local e testes: não é a SEFAZ.
// Um HttpListener que responde às requisições SOAP 1.2 dos clientes ErpConsumoRFB
// (status, autorização, recibo, inutilização, eventos e distribuição de DF-e),
// com o estado em memória, e recebe os relatórios de erro (campo "stack") do SendException.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace SefazStub
{
    public class Sefaz
    {
        const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
        const string AssinaturaInvalida = "<cStat>297</cStat><xMotivo>Rejeicao: Assinatura difere do calculado</xMotivo>";

        HttpListener Listener = new HttpListener();
        long UltimoNumero = 0;
        Dictionary<string, string> Lotes = new Dictionary<string, string>();
        Dictionary<string, string> Processos = new Dictionary<string, string>();
        Dictionary<string, string> Destinatarios = new Dictionary<string, string>();
        HashSet<string> Eventos = new HashSet<string>();
        Dictionary<string, List<string[]>> Documentos = new Dictionary<string, List<string[]>>();

        /// <summary>
        /// Relatórios de erro recebidos, já descompactados.
        /// </summary>
        public List<string> Relatorios = new List<string>();

        public static void Main(string[] args)
        {
            var sefaz = new Sefaz();
            sefaz.Iniciar(args.Length > 0 ? args[0] : "http://localhost:8095/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar(string Prefixo)
        {
            // The stub listens on whatever prefix it is given, plain HTTP by default, and never
            // asks for a client certificate, whereas the real SEFAZ services use HTTPS with client
            // certificate authentication.
            Listener.Prefixes.Add(Prefixo);
            Listener.Start();
            Console.WriteLine("SEFAZ de teste em " + Prefixo);
            var thread = new Thread(() =>
            {
                while (true)
                {
                    var contexto = Listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Atender(contexto));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        void Atender(HttpListenerContext Contexto)
        {
            string resposta;
            try
            {
                string corpo = new StreamReader(Contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string tipo = Contexto.Request.ContentType ?? string.Empty;
                if (tipo.StartsWith("application/x-www-form-urlencoded"))
                {
                    resposta = ReceberRelatorio(corpo);
                    Contexto.Response.ContentType = "text/plain";
                }
                else
                {
                    resposta = ResponderSoap(corpo, tipo);
                    Contexto.Response.ContentType = "application/soap+xml; charset=utf-8";
                }
            }
            catch (Exception ex)
            {
                Contexto.Response.StatusCode = 500;
                resposta = ex.ToString();
            }

            var bytes = Encoding.UTF8.GetBytes(resposta);
            Contexto.Response.ContentLength64 = bytes.Length;
            Contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            Contexto.Response.Close();
        }

        string ReceberRelatorio(string Corpo)
        {
            foreach (var campo in Corpo.Split('&'))
            {
                if (!campo.StartsWith("stack=")) continue;
                var zip = Convert.FromBase64String(Uri.UnescapeDataString(campo.Substring(6).Replace('+', ' ')));
                var saida = new MemoryStream();
                using (var gzip = new GZipStream(new MemoryStream(zip), CompressionMode.Decompress))
                {
                    gzip.CopyTo(saida);
                }
                string xml = Encoding.UTF8.GetString(saida.ToArray());
                Console.WriteLine(xml);
                lock (Relatorios) Relatorios.Add(xml);
            }
            return "OK";
        }

        string ResponderSoap(string Corpo, string Tipo)
        {
            var envelope = new XmlDocument();
            envelope.PreserveWhitespace = true;
            envelope.LoadXml(Corpo);

            var operacao = PrimeiroFilho(envelope.GetElementsByTagName("Body", "http://www.w3.org/2003/05/soap-envelope")[0]);
            var dados = operacao.LocalName == "nfeDadosMsg" ? operacao : PrimeiroFilho(operacao);
            string resultado;
            lock (this) resultado = Processar(PrimeiroFilho(dados));

            // Bare: o metodo vem da action; Wrapped: do elemento da operacao
            string conteudo;
            if (operacao == dados)
            {
                string acao = Tipo.Substring(Tipo.IndexOf("action=") + 7).Trim('"', ' ');
                string metodo = acao.Substring(acao.LastIndexOf('/') + 1);
                conteudo = "<" + metodo + "Result xmlns=\"" + operacao.NamespaceURI + "\">" + resultado + "</" + metodo + "Result>";
            }
            else
            {
                string metodo = operacao.LocalName;
                conteudo = "<" + metodo + "Response xmlns=\"" + operacao.NamespaceURI + "\"><" + metodo + "Result>" + resultado + "</" + metodo + "Result></" + metodo + "Response>";
            }

            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>" + conteudo + "</soap12:Body></soap12:Envelope>";
        }

        string Processar(XmlElement Msg)
        {
            string inicio = " xmlns=\"" + NsNFe + "\" versao=\"" + Msg.GetAttribute("versao") + "\"><tpAmb>" + Valor(Msg, "tpAmb") + "</tpAmb><verAplic>SEFAZ-TESTE</verAplic>";
            switch (Msg.LocalName)
            {
                case "consStatServ":
                    // This stub always reports the service as running (107); the real status
                    // service can also answer that the service is stopped.
                    return "<retConsStatServ" + inicio + "<cStat>107</cStat><xMotivo>Servico em Operacao</xMotivo><cUF>" + Valor(Msg, "cUF") + "</cUF><dhRecbto>" + Agora() + "</dhRecbto></retConsStatServ>";

                case "enviNFe":
                    string protocolos = string.Empty;
                    // Here each NF-e gets only a signature check. The real SEFAZ also validates
                    // the schema and its business rules, including rejecting a key that is already
                    // authorized, and none of that happens in this stub.
                    foreach (XmlElement nfe in Msg.GetElementsByTagName("NFe", NsNFe))
                    {
                        protocolos += Autorizar(nfe);
                    }
                    // The batch is processed before the receipt is returned, so a later receipt
                    // query always finds a finished lot. The real SEFAZ may instead answer that
                    // the lot is still being processed.
                    string recibo = Numero();
                    Lotes[recibo] = protocolos;
                    return "<retEnviNFe" + inicio + "<cStat>103</cStat><xMotivo>Lote recebido com sucesso</xMotivo><cUF>" + Valor(Msg, "cUF") + "</cUF><dhRecbto>" + Agora() +
                        "</dhRecbto><infRec><nRec>" + recibo + "</nRec><tMed>1</tMed></infRec></retEnviNFe>";

                case "consReciNFe":
                    string lote;
                    bool localizado = Lotes.TryGetValue(Valor(Msg, "nRec"), out lote);
                    return "<retConsReciNFe" + inicio + "<nRec>" + Valor(Msg, "nRec") + "</nRec>" + (localizado ? "<cStat>104</cStat><xMotivo>Lote processado</xMotivo>" : "<cStat>106</cStat><xMotivo>Lote nao localizado</xMotivo>") +
                        "<dhRecbto>" + Agora() + "</dhRecbto>" + lote + "</retConsReciNFe>";

                case "inutNFe":
                    bool valida = AssinaturaValida(Msg, "infInut");
                    string campos = string.Empty;
                    foreach (var tag in new string[] { "cUF", "ano", "CNPJ", "mod", "serie", "nNFIni", "nNFFin" })
                    {
                        campos += "<" + tag + ">" + Valor(Msg, tag) + "</" + tag + ">";
                    }
                    return "<retInutNFe xmlns=\"" + NsNFe + "\" versao=\"" + Msg.GetAttribute("versao") + "\"><infInut><tpAmb>" + Valor(Msg, "tpAmb") + "</tpAmb><verAplic>SEFAZ-TESTE</verAplic>" +
                        (valida ? "<cStat>102</cStat><xMotivo>Inutilizacao de numero homologado</xMotivo>" : AssinaturaInvalida) +
                        campos + "<dhRecbto>" + Agora() + "</dhRecbto>" + (valida ? "<nProt>" + Numero() + "</nProt>" : string.Empty) + "</infInut></retInutNFe>";

                case "envEvento":
                    string retornos = string.Empty;
                    foreach (XmlElement evento in Msg.GetElementsByTagName("evento", NsNFe))
                    {
                        retornos += RegistrarEvento(evento);
                    }
                    return "<retEnvEvento" + inicio + "<idLote>" + Valor(Msg, "idLote") + "</idLote><cOrgao>" + Valor(Msg, "cOrgao") + "</cOrgao><cStat>128</cStat><xMotivo>Lote de Evento Processado</xMotivo>" + retornos + "</retEnvEvento>";

                case "distDFeInt":
                    return Distribuir(Msg, inicio);
            }
            throw new InvalidOperationException("Mensagem desconhecida: " + Msg.LocalName);
        }

        string Autorizar(XmlElement NFe)
        {
            bool valida = AssinaturaValida(NFe, "infNFe");
            string chave = ((XmlElement)NFe.GetElementsByTagName("infNFe")[0]).GetAttribute("Id").Substring(3);
            string recebimento = Agora();
            string protocolo = valida ? Numero() : string.Empty;
            string protNFe = "<protNFe versao=\"3.10\"><infProt><tpAmb>" + Valor(NFe, "tpAmb") + "</tpAmb><verAplic>SEFAZ-TESTE</verAplic><chNFe>" + chave + "</chNFe><dhRecbto>" + recebimento + "</dhRecbto>" +
                (valida ? "<nProt>" + protocolo + "</nProt><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo>" : AssinaturaInvalida) + "</infProt></protNFe>";

            if (valida)
            {
                string destinatario = Valor(NFe, "dest", "CNPJ");
                Processos[chave] = "<nfeProc xmlns=\"" + NsNFe + "\" versao=\"3.10\">" + NFe.OuterXml + protNFe + "</nfeProc>";
                Destinatarios[chave] = destinatario;
                Guardar(destinatario, "resNFe_v1.00.xsd", "<resNFe xmlns=\"" + NsNFe + "\" versao=\"1.00\"><chNFe>" + chave + "</chNFe><CNPJ>" + Valor(NFe, "emit", "CNPJ") + "</CNPJ><xNome>" + Valor(NFe, "emit", "xNome") +
                    "</xNome><dhEmi>" + Valor(NFe, "dhEmi") + "</dhEmi><tpNF>" + Valor(NFe, "tpNF") + "</tpNF><vNF>" + Valor(NFe, "vNF") + "</vNF><dhRecbto>" + recebimento + "</dhRecbto><nProt>" + protocolo +
                    "</nProt><cSitNFe>1</cSitNFe></resNFe>");
            }
            return protNFe;
        }

        string RegistrarEvento(XmlElement Evento)
        {
            string chave = Valor(Evento, "chNFe");
            string tipo = Valor(Evento, "tpEvento");
            string sequencia = Valor(Evento, "nSeqEvento");
            string situacao;
            string protocolo = string.Empty;

            if (!AssinaturaValida(Evento, "infEvento"))
                situacao = AssinaturaInvalida;
            else if (!Processos.ContainsKey(chave))
                situacao = "<cStat>217</cStat><xMotivo>Rejeicao: NF-e nao consta na base de dados da SEFAZ</xMotivo>";
            else if (!Eventos.Add(chave + "|" + tipo + "|" + sequencia))
                situacao = "<cStat>573</cStat><xMotivo>Rejeicao: Duplicidade de evento</xMotivo>";
            else
            {
                situacao = "<cStat>135</cStat><xMotivo>Evento registrado e vinculado a NF-e</xMotivo>";
                protocolo = "<nProt>" + Numero() + "</nProt>";
                string autor = Valor(Evento, "CNPJ");
                if ((tipo == "210200" || tipo == "210210") && Destinatarios[chave] == autor)
                    Guardar(autor, "procNFe_v3.10.xsd", Processos[chave]);
            }

            return "<retEvento versao=\"1.00\"><infEvento><tpAmb>" + Valor(Evento, "tpAmb") + "</tpAmb><verAplic>SEFAZ-TESTE</verAplic><cOrgao>" + Valor(Evento, "cOrgao") + "</cOrgao>" + situacao +
                "<chNFe>" + chave + "</chNFe><tpEvento>" + tipo + "</tpEvento><nSeqEvento>" + sequencia + "</nSeqEvento><dhRegEvento>" + Agora() + "</dhRegEvento>" + protocolo + "</infEvento></retEvento>";
        }

        string Distribuir(XmlElement Msg, string Inicio)
        {
            string cnpj = Valor(Msg, "CNPJ");
            List<string[]> documentos;
            if (!Documentos.TryGetValue(cnpj, out documentos)) documentos = new List<string[]>();

            string lote = string.Empty;
            long ultimo = documentos.Count;
            if (Msg.GetElementsByTagName("consChNFe").Count > 0)
            {
                string chave = Valor(Msg, "chNFe");
                string destinatario;
                if (Destinatarios.TryGetValue(chave, out destinatario) && destinatario == cnpj)
                    lote = DocZip(documentos.FindIndex(d => d[1] == Processos[chave]) + 1, "procNFe_v3.10.xsd", Processos[chave]);
            }
            else
            {
                long pedido = long.Parse(Valor(Msg, "ultNSU"));
                ultimo = pedido;
                while (ultimo < documentos.Count && ultimo < pedido + 50)
                {
                    lote += DocZip(ultimo + 1, documentos[(int)ultimo][0], documentos[(int)ultimo][1]);
                    ultimo++;
                }
            }

            return "<retDistDFeInt" + Inicio + (lote.Length > 0 ? "<cStat>138</cStat><xMotivo>Documento localizado</xMotivo>" : "<cStat>137</cStat><xMotivo>Nenhum documento localizado</xMotivo>") +
                "<dhResp>" + Agora() + "</dhResp><ultNSU>" + ultimo.ToString("D15") + "</ultNSU><maxNSU>" + documentos.Count.ToString("D15") + "</maxNSU>" +
                (lote.Length > 0 ? "<loteDistDFeInt>" + lote + "</loteDistDFeInt>" : string.Empty) + "</retDistDFeInt>";
        }

        void Guardar(string CNPJ, string Schema, string XML)
        {
            if (!Documentos.ContainsKey(CNPJ)) Documentos[CNPJ] = new List<string[]>();
            Documentos[CNPJ].Add(new string[] { Schema, XML });
        }

        static string DocZip(long NSU, string Schema, string XML)
        {
            var saida = new MemoryStream();
            using (var gzip = new GZipStream(saida, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(XML);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return "<docZip NSU=\"" + NSU.ToString("D15") + "\" schema=\"" + Schema + "\">" + Convert.ToBase64String(saida.ToArray()) + "</docZip>";
        }

        /// <summary>
        /// Confere a assinatura do elemento pelo certificado do seu KeyInfo e que ela cobre a tag de referência.
        /// </summary>
        static bool AssinaturaValida(XmlElement Elemento, string TagReferencia)
        {
            var doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(Elemento.OuterXml);

            var assinatura = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            var referencia = (XmlElement)doc.GetElementsByTagName(TagReferencia)[0];
            if (assinatura.Count == 0 || referencia == null) return false;

            // This checks only the signature, using the key from KeyInfo, and the first Reference
            // URI. Unlike the real SEFAZ, it does not check the certificate chain or whether the
            // certificate belongs to the issuer's CNPJ.
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)assinatura[0]);
            try
            {
                return ((Reference)signedXml.SignedInfo.References[0]).Uri == "#" + referencia.GetAttribute("Id") && signedXml.CheckSignature();
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        static XmlElement PrimeiroFilho(XmlNode No)
        {
            foreach (XmlNode filho in No.ChildNodes)
            {
                if (filho is XmlElement) return (XmlElement)filho;
            }
            return null;
        }

        static string Valor(XmlElement Elemento, params string[] Tags)
        {
            foreach (var tag in Tags)
            {
                Elemento = Elemento == null ? null : (XmlElement)Elemento.GetElementsByTagName(tag)[0];
            }
            return Elemento == null ? string.Empty : Elemento.InnerText;
        }

        string Numero()
        {
            UltimoNumero++;
            return DateTime.Now.ToString("yy") + UltimoNumero.ToString("D13");
        }

        static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }
    }
}
