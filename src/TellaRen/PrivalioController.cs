/*
 * Builds XML request messages in the portalfiscal.inf.br/nfe namespace, signs some of them with a
 * certificate from the current user's store, sends them through ErpConsumoRFB client objects, and
 * returns the response's cStat and xMotivo in small result structs. The endpoints that call a
 * service first look up a certificate the same way: certificates in the CurrentUser My store that
 * are valid now, then the one whose subject distinguished name matches the caller's string.
 * Payloads that cross the API boundary are UTF-8 XML, gzip-compressed and Base64-encoded, through
 * ZipXmlNFe and UnzipXmlNFe. Exceptions are caught and handed to the shared SendException field,
 * so callers receive the default-filled struct rather than an error. Before each call a
 * process-wide ServicePointManager callback is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web.Http;
using System.Xml;
using SelnoRix;

namespace TellaRen
{
    public class PrivalioController : ApiController
    {     
	    /// <summary>
	    /// Shared by every method of one controller instance; each catch block passes its exception
	    /// here instead of rethrowing it.
	    /// </summary>
	    SendException SendException = new SendException();				

		#region "Reinicio"
				
		/// <summary>
		/// Result of ServiceStatus: cStat and xMotivo copied from the first retConsStatServ element
		/// of the response. cStat stays 0 when no call was made or a non-network error occurred,
		/// and becomes -1 on a WebException.
		/// </summary>
		public struct StatusServicoNFe
        {
            public int cStat;
            public string xMotivo;
        }
		
		#endregion
		
		#region "Listar Certificados"
		
        /// <summary>
        /// Always returns true, so any answer at all tells the caller the endpoint is reachable.
        /// </summary>
        [HttpGet]
        public bool ServiceActive()
        {
			return true;
		}
		
        /// <summary>
        /// Calls the Windows Forms Application.Restart on the hosting process and then returns
        /// true.
        /// </summary>
        [HttpGet]
        public bool RestartApp()
        {
			System.Windows.Forms.Application.Restart();
			
			return true;
		}

		/// <summary>
        /// Método responsável por listar os certificados digitas instalados na maquina com base o CNPJ.
        /// </summary>
        /// <param name="CNPJ">CNPJ do certificado a ocorrer a pesquisa.</param>
        [HttpGet]
        public List<string> ListLocalCertificates(string CNPJ)
        {
            // Collects the Subject strings of usable certificates: valid now, with a private key
            // that can be read, and carrying an extension line that yields an identifier matching
            // the CNPJ or a non-numeric one. An exception anywhere stops the scan, and the
            // certificates added so far are still returned.
            var retorno = new List<string>();
			
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // OpenExistingOnly opens the store without creating it; if it does not exist, Open
                // throws and the method returns an empty list.
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection collection = store.Certificates;

                if (collection.Count > 0)
                {
                    // FindByTimeValid with validOnly set to true keeps only certificates whose
                    // validity period covers the current local time and that also pass the
                    // framework's validity check.
                    collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                    if (collection.Count > 0)
                    {
                        var enumerator = collection.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            X509Certificate2 x509 = enumerator.Current;
                            if (x509.HasPrivateKey)
                            {
                                // Only a CryptographicException thrown while reading the key's
                                // KeyExchangeAlgorithm marks this certificate as skipped. Any
                                // other exception from that read escapes to the outer catch and
                                // ends the whole scan.
                                bool hasCSP = true;
                                try
                                {
                                    var algoritmo = x509.PrivateKey.KeyExchangeAlgorithm;
                                    if (algoritmo.Length > 0)
                                    {
                                        hasCSP = true;
                                    }
                                }
                                catch (CryptographicException)
                                {
                                    hasCSP = false;
                                }

                                if (hasCSP == true)
                                {
                                    String Id = String.Empty;
                                    // Each extension is rendered in multi-line text form, and its
                                    // lines are searched for one that begins with the string
                                    // 2.16.76.1.3.3; the first such line found in any extension
                                    // supplies Id.
                                    X509ExtensionEnumerator iext = x509.Extensions.GetEnumerator();
                                    while (iext.MoveNext())
                                    {
                                        X509Extension xExt = iext.Current;
                                        string m = xExt.Format(true);
                                        var strLines = m.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                                        for (int lineIndex = 0; lineIndex < strLines.Length; lineIndex++)
                                        {
                                            if (!strLines[lineIndex].Trim().StartsWith("2.16.76.1.3.3")) continue;
                                            // Takes the text after the first '=', splits it on
                                            // single spaces, ignores tokens 0 and 1, and parses
                                            // tokens 2 through 15 as hexadecimal bytes. For tokens
                                            // "t0 t1 h0 h1 ... h13", h0..h13 become the 14 bytes
                                            // decoded as UTF-8. Fewer than 16 tokens, or a token
                                            // that is not hex, throws and ends the scan.
                                            string hexCode = strLines[lineIndex].Substring(strLines[lineIndex].IndexOf('=') + 1);
                                            var nums = hexCode.Split(new char[] { ' ' });
                                            var bytes = new byte[14];
                                            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(nums[i + 2], 16);
                                            Id = Encoding.UTF8.GetString(bytes);
                                            break;
                                        }

                                        // Once an Id is found, the remaining extensions are not
                                        // examined.
                                        if (!string.IsNullOrEmpty(Id))
                                        {
                                            break;
                                        }
                                    }

                                    // Certificates whose extensions contain no matching line keep
                                    // Id empty and are never added.
                                    if (Id != string.Empty)
                                    {
                                        long iID;
                                        // A numeric Id must share its first 8 characters with the
                                        // first 8 characters of CNPJ. A non-numeric Id is accepted
                                        // without comparing anything. A CNPJ shorter than 8
                                        // characters makes Substring throw, which ends the scan.
                                        bool isNumerico = long.TryParse(Id, out iID);
                                        if (isNumerico)
                                        {
                                            if (Id.Substring(0, 8) == CNPJ.Substring(0, 8))
                                            {
                                                retorno.Add(x509.Subject);
                                            }
                                        }
                                        else
                                        {
                                            retorno.Add(x509.Subject);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The list is not cleared here, so a failure partway through still returns the
                // subjects gathered before it.
                SendException.SendStackTrace(ex);
            }
			
            return retorno;
        }
		
		/// <summary>
        /// Método responsável por retornar o único certificado digital instalado na maquina com base o CNPJ.
        /// </summary>
        /// <param name="CNPJ">CNPJ do certificado a ocorrer a pesquisa.</param>
        [HttpGet]
        public string GetOnlyCertificate(string CNPJ)
        {
            // Runs the same filtering as ListLocalCertificates into a local list; only the final
            // selection differs.
            var retorno = new List<string>();
			
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection collection = store.Certificates;

                if (collection.Count > 0)
                {
                    collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                    if (collection.Count > 0)
                    {
                        var enumerator = collection.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            X509Certificate2 x509 = enumerator.Current;
                            if (x509.HasPrivateKey)
                            {
                                bool hasCSP = true;
                                try
                                {
                                    var algoritmo = x509.PrivateKey.KeyExchangeAlgorithm;
                                    if (algoritmo.Length > 0)
                                    {
                                        hasCSP = true;
                                    }
                                }
                                catch (CryptographicException)
                                {
                                    hasCSP = false;
                                }

                                if (hasCSP == true)
                                {
                                    String Id = String.Empty;
                                    X509ExtensionEnumerator iext = x509.Extensions.GetEnumerator();
                                    while (iext.MoveNext())
                                    {
                                        X509Extension xExt = iext.Current;
                                        string m = xExt.Format(true);
                                        var strLines = m.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                                        for (int lineIndex = 0; lineIndex < strLines.Length; lineIndex++)
                                        {
                                            if (!strLines[lineIndex].Trim().StartsWith("2.16.76.1.3.3")) continue;
                                            string hexCode = strLines[lineIndex].Substring(strLines[lineIndex].IndexOf('=') + 1);
                                            var nums = hexCode.Split(new char[] { ' ' });
                                            var bytes = new byte[14];
                                            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(nums[i + 2], 16);
                                            Id = Encoding.UTF8.GetString(bytes);
                                            break;
                                        }

                                        if (!string.IsNullOrEmpty(Id))
                                        {
                                            break;
                                        }
                                    }

                                    if (Id != string.Empty)
                                    {
                                        long iID;
                                        bool isNumerico = long.TryParse(Id, out iID);
                                        if (isNumerico)
                                        {
                                            if (Id.Substring(0, 8) == CNPJ.Substring(0, 8))
                                            {
                                                retorno.Add(x509.Subject);
                                            }
                                        }
                                        else
                                        {
                                            retorno.Add(x509.Subject);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SendException.SendStackTrace(ex);
            }
			
			// Returns a subject only when exactly one certificate qualified. Zero matches, or two
			// or more (for example, an old and a renewed certificate that are both valid now),
			// give an empty string.
			if (retorno.Count != 1)
				return string.Empty;
			else
				return retorno[0];
        }
		
		#endregion
		
		#region "Status do Serviço"
		
		[HttpGet]
        public StatusServicoNFe ServiceStatus(int Ambiente, int cUF, string Versao, string SubjectCertificado, string UrlServico)
        {
            // With these defaults, the caller sees cStat 0 with an empty message when no
            // certificate matched and no exception occurred.
            var retorno = new StatusServicoNFe();
            retorno.cStat = 0;
            retorno.xMotivo = string.Empty;

            try
            {
                //Variaveis
                var XMLconsStatServ = new XmlDocument();
                X509Certificate2 x509 = null;
				
                XMLconsStatServ.PreserveWhitespace = true;
				// Versao, Ambiente and cUF are placed into the request text as given, without
				// escaping; PreserveWhitespace keeps the document exactly as written.
				XMLconsStatServ.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
				"<consStatServ xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + Versao + "\"><tpAmb>" + Ambiente.ToString() + "</tpAmb><cUF>" + cUF.ToString() + "</cUF><xServ>STATUS</xServ></consStatServ>");

                // "MY" names the same personal store that the other methods open through
                // StoreName.My.
                X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection collection = store.Certificates;


                if (collection.Count > 0)
                {
                    collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                    if (collection.Count > 0)
                    {
                        // Indexing [0] on an empty result throws. That is not a WebException, so
                        // it is reported and cStat stays 0.
                        x509 = collection.Find(X509FindType.FindBySubjectDistinguishedName, SubjectCertificado, true)[0];
                    }
                }

                if (x509 != null)
                {
					// Replaces the callback for every HTTPS request in the process. A server
					// certificate is accepted only when there are no SSL policy errors. The same
					// assignment is repeated before each outgoing call in this class.
					ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
					{
						return sslerror == SslPolicyErrors.None;
					};
						
                    // cUF 29 and cUF 41 each use their own client class and operation name; every
                    // other value goes to NfeStatusServico2 in the final branch.
                    if (cUF == 29)
                    {
                        var cabec = new ErpConsumoRFB.NfeStatusServico.nfeCabecMsg();
                        cabec.cUF = cUF.ToString();
                        cabec.versaoDados = Versao;

                        var Ws = new ErpConsumoRFB.NfeStatusServico();
                        Ws.Url = UrlServico;
                        Ws.nfeCabecMsgValue = cabec;
                        Ws.ClientCertificates.Add(x509);

                        // The response document replaces the request inside the same XmlDocument,
                        // so the lines that follow read the server's answer.
                        XMLconsStatServ.LoadXml(Ws.nfeStatusServicoNF(XMLconsStatServ).OuterXml);
                    }
                    else if (cUF == 41)
                    {
                        var cabec = new ErpConsumoRFB.NfeStatusServico3.nfeCabecMsg();
                        cabec.cUF = cUF.ToString();
                        cabec.versaoDados = Versao;
                        var Ws = new ErpConsumoRFB.NfeStatusServico3();
                        Ws.Url = UrlServico;
                        Ws.nfeCabecMsgValue = cabec;
                        Ws.ClientCertificates.Add(x509);

                        XMLconsStatServ.LoadXml(Ws.nfeStatusServicoNF(XMLconsStatServ).OuterXml);
                    }
                    else
                    {
						var cabec = new ErpConsumoRFB.NfeStatusServico2.nfeCabecMsg();
						cabec.cUF = cUF.ToString();
						cabec.versaoDados = Versao;

						var Ws = new ErpConsumoRFB.NfeStatusServico2();
						Ws.Url = UrlServico;
						Ws.nfeCabecMsgValue = cabec;
						Ws.ClientCertificates.Add(x509);
						// A 60000 ms (60 s) timeout is set only in this default branch; the other
						// two branches keep whatever default their client classes have.
						Ws.Timeout = 60000;

						XMLconsStatServ.LoadXml(Ws.nfeStatusServicoNF2(XMLconsStatServ).OuterXml);
                    }
					
					// Both values come from the first retConsStatServ element. If that element or
					// either child is missing, a NullReferenceException is thrown and reported,
					// and cStat stays 0.
					retorno.cStat = Convert.ToInt32(XMLconsStatServ.GetElementsByTagName("retConsStatServ")[0]["cStat"].InnerText);
					retorno.xMotivo = XMLconsStatServ.GetElementsByTagName("retConsStatServ")[0]["xMotivo"].InnerText;
                }
            }
            catch (Exception ex)
			{
				// Network failures are turned into cStat -1 and are not reported, so callers can
				// tell "service unreachable" apart from other failures, which leave 0.
				if (ex is System.Net.WebException)
					retorno.cStat = -1;
				else
					SendException.SendStackTrace(ex);
            }

            return retorno;
        }
		
		#endregion
		
		#region "Consulta NFe Destinada"
		
		/// <summary>
		/// Result of ConsultarNFesDestinadas. Each XMLs entry is a 9-slot array: 0 key, 1 issuer
		/// CNPJ, 2 issuer name, 3 dhRecbto, 4 vNF, 5 nProt, 6 NSU, 7 manifest code as text, 8 the
		/// Base64 gzip docZip, or empty until downloaded.
		/// </summary>
		public struct ConsultaNFeDestinada
		{
			public int Status;
			public string Motivo;
			public int TotalProcessadas;
			public List<string[]> XMLs;
			public int UltimoNSUConsultado;
			public int NsuMaximo;
		}
		
		/// <summary>
        /// Consulta NFe Destinada.
        /// </summary>
        [HttpGet]
        public ConsultaNFeDestinada ConsultarNFesDestinadas(int Ambiente, int cUF, string CNPJ, string UltimoNSU, string UrlServico, string UrlManifesto, 
		string VersaoManifesto, string DataEvento, string Subject)
        {
            // UltimoNSUConsultado starts at -1 and NsuMaximo at 0, so the loop condition -1 < 0
            // holds and at least one request is always made once a certificate is found.
            var retorno = new ConsultaNFeDestinada();
            retorno.Status = 0;
            retorno.Motivo = string.Empty;
            retorno.TotalProcessadas = 0;
            retorno.XMLs = new List<string[]>();
            retorno.UltimoNSUConsultado = -1;
            retorno.NsuMaximo = 0;
			
			try
            {
				var x509 = default(X509Certificate2);
				var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.OpenExistingOnly);
				var collection = store.Certificates;
				
				if (collection.Count > 0)
				{
					collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
					if (collection.Count > 0)
					{
						x509 = collection.Find(X509FindType.FindBySubjectDistinguishedName, Subject, true)[0];
					}
				}
				
				if (x509 != null)
				{
					// Each pass asks for documents after UltimoNSUConsultado, then takes ultNSU
					// and maxNSU from the response. Example: with UltimoNSU "150", the first
					// request uses 150. A reply of ultNSU 200 and maxNSU 350 leads to a second
					// request from 200, and a reply of 350/350 ends the loop. The loop also exits
					// through the 100-document limit or an exception.
					while (retorno.UltimoNSUConsultado < retorno.NsuMaximo)
					{
						// On the first pass this turns the starting -1 into 0, which is what a
						// caller passing UltimoNSU "0" ends up requesting.
						if (retorno.UltimoNSUConsultado < 0) retorno.UltimoNSUConsultado = 0;
						
						// The caller's starting NSU is used only once; setting UltimoNSU to "0"
						// afterwards lets later passes continue from the ultNSU the server
						// returned. A non-numeric UltimoNSU throws on the first pass.
						if (Convert.ToInt32(UltimoNSU) > 0)
						{
							retorno.UltimoNSUConsultado = Convert.ToInt32(UltimoNSU);
							UltimoNSU = "0";
						}
						
						var XMLdistDFeInt = new XmlDocument();
						XMLdistDFeInt.PreserveWhitespace = true;
						XMLdistDFeInt.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
						"<distDFeInt xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\">" +
						"<tpAmb>" + Ambiente.ToString() + "</tpAmb>" +
						"<cUFAutor>" + cUF.ToString() + "</cUFAutor>" +
						"<CNPJ>" + CNPJ + "</CNPJ>" +
						"<distNSU>" +
						"<ultNSU>" + retorno.UltimoNSUConsultado.ToString("D15") + "</ultNSU>" +
						"</distNSU>" +
						"</distDFeInt>");
						
						ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
						{
							return sslerror == SslPolicyErrors.None;
						};
						
						var Ws = new ErpConsumoRFB.NFeDistribuicaoDFe();
						Ws.Url = UrlServico;
						Ws.ClientCertificates.Add(x509);

                        XMLdistDFeInt.LoadXml(Ws.nfeDistDFeInteresse(XMLdistDFeInt).OuterXml);
						if (XMLdistDFeInt.GetElementsByTagName("retDistDFeInt").Count > 0)
						{
							if (XMLdistDFeInt.GetElementsByTagName("retDistDFeInt")[0]["cStat"] != null)
							{
								retorno.Status = Convert.ToInt32(XMLdistDFeInt.GetElementsByTagName("retDistDFeInt")[0]["cStat"].InnerText);
								retorno.Motivo = XMLdistDFeInt.GetElementsByTagName("retDistDFeInt")[0]["xMotivo"].InnerText;
							
								retorno.UltimoNSUConsultado = Convert.ToInt32(XMLdistDFeInt.GetElementsByTagName("retDistDFeInt")[0]["ultNSU"].InnerText);
								retorno.NsuMaximo = Convert.ToInt32(XMLdistDFeInt.GetElementsByTagName("retDistDFeInt")[0]["maxNSU"].InnerText);
								// The documents are unpacked only when cStat is 138. With any
								// other status only the NSU counters are updated.
								if (retorno.Status == 138)
								{
									for (int i = 0; i <= XMLdistDFeInt.GetElementsByTagName("docZip").Count - 1; i++)
									{
										// Each docZip is Base64 gzip text. Unzipping can yield
										// null or an empty document, and the later element lookups
										// then throw, which ends the whole query through the outer
										// catch.
										var XMLNFe = UnzipXmlNFe(XMLdistDFeInt.GetElementsByTagName("docZip")[i].InnerText);
										int iStatus = 0;
										string[] vNFe = new string[9] { "", "", "", "", "", "", "", "", "" };
										int iPosVetor = 0;

										// Only these two schema attribute values are handled;
										// docZip entries with any other schema are skipped without
										// being counted.
										switch (XMLdistDFeInt.GetElementsByTagName("docZip")[i].Attributes["schema"].Value)
										{
											case "procNFe_v3.10.xsd":
												// A document with no dest/CNPJ is treated as having
												// an empty recipient, so it is kept only if CNPJ
												// itself is empty.
												var CNPJDest = string.Empty;
                                                try
                                                {
													CNPJDest = XMLNFe.GetElementsByTagName("dest")[0]["CNPJ"].InnerText;
												}
												catch (Exception)
												{
													CNPJDest = string.Empty;
                                                }

												if (CNPJDest == CNPJ)
												{
													// Only full documents whose first infProt has cStat
													// "100" are recorded.
													if (XMLNFe.GetElementsByTagName("infProt")[0]["cStat"].InnerText == "100")
													{
														// When the key is already listed, for example from
														// an earlier resNFe summary, the full docZip only
														// fills the empty slot 8. No second manifest is sent
														// and TotalProcessadas is not increased.
														iPosVetor = ChaveExiste(retorno.XMLs, XMLNFe.GetElementsByTagName("infProt")[0]["chNFe"].InnerText);
														if (iPosVetor > -1)
														{
															if (retorno.XMLs[iPosVetor][8] == string.Empty)
															{
																retorno.XMLs[iPosVetor][8] = XMLdistDFeInt.GetElementsByTagName("docZip")[i].InnerText;
															}
														}
														else
														{
															// A new key triggers an acknowledgement event
															// through ManifestarNFeRecebida, signed with the
															// certificate already found. This branch takes tpAmb
															// from the document itself, while the resNFe branch
															// uses the Ambiente parameter.
															iStatus = ManifestarNFeRecebida(Convert.ToInt32(XMLNFe.GetElementsByTagName("ide")[0]["tpAmb"].InnerText), XMLNFe.GetElementsByTagName("infProt")[0]["chNFe"].InnerText,
																CNPJ, VersaoManifesto, DataEvento, UrlManifesto, x509);
															// Event results 135 and 573 are stored as 210210,
															// the event code ManifestarNFeRecebida sends; any
															// other result, including the 0 it returns on
															// failure, is stored as 0.
															switch (iStatus)
															{
																case 135:
																case 573:
																	iStatus = 210210;
																	break;
																default:
																	iStatus = 0;
																	break;
															}

															vNFe[0] = XMLNFe.GetElementsByTagName("infProt")[0]["chNFe"].InnerText;
															vNFe[1] = XMLNFe.GetElementsByTagName("emit")[0]["CNPJ"].InnerText;
															vNFe[2] = XMLNFe.GetElementsByTagName("emit")[0]["xNome"].InnerText;
															vNFe[3] = XMLNFe.GetElementsByTagName("infProt")[0]["dhRecbto"].InnerText;
															vNFe[4] = XMLNFe.GetElementsByTagName("ICMSTot")[0]["vNF"].InnerText;
															vNFe[5] = XMLNFe.GetElementsByTagName("infProt")[0]["nProt"].InnerText;
															vNFe[6] = XMLdistDFeInt.GetElementsByTagName("docZip")[i].Attributes["NSU"].Value;
															vNFe[7] = iStatus.ToString();
															vNFe[8] = XMLdistDFeInt.GetElementsByTagName("docZip")[i].InnerText;
															retorno.XMLs.Add(vNFe);
															retorno.TotalProcessadas += 1;
														}
													}
												}
												break;
											case "resNFe_v1.00.xsd":
												// Summaries are recorded only when cSitNFe and tpNF
												// are both "1". An already-listed key is skipped
												// entirely, and slot 8 stays empty so the download
												// step below can fill it.
												if (XMLNFe.GetElementsByTagName("resNFe")[0]["cSitNFe"].InnerText == "1")
												{
													if (XMLNFe.GetElementsByTagName("resNFe")[0]["tpNF"].InnerText == "1")
													{
														iPosVetor = ChaveExiste(retorno.XMLs, XMLNFe.GetElementsByTagName("resNFe")[0]["chNFe"].InnerText);
														if (iPosVetor < 0)
														{
															iStatus = ManifestarNFeRecebida(Ambiente, XMLNFe.GetElementsByTagName("resNFe")[0]["chNFe"].InnerText,
																CNPJ, VersaoManifesto, DataEvento, UrlManifesto, x509);
															switch (iStatus)
															{
																case 135:
																case 573:
																	iStatus = 210210;
																	break;
																default:
																	iStatus = 0;
																	break;
															}
															vNFe[0] = XMLNFe.GetElementsByTagName("resNFe")[0]["chNFe"].InnerText;
															vNFe[1] = XMLNFe.GetElementsByTagName("resNFe")[0]["CNPJ"].InnerText;
															vNFe[2] = XMLNFe.GetElementsByTagName("resNFe")[0]["xNome"].InnerText;
															vNFe[3] = XMLNFe.GetElementsByTagName("resNFe")[0]["dhRecbto"].InnerText;
															vNFe[4] = XMLNFe.GetElementsByTagName("resNFe")[0]["vNF"].InnerText;
															vNFe[5] = XMLNFe.GetElementsByTagName("resNFe")[0]["nProt"].InnerText;
															vNFe[6] = XMLdistDFeInt.GetElementsByTagName("docZip")[i].Attributes["NSU"].Value;
															vNFe[7] = iStatus.ToString();
															vNFe[8] = string.Empty;
															retorno.XMLs.Add(vNFe);
															retorno.TotalProcessadas += 1;
														}
													}
												}
												break;
										}
									}
								}

								// Maximo de Notas por consulta
								if (retorno.TotalProcessadas > 99)
								{
									retorno.Status = 656;
									retorno.Motivo = "Consulta Temporáriamente Bloqueada";
									break;
								}
							}
						}
					}

					// Caso esteja dentro do prazo de 30 dias, faz o download do XML
                    for (int i = 0; i <= retorno.XMLs.Count - 1; i++)
                    {
						if (retorno.XMLs[i][8] == string.Empty)
						{
							var Emissao = Convert.ToDateTime(retorno.XMLs[i][3]);
							var Espera = DateTime.Now - Emissao;
							if (Espera.TotalDays < 30)
							{
								var downloadNFe = DownloadXML(Ambiente, cUF, CNPJ, retorno.XMLs[i][0], Subject);
								if (downloadNFe.Status == 138)
								{
									retorno.XMLs[i][8] = downloadNFe.NFe;
								}
                            }
						}
					}
				}
			}
			catch (Exception ex)
			{
                // Keeps -1 from reaching the caller when the failure happened before the first
                // pass; entries gathered before the failure stay in XMLs.
                if (retorno.UltimoNSUConsultado < 0) retorno.UltimoNSUConsultado = 0;

				SendException.SendStackTrace(ex);
			}
			
            return retorno;
        }
		
		#endregion
		
		#region "Download NFe Compativel"
		
		/// <summary>
		/// Result of DownloadXML; NFe stays null unless the service answered cStat 138.
		/// </summary>
		public struct DownloadNFe
		{
			public int Status;
			public string Motivo;
			public string NFe;
		}
		
		/// <summary>
        /// Download NFe Destinada.
        /// </summary>
        [HttpGet]
        public DownloadNFe DownloadXML(int Ambiente, int cUF, string CNPJ, string Chave, string Subject)
        {
            // Status 0 with null NFe is what callers see when no certificate matched or the call
            // failed.
            var retorno = new DownloadNFe();
            retorno.Status = 0;
            retorno.Motivo = string.Empty;
			retorno.NFe = null;
			
			try
            {
				var x509 = default(X509Certificate2);
				var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.OpenExistingOnly);
				var collection = store.Certificates;
				
				if (collection.Count > 0)
				{
					collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
					if (collection.Count > 0)
					{
						x509 = collection.Find(X509FindType.FindBySubjectDistinguishedName, Subject, true)[0];
					}
				}
				
				if (x509 != null)
				{
					var XMLdistDFeInt = new XmlDocument();
					XMLdistDFeInt.PreserveWhitespace = true;
					// A consChNFe query by access key, with versao 1.01, while the NSU paging
					// request uses 1.00.
					XMLdistDFeInt.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
					"<distDFeInt xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.01\">" +
					"<tpAmb>" + Ambiente.ToString() + "</tpAmb>" +
					"<cUFAutor>" + cUF.ToString() + "</cUFAutor>" +
					"<CNPJ>" + CNPJ.ToString() + "</CNPJ>" +
					"<consChNFe>" +
					"<chNFe>" + Chave.ToString() + "</chNFe>" +
					"</consChNFe>" +
					"</distDFeInt>");

					ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
					{
						return sslerror == SslPolicyErrors.None;
					};
					
					var Ws = new ErpConsumoRFB.NFeDistribuicaoDFe();
					
					// The endpoint address comes from the appSettings entries
					// UrlDistribuicaoDFeProducao when Ambiente is 1 and
					// UrlDistribuicaoDFeHomologacao for any other value, not from a parameter.
					if (Ambiente == 1)
						Ws.Url = System.Configuration.ConfigurationManager.AppSettings["UrlDistribuicaoDFeProducao"];
					else
						Ws.Url = System.Configuration.ConfigurationManager.AppSettings["UrlDistribuicaoDFeHomologacao"];
					
					Ws.ClientCertificates.Add(x509);
					
					XMLdistDFeInt.LoadXml(Ws.nfeDistDFeInteresse(XMLdistDFeInt).OuterXml);

					// The first retDistDFeInt element must exist; if it does not, indexing throws
					// and the default result is returned.
					if (XMLdistDFeInt.GetElementsByTagName("retDistDFeInt")[0]["cStat"] != null)
					{
						retorno.Status = Convert.ToInt32(XMLdistDFeInt.GetElementsByTagName("retDistDFeInt")[0]["cStat"].InnerText);
						retorno.Motivo = XMLdistDFeInt.GetElementsByTagName("retDistDFeInt")[0]["xMotivo"].InnerText;
						
						// On "138", the first docZip under loteDistDFeInt is returned as sent,
						// still Base64 gzip, the same form that ConsultarNFesDestinadas stores in
						// slot 8.
						if (XMLdistDFeInt.GetElementsByTagName("retDistDFeInt")[0]["cStat"].InnerText == "138")
						{
							retorno.NFe = XMLdistDFeInt.GetElementsByTagName("loteDistDFeInt")[0]["docZip"].InnerText;
						}
					}
				}
			}
			catch (Exception ex)
			{
				SendException.SendStackTrace(ex);
			}
			
            return retorno;
        }
		
		#endregion
		
		#region "Manifestar NFe Destinada - Confirmar Emissão"
		
		/// <summary>
		/// Result of ManifestarNFe: the event's cStat, and its xMotivo when present.
		/// </summary>
		public struct ManifestoNFe
		{
			public int Status;
			public string Motivo;
		}
		
		[HttpGet]
        public ManifestoNFe ManifestarNFe(int Ambiente, string Chave, string DataEvento, string CNPJ, string Versao, string UrlManifesto, int TipoManifesto, string Justificativa, string Subject)
        {
			// Status 0 remains when no certificate matched or any step before the response was
			// parsed failed.
			var retorno = new ManifestoNFe();
			retorno.Status = 0;
			retorno.Motivo = string.Empty;
			
			try
            {
				var x509 = default(X509Certificate2);
				var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.OpenExistingOnly);
				var collection = store.Certificates;
				
				if (collection.Count > 0)
				{
					collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
					if (collection.Count > 0)
					{
						x509 = collection.Find(X509FindType.FindBySubjectDistinguishedName, Subject, true)[0];
					}
				}
				
				if (x509 != null)
				{
					string XML = "<evento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + Versao + "\">";

					// TipoManifesto 0 to 3 is mapped to an event code. Any other value passes
					// through unchanged, so a caller may also send 210220 directly. A value
					// outside both sets produces an event with no descEvento.
					switch (TipoManifesto)
					{
						case 0:
							TipoManifesto = 210200;
							break;
						case 1:
							TipoManifesto = 210210;
							break;
						case 2:
							TipoManifesto = 210220;
							break;
						case 3:
							TipoManifesto = 210240;
							break;
					}
					// Sequencia Evento 210200, 210210, 210220, 210240
					XML += "<infEvento Id=\"ID" + TipoManifesto.ToString() + Chave + "01\">";
					// The organ code 91 is fixed here and in the header's cUF, unlike cancellation
					// and correction, which use the caller's cUF.
					XML += "<cOrgao>91</cOrgao>";
					XML += "<tpAmb>" + Ambiente.ToString() + "</tpAmb>";
					XML += "<CNPJ>" + CNPJ + "</CNPJ>";
					XML += "<chNFe>" + Chave + "</chNFe>";
					XML += "<dhEvento>" + DataEvento + "</dhEvento>";
					XML += "<tpEvento>" + TipoManifesto.ToString() + "</tpEvento>";
					XML += "<nSeqEvento>1</nSeqEvento>";
					XML += "<verEvento>" + Versao + "</verEvento>";
					XML += "<detEvento versao=\"" + Versao + "\">";

					switch (TipoManifesto)
					{
						case 210200:
							XML += "<descEvento>Confirmacao da Operacao</descEvento>";
							break;
						case 210210:
							XML += "<descEvento>Ciencia da Operacao</descEvento>";
							break;
						case 210220:
							XML += "<descEvento>Desconhecimento da Operacao</descEvento>";
							break;
						case 210240:
							XML += "<descEvento>Operacao nao Realizada</descEvento>";
							break;
					}

					if (TipoManifesto == 210240)
					{
						// Only the free-text justification is escaped for XML, and only event
						// 210240 carries one; the other values are inserted as given.
						XML += "<xJust>" + SecurityElement.Escape(Justificativa) + "</xJust>";
					}

					XML += "</detEvento>";
					XML += "</infEvento>";
					XML += "</evento>";

					if (XML != string.Empty)
					{
						// Only the infEvento element is signed, inside evento; the envEvento
						// wrapper with idLote 1 is added after signing so the signature covers
						// only the event. An empty result from AssinarA3 leaves an envelope with
						// no evento.
						XML = AssinarA3(Subject, XML, "infEvento");
						XML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + 
						"<envEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + Versao + "\">" +
						"<idLote>1</idLote>" + XML + "</envEvento>";
					}

					var XMLNFe = new XmlDocument();
					XMLNFe.LoadXml(XML);
					
					ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
					{
						return sslerror == SslPolicyErrors.None;
					};

					var cabec = new ErpConsumoRFB.RecepcaoEvento.nfeCabecMsg();
					cabec.cUF = "91";
					cabec.versaoDados = Versao;

					var Ws = new ErpConsumoRFB.RecepcaoEvento();
					Ws.nfeCabecMsgValue = cabec;
					Ws.Url = UrlManifesto;
					Ws.ClientCertificates.Add(x509);
					
					XMLNFe.LoadXml(Ws.nfeRecepcaoEvento(XMLNFe).OuterXml);
					// Reads the first infEvento in the response; a missing cStat throws and Status
					// stays 0, while a missing xMotivo only blanks Motivo.
					retorno.Status = Convert.ToInt32(XMLNFe.GetElementsByTagName("infEvento")[0]["cStat"].InnerText);
					
					try
					{
						retorno.Motivo = XMLNFe.GetElementsByTagName("infEvento")[0]["xMotivo"].InnerText;
					}
					catch
					{
						retorno.Motivo = string.Empty;
					}
				}
			}
			catch (Exception ex)
			{
				SendException.SendStackTrace(ex);
			}
			
            return retorno;
		}
		
		#endregion
		
		#region "Cancelar NFe"
		
		/// <summary>
		/// Result of CancelarNFe; both file contents are gzip-compressed, Base64-encoded XML for
		/// the caller to store.
		/// </summary>
		public struct CancelamentoNFe
		{
			public int Status;
			public string Motivo;
			public string ConteudoArquivoPedidoCancelamento;
			public string ConteudoArquivoCancelamento;
		}
		
		[HttpGet]
        public CancelamentoNFe CancelarNFe(int Ambiente, string UrlServico, string Versao, string CNPJ, string Chave, int cUF, 
		string DataEvento, string Protocolo, string Lote, string Justificativa, string Subject)
        {
			var retorno = new CancelamentoNFe();
			retorno.Status = 0;
			retorno.Motivo = string.Empty;
			retorno.ConteudoArquivoPedidoCancelamento = string.Empty;
			retorno.ConteudoArquivoCancelamento = string.Empty;
			
			try
            {
				var x509 = default(X509Certificate2);
				var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.OpenExistingOnly);
				var collection = store.Certificates;
				
				if (collection.Count > 0)
				{
					collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
					if (collection.Count > 0)
					{
						x509 = collection.Find(X509FindType.FindBySubjectDistinguishedName, Subject, true)[0];
					}
				}
				
				if (x509 != null)
				{
					string XML = "<evento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + Versao + "\">";
					// The cancellation Id is "ID110111" + key + "01", with nSeqEvento fixed at 1
					// and cOrgao taken from cUF.
					XML += "<infEvento Id=\"ID110111" + Chave + "01\">";
					XML += "<cOrgao>" + cUF.ToString() + "</cOrgao>";
					XML += "<tpAmb>" + Ambiente.ToString() + "</tpAmb>";
					XML += "<CNPJ>" + CNPJ + "</CNPJ>";
					XML += "<chNFe>" + Chave + "</chNFe>";
					XML += "<dhEvento>" + DataEvento + "</dhEvento>";
					XML += "<tpEvento>110111</tpEvento>";
					XML += "<nSeqEvento>1</nSeqEvento>";
					XML += "<verEvento>" + Versao + "</verEvento>";
					XML += "<detEvento versao=\"" + Versao + "\">";
					XML += "<descEvento>Cancelamento</descEvento>";
					XML += "<nProt>" + Protocolo + "</nProt>";
					XML += "<xJust>" + SecurityElement.Escape(Justificativa) + "</xJust>";
					XML += "</detEvento>";
					XML += "</infEvento>";
					XML += "</evento>";

					// Signing happens before the check, so a signing failure (empty string) skips
					// the whole send and returns Status 0 with empty files.
					XML = AssinarA3(Subject, XML, "infEvento");
					if (XML != string.Empty)
					{
						XML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
						"<envEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + Versao + "\">" +
						"<idLote>" + Lote + "</idLote>" + XML + "</envEvento>";

						var XMLCancelamento = new XmlDocument();
						XMLCancelamento.LoadXml(XML);
                        // The request is kept compressed before sending, so it is returned even if
                        // the call later fails.
                        retorno.ConteudoArquivoPedidoCancelamento = ZipXmlNFe(XMLCancelamento);

						ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
						{
							return sslerror == SslPolicyErrors.None;
						};

						var cabec = new ErpConsumoRFB.RecepcaoEvento.nfeCabecMsg();
						cabec.cUF = cUF.ToString();
						cabec.versaoDados = Versao;

						var Ws = new ErpConsumoRFB.RecepcaoEvento();
						Ws.Url = UrlServico;
						Ws.nfeCabecMsgValue = cabec;
						Ws.ClientCertificates.Add(x509);

						// The response is wrapped in a lote element before being reloaded, stored
						// and searched, so ConteudoArquivoCancelamento holds that wrapper.
						XML = "<lote>" + Ws.nfeRecepcaoEvento(XMLCancelamento).OuterXml + "</lote>";
						XMLCancelamento.LoadXml(XML);

						retorno.ConteudoArquivoCancelamento = ZipXmlNFe(XMLCancelamento);
						retorno.Status = Convert.ToInt32(XMLCancelamento.GetElementsByTagName("infEvento")[0]["cStat"].InnerText);

						try
						{
							retorno.Motivo = XMLCancelamento.GetElementsByTagName("infEvento")[0]["xMotivo"].InnerText;
						}
						catch
						{
							retorno.Motivo = string.Empty;
						}
					}
				}
			}
			catch (Exception ex)
			{
				SendException.SendStackTrace(ex);
			}
			
            return retorno;
		}
		
		#endregion
		
		#region "Correção"
		
		/// <summary>
		/// Result of EnviarCorrecaoNFe: StatusLote is the batch-level cStat from retEnvEvento, and
		/// Status/Motivo are the event-level values from infEvento, filled only when the response
		/// contains one.
		/// </summary>
		public struct EnvioCorrecao
		{
			public int StatusLote;
			public int Status;
			public string Motivo;
			public string ConteudoArquivoPedidoEvento;
			public string ConteudoArquivoEvento;
		}
		
		[HttpGet]
        public EnvioCorrecao EnviarCorrecaoNFe(int Ambiente, string UrlServico, string Versao, string CNPJ, string Chave,
		string LoteEvento, int cUF, string DataEvento, int NumeroCorrecao, string Correcao, string Subject)
        {
			var retorno = new EnvioCorrecao();
			retorno.StatusLote = 0;
			retorno.Status = 0;
			retorno.Motivo = string.Empty;
			retorno.ConteudoArquivoPedidoEvento = string.Empty;
			retorno.ConteudoArquivoEvento = string.Empty;
			
			try
            {
				// Seleciona Certificado
				var x509 = default(X509Certificate2);
				var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.OpenExistingOnly);
				var collection = store.Certificates;
				
				if (collection.Count > 0)
				{
					collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
					if (collection.Count > 0)
					{
						x509 = collection.Find(X509FindType.FindBySubjectDistinguishedName, Subject, true)[0];
					}
				}
				
				if (x509 != null)
				{
					// The envelope is opened here and closed only after the signed event is
					// appended, so the signature is computed over the bare evento.
					string XML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
						"<envEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + Versao + "\">" + 
						"<idLote>" + LoteEvento + "</idLote>";

					string Evento = "<evento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" +Versao + "\">";
					// The Id ends with NumeroCorrecao in at least two digits ({0:00}): 3 gives
					// ID110110 + key + 03, while nSeqEvento carries the unpadded 3.
					Evento += "<infEvento Id=\"ID110110" + Chave + string.Format("{0:00}", NumeroCorrecao) + "\">";
					Evento += "<cOrgao>" + cUF.ToString() + "</cOrgao>";
					Evento += "<tpAmb>" + Ambiente.ToString() + "</tpAmb>";
					Evento += "<CNPJ>" + CNPJ + "</CNPJ>";
					Evento += "<chNFe>" + Chave + "</chNFe>";
					Evento += "<dhEvento>" + DataEvento + "</dhEvento>";
					Evento += "<tpEvento>110110</tpEvento>";
					Evento += "<nSeqEvento>" + NumeroCorrecao.ToString() + "</nSeqEvento>";
					Evento += "<verEvento>" + Versao + "</verEvento>";
					Evento += "<detEvento versao=\"" + Versao + "\">";
					Evento += "<descEvento>Carta de Correcao</descEvento>";
					Evento += "<xCorrecao>" + SecurityElement.Escape(Correcao) + "</xCorrecao>";
					// This fixed condition text is sent with every correction.
					Evento += "<xCondUso>A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; III - a data de emissao ou de saida.</xCondUso>";
					Evento += "</detEvento>";
					Evento += "</infEvento>";
					Evento += "</evento>";

					Evento = AssinarA3(Subject, Evento, "infEvento");
					if (Evento != string.Empty)
					{
						XML = XML + Evento + "</envEvento>";
						var XMLCorrecao = new XmlDocument();
						XMLCorrecao.LoadXml(XML);
                        retorno.ConteudoArquivoPedidoEvento = ZipXmlNFe(XMLCorrecao);
						
						ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
						{
							return sslerror == SslPolicyErrors.None;
						};

						var cabec = new ErpConsumoRFB.RecepcaoEvento.nfeCabecMsg();
						cabec.cUF = Convert.ToString(cUF);
						cabec.versaoDados = Versao;

						var Ws = new ErpConsumoRFB.RecepcaoEvento();
						Ws.nfeCabecMsgValue = cabec;
						Ws.Url = UrlServico;
						Ws.ClientCertificates.Add(x509);
						
                        XML = "<lote>" + Ws.nfeRecepcaoEvento(XMLCorrecao).OuterXml + "</lote>";
						XMLCorrecao.LoadXml(XML);
						
                        retorno.ConteudoArquivoEvento = ZipXmlNFe(XMLCorrecao);
						// retEnvEvento/cStat must be present, or the method throws after the files
						// are already set; the event-level values are optional.
						retorno.StatusLote = Convert.ToInt32(XMLCorrecao.GetElementsByTagName("retEnvEvento")[0]["cStat"].InnerText);

						if (XMLCorrecao.GetElementsByTagName("infEvento").Count > 0)
						{
							retorno.Status = Convert.ToInt32(XMLCorrecao.GetElementsByTagName("infEvento")[0]["cStat"].InnerText);
							retorno.Motivo = XMLCorrecao.GetElementsByTagName("infEvento")[0]["xMotivo"].InnerText;
						}
					}
				}
			}
			catch (Exception ex)
			{
				SendException.SendStackTrace(ex);
			}
			
            return retorno;
		}
		
		#endregion
		
		#region "Enviar NFe"
		
		/// <summary>
		/// Takes a Base64 gzip XML, signs its first infNFe element, and returns it in the same
		/// Base64 gzip form. Any failure returns an empty string, because an empty signing result
		/// makes LoadXml throw.
		/// </summary>
		[HttpGet]
        public string AssinarNFe(string XmlZip, string Subject)
        {
			var retorno = string.Empty;
			
			try
			{
                XmlZip = UnzipXmlNFe(XmlZip).InnerXml;
				XmlZip = AssinarA3(Subject, XmlZip, "infNFe");
                var XMLNFe = new XmlDocument();
                XMLNFe.LoadXml(XmlZip);

				retorno = ZipXmlNFe(XMLNFe);
			}
			catch (Exception ex)
			{
				SendException.SendStackTrace(ex);
			}
			
			return retorno;
		}
		
		/// <summary>
		/// Result of EnviarNFe. XML briefly holds the raw response text and is then replaced by its
		/// compressed form.
		/// </summary>
		public struct EnvioNFe
		{
			public int Status;
			public int Numero;
			public int Ambiente;
			public int UF;
			public string Chave;
			public string Lote;
			public string Recibo;
			public string Motivo;
			public DateTime Data;
			public string ValorNFe;
			public string NomeDestinatario;
			public string XML;
		}
		
		[HttpGet]
        public EnvioNFe EnviarNFe(string XML, string URL, string Subject)
        {
			var retorno = new EnvioNFe();
			retorno.Chave = string.Empty;
			retorno.Lote = string.Empty;
			retorno.Numero = 0;
			retorno.Status = 0;
			retorno.Motivo = string.Empty;
			retorno.Recibo = string.Empty;
			retorno.Ambiente = 0;
			retorno.UF = 0;
			retorno.Data = new DateTime();
			retorno.ValorNFe = "0";
			retorno.NomeDestinatario = string.Empty;
			retorno.XML = string.Empty;
			
			try
			{
				var x509 = default(X509Certificate2);
				var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.OpenExistingOnly);
				var collection = store.Certificates;
				
				if (collection.Count > 0)
				{
					collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
					if (collection.Count > 0)
					{
						x509 = collection.Find(X509FindType.FindBySubjectDistinguishedName, Subject, true)[0];
					}
				}
				
				if (x509 != null)
				{
					// The input is a Base64 gzip enviNFe batch; every field below is read from the
					// first ide, infNFe, dest and ICMSTot elements, that is, from the first
					// document in the batch.
					var XMLNFe = UnzipXmlNFe(XML);
					
					retorno.UF= int.Parse(XMLNFe.GetElementsByTagName("ide")[0]["cUF"].InnerText);
					retorno.Numero = int.Parse(XMLNFe.GetElementsByTagName("ide")[0]["nNF"].InnerText);
					// The Id attribute is lowercased and every "nfe" removed, so "NFe" followed by
					// the digits leaves just the digits.
					retorno.Chave = XMLNFe.GetElementsByTagName("infNFe")[0].Attributes["Id"].Value.ToLower().Replace("nfe", string.Empty);
					retorno.Ambiente = int.Parse(XMLNFe.GetElementsByTagName("ide")[0]["tpAmb"].InnerText);
					retorno.Lote = XMLNFe.GetElementsByTagName("enviNFe")[0]["idLote"].InnerText;
					retorno.NomeDestinatario = XMLNFe.GetElementsByTagName("dest")[0]["xNome"].InnerText;
					retorno.ValorNFe = XMLNFe.GetElementsByTagName("ICMSTot")[0]["vNF"].InnerText;
					
					ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
					{
						return sslerror == SslPolicyErrors.None;
					};

					// cUF 41 uses NfeAutorizacao3 and every other value uses NfeAutorizacao; both
					// send versaoDados 3.10 regardless of the document's own version.
					switch(retorno.UF)
					{
						case 41:
							var cabec = new ErpConsumoRFB.NfeAutorizacao3.nfeCabecMsg();
							cabec.cUF = Convert.ToString(retorno.UF);
							cabec.versaoDados = "3.10";

							var Ws = new ErpConsumoRFB.NfeAutorizacao3();
							Ws.Url = URL;
							Ws.nfeCabecMsgValue = cabec;
							Ws.ClientCertificates.Add(x509);
							XMLNFe.LoadXml(Ws.nfeAutorizacaoLote(XMLNFe).OuterXml);
							break;
						default:
							var cabecamento = new ErpConsumoRFB.NfeAutorizacao.nfeCabecMsg();
							cabecamento.cUF = Convert.ToString(retorno.UF);
							cabecamento.versaoDados = "3.10";
							
							var webserv = new ErpConsumoRFB.NfeAutorizacao();
							webserv.ClientCertificates.Add(x509);
							webserv.Url = URL;
							webserv.nfeCabecMsgValue = cabecamento;
							XMLNFe.LoadXml(webserv.nfeAutorizacaoLote(XMLNFe).OuterXml);
							break;
					}
					
					// If any of the reads below throws, the caller receives this uncompressed
					// response together with whatever Status and Motivo were already set.
					retorno.XML = XMLNFe.InnerXml;
					retorno.Status = int.Parse(XMLNFe.GetElementsByTagName("retEnviNFe")[0]["cStat"].InnerText);
					retorno.Motivo = XMLNFe.GetElementsByTagName("retEnviNFe")[0]["xMotivo"].InnerText;
					// A response without infRec throws here, after Status and Motivo were set,
					// leaving Recibo empty and Data at its default.
					retorno.Recibo = XMLNFe.GetElementsByTagName("infRec")[0]["nRec"].InnerText;
					retorno.Data = DateTime.Parse(XMLNFe.GetElementsByTagName("retEnviNFe")[0]["dhRecbto"].InnerText);
					retorno.XML = ZipXmlNFe(XMLNFe);
				}
			}
			catch (Exception ex)
			{
				SendException.SendStackTrace(ex);
			}
			
			return retorno;
		}
		
        #endregion

		#region "Consultar Recibo NFe"
		
		/// <summary>
		/// Result of ConsultarReciboNFe; the request and response are both kept compressed, and XML
		/// repeats the response only when it contains an infProt.
		/// </summary>
		public struct ConsultaReciboNFe
		{
			public string Protocolo;
			public int Status;
			public string Motivo;
			public string PedidoResultadoConsultaRecibo;
			public string ResultadoConsultaRecibo;
			public string XML;
		}
		
		
		
		[HttpGet]
        public ConsultaReciboNFe ConsultarReciboNFe(int Ambiente, int cUF, string Recibo, string URL, string Subject)
        {
			var retorno = new ConsultaReciboNFe();
			retorno.Status = 0;
			retorno.Motivo = string.Empty;
			retorno.Protocolo = string.Empty;
			retorno.PedidoResultadoConsultaRecibo = string.Empty;
			retorno.ResultadoConsultaRecibo = string.Empty;
			retorno.XML = string.Empty;
			
			try
			{
				var x509 = default(X509Certificate2);
				var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.OpenExistingOnly);
				var collection = store.Certificates;
				
				if (collection.Count > 0)
				{
					collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
					if (collection.Count > 0)
					{
						x509 = collection.Find(X509FindType.FindBySubjectDistinguishedName, Subject, true)[0];
					}
				}
				
				if (x509 != null)
				{
					// Monta arquivo de pedido ao retorno de processamento da NFe
					var XMLNFe = new XmlDocument();
					XMLNFe.PreserveWhitespace = true;
					// The receipt query is built with a fixed versao of 3.10 and only tpAmb and
					// nRec.
					XMLNFe.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
					"<consReciNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"3.10\">" +
					"<tpAmb>" + Ambiente.ToString() + "</tpAmb>" +
					"<nRec>" + Recibo + "</nRec>" +
					"</consReciNFe>");

					retorno.PedidoResultadoConsultaRecibo = ZipXmlNFe(XMLNFe);
					
					ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
					{
						return sslerror == SslPolicyErrors.None;
					};

					// cUF 41 uses NfeRetAutorizacao3 with operation nfeRetAutorizacao; every other
					// value uses NfeRetAutorizacao with nfeRetAutorizacaoLote.
					switch(cUF)
					{
						case 41:
							var cabec = new ErpConsumoRFB.NfeRetAutorizacao3.nfeCabecMsg();
							cabec.cUF = Convert.ToString(cUF);
							cabec.versaoDados = "3.10";

							var Ws = new ErpConsumoRFB.NfeRetAutorizacao3();
							Ws.Url = URL;
							Ws.nfeCabecMsgValue = cabec;
							Ws.ClientCertificates.Add(x509);
							XMLNFe.LoadXml(Ws.nfeRetAutorizacao(XMLNFe).OuterXml);
							break;
						default:
							var cabecamento = new ErpConsumoRFB.NfeRetAutorizacao.nfeCabecMsg();
							cabecamento.cUF = Convert.ToString(cUF);
							cabecamento.versaoDados = "3.10";
							
							var webserv = new ErpConsumoRFB.NfeRetAutorizacao();
							webserv.Url = URL;
							webserv.nfeCabecMsgValue = cabecamento;
							webserv.ClientCertificates.Add(x509);
							XMLNFe.LoadXml(webserv.nfeRetAutorizacaoLote(XMLNFe).OuterXml);
							break;
					}
					
					retorno.ResultadoConsultaRecibo = ZipXmlNFe(XMLNFe);
					
					// With an infProt present, the first protocol's nProt, cStat and xMotivo are
					// returned. Otherwise the batch-level status from retConsReciNFe is returned,
					// for example while the batch is still being processed.
					if (XMLNFe.GetElementsByTagName("infProt").Count > 0)
					{
						if (XMLNFe.GetElementsByTagName("infProt")[0]["nProt"] != null)
						{
							retorno.Protocolo = XMLNFe.GetElementsByTagName("infProt")[0]["nProt"].InnerText;
						}

						retorno.Status = Convert.ToInt32(XMLNFe.GetElementsByTagName("infProt")[0]["cStat"].InnerText);//cStat
						retorno.Motivo = XMLNFe.GetElementsByTagName("infProt")[0]["xMotivo"].InnerText;//xMotivo
						retorno.XML = ZipXmlNFe(XMLNFe);
					}
					else
					{
						retorno.Status = Convert.ToInt32(XMLNFe.GetElementsByTagName("retConsReciNFe")[0]["cStat"].InnerText);//cStat
						retorno.Motivo = XMLNFe.GetElementsByTagName("retConsReciNFe")[0]["xMotivo"].InnerText;//xMotivo
					}
				}
			}
			catch (Exception ex)
			{
				SendException.SendStackTrace(ex);
			}
			
            return retorno;
		}
		
		#endregion
		
		#region "Inutilizar Numeração"
		
		/// <summary>
		/// Result of InutilizarNumeracaoNFe; both fields hold Base64 gzip XML once the method gets
		/// far enough.
		/// </summary>
		public struct InutilizacaoNumeracaoNFe
		{
			public int Status;
			public string Motivo;
			public string XmlPedido;
			public string XmlRetorno;
		}
		
		[HttpGet]
        public InutilizacaoNumeracaoNFe InutilizarNumeracaoNFe(int Ambiente, string Versao, string URL, int cUF, string CNPJ, int Serie, int FaixaInicial, int FaixaFinal, string Motivo, string Subject)
        {
			var retorno = new InutilizacaoNumeracaoNFe();
			retorno.Status = 0;
			retorno.Motivo = string.Empty;
			retorno.XmlPedido = string.Empty;
			retorno.XmlRetorno = string.Empty;

			try
			{
				var x509 = default(X509Certificate2);
				var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.OpenExistingOnly);
				var collection = store.Certificates;
				
				if (collection.Count > 0)
				{
					collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
					if (collection.Count > 0)
					{
						x509 = collection.Find(X509FindType.FindBySubjectDistinguishedName, Subject, true)[0];
					}
				}

				if (x509 != null)
				{
					// The Id concatenates cUF, the current two-digit year, CNPJ, the literal 55,
					// Serie padded to 3, and both range ends padded to 9. For example, Serie 1 and
					// the range 10 to 12 contribute 001, 000000010 and 000000012.
					var ID = cUF.ToString() + DateTime.Now.ToString("yy") + CNPJ + 55.ToString() + Serie.ToString().PadLeft(3, '0') + FaixaInicial.ToString().PadLeft(9, '0') + FaixaFinal.ToString().PadLeft(9, '0');

					string XML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
					XML += "<inutNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + Versao + "\">";
					XML += "<infInut Id=\"ID" + ID + "\">";
					XML += "<tpAmb>" + Ambiente.ToString() + "</tpAmb>";
					XML += "<xServ>INUTILIZAR</xServ>";
					XML += "<cUF>" + cUF.ToString() + "</cUF>";
					XML += "<ano>" + DateTime.Now.ToString("yy") + "</ano>";
					XML += "<CNPJ>" + CNPJ + "</CNPJ>";
					XML += "<mod>" + 55.ToString() + "</mod>";
					XML += "<serie>" + Serie.ToString() + "</serie>";
					XML += "<nNFIni>" + FaixaInicial.ToString() + "</nNFIni>";
					XML += "<nNFFin>" + FaixaFinal.ToString() + "</nNFFin>";
					XML += "<xJust>" + SecurityElement.Escape(Motivo) + "</xJust>";
					XML += "</infInut>";
					XML += "</inutNFe>";

					if (XML != string.Empty)
					{
						// Signs the infInut element. XmlPedido briefly holds the signed text and
						// is then replaced by its compressed form; an empty signature result makes
						// LoadXml throw.
						XML = AssinarA3(Subject, XML, "infInut");
						retorno.XmlPedido = XML;
						
						var XMLNFe = new XmlDocument();
						XMLNFe.LoadXml(XML);
						retorno.XmlPedido = ZipXmlNFe(XMLNFe);

						ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
						{
							return sslerror == SslPolicyErrors.None;
						};
						
						var cabec = new ErpConsumoRFB.NfeInutilizacao2.nfeCabecMsg();
						cabec.cUF = Convert.ToString(cUF);
						cabec.versaoDados = Versao;

						var Ws = new ErpConsumoRFB.NfeInutilizacao2();
						Ws.nfeCabecMsgValue = cabec;
						Ws.Url = URL;
						Ws.ClientCertificates.Add(x509);
						XML = Ws.nfeInutilizacaoNF2(XMLNFe).OuterXml;

						XMLNFe.LoadXml(XML);
						retorno.XmlRetorno = ZipXmlNFe(XMLNFe);
						// Status and Motivo come from the first infInut in the response and stay
						// at their defaults if there is none.
						if (XMLNFe.GetElementsByTagName("infInut").Count > 0)
						{
							retorno.Status = Convert.ToInt32(XMLNFe.GetElementsByTagName("infInut")[0]["cStat"].InnerText);
							retorno.Motivo = XMLNFe.GetElementsByTagName("infInut")[0]["xMotivo"].InnerText;
						}
					}
				}
			}
			catch (Exception ex)
			{
				SendException.SendStackTrace(ex);
			}

			return retorno;
		}

		#endregion
		
		#region "Sub Rotinas"
		
		/// <summary>
		/// Linear search on slot 0 (the key); returns the index of the first match or -1, and an
		/// empty list gives -1.
		/// </summary>
		private int ChaveExiste(List<string[]> XMLs, string Chave)
		{
			int Posicao = -1;
			
			for(int i = 0; i <= XMLs.Count - 1; i++)
			{
				if (XMLs[i][0] == Chave)
				{
					Posicao = i;
					break;
				}
			}
			
			return Posicao;
		}
		
		/// <summary>
		/// Finds the certificate by subject again and signs the first element named TagReferencia
		/// with an enveloped signature. The signed document text is returned, or an empty string
		/// when XML is empty, no certificate is found or anything throws.
		/// </summary>
		private string AssinarA3(string Subject, string XML, string TagReferencia)
		{
			string XMLFile = string.Empty;
			try
			{
				if (XML != string.Empty)
				{
					var x509 = default(X509Certificate2);
					var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
					store.Open(OpenFlags.OpenExistingOnly);
					var collection = store.Certificates;

					if (collection.Count > 0)
					{
						collection = collection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
						if (collection.Count > 0)
						{
							x509 = collection.Find(X509FindType.FindBySubjectDistinguishedName, Subject, true)[0];
						}
					}

					if (x509 != null)
					{
                        ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
                        {
                            return sslerror == SslPolicyErrors.None;
                        };

                        var doc = new XmlDocument();
						doc.LoadXml(XML);

						var keyInfo = new KeyInfo();

						// The private key must be an RSACryptoServiceProvider; any other key type
						// fails the cast, and the method returns an empty string.
						var key = (RSACryptoServiceProvider)x509.PrivateKey;
						keyInfo.AddClause(new KeyInfoX509Data(x509));

						var signedXml = new SignedXml(doc);
						signedXml.SigningKey = key;
						signedXml.KeyInfo = keyInfo;

						var reference = new Reference();
						// The reference points at the element's Id attribute, for example
						// #ID110111...01, so only that element is digested.
						var att = doc.GetElementsByTagName(TagReferencia)[0].Attributes;
						foreach(XmlAttribute attr in att)
						{
							if (attr.Name == "Id")
								reference.Uri = "#" + attr.InnerText;
						}
						
						// The enveloped transform leaves the Signature element out of its own
						// digest, and C14N without comments normalises the referenced element
						// before hashing.
						reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
						reference.AddTransform(new XmlDsigC14NTransform(false));
						
						signedXml.AddReference(reference);
						signedXml.ComputeSignature();
						
						var XmlSignature = signedXml.GetXml();
						// The Signature is appended as the last child of the root element, after
						// the signed element it refers to.
						doc.DocumentElement.AppendChild(doc.ImportNode(XmlSignature, true));
						
						XMLFile = doc.InnerXml;
                    }
				}
			}
			catch (Exception ex)
			{
				SendException.SendStackTrace(ex);
			}

			return XMLFile;
		}
		
		/// <summary>
		/// Reverses ZipXmlNFe: Base64 to bytes, gzip decompress, UTF-8 text, XmlDocument. A Base64
		/// or gzip failure returns null.
		/// </summary>
		private XmlDocument UnzipXmlNFe(string DocZip)
		{
			XmlDocument Output = null;
			try
			{
				var bytesCompressed = Convert.FromBase64String(DocZip);
				var stQ = new MemoryStream(bytesCompressed);
				MemoryStream stT = new MemoryStream();

				using(GZipStream zip = new GZipStream(stQ, CompressionMode.Decompress))
				{
					zip.CopyTo(stT);
				}
				// Output exists before LoadXml runs, so text that is not valid XML returns an
				// empty document rather than null.
				Output = new XmlDocument();				
				Output.LoadXml(Encoding.UTF8.GetString(stT.ToArray()));
			}
			catch(Exception ex)
			{
				SendException.SendStackTrace(ex);
			}

			return Output;
		}
		
		/// <summary>
		/// Encodes the document's InnerXml as UTF-8, gzips it and returns the Base64 text; failures
		/// return an empty string.
		/// </summary>
		private string ZipXmlNFe(XmlDocument XmlDoc)
		{
			string DocZip = string.Empty;
			try
			{
				var bytesSource = Encoding.UTF8.GetBytes(XmlDoc.InnerXml);
				var stQ = new MemoryStream(bytesSource);
				MemoryStream stT = new MemoryStream();
				
				// The GZipStream must be disposed before ToArray so that the final compressed
				// block and gzip trailer are written; MemoryStream.ToArray still works after the
				// stream is closed.
				using(GZipStream zip = new GZipStream(stT, CompressionMode.Compress))
				{
					stQ.CopyTo(zip);
				}
				
				DocZip = Convert.ToBase64String(stT.ToArray());
			}
			catch(Exception ex)
			{
				SendException.SendStackTrace(ex);
			}
			
			return DocZip;
		}
		
		/// <summary>
		/// Sends a 210210 event for one key, signed inline with the certificate passed in rather
		/// than one looked up by subject. It returns the first infEvento cStat from the response,
		/// or 0 on any failure.
		/// </summary>
		private int ManifestarNFeRecebida(int Ambiente, string Chave, string CNPJ, 
		string Versao, string DataEvento, string UrlManifesto, X509Certificate2 Certificado)
		{
			int Status = 0;
			
			try
            {
				string XML = "<evento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + Versao + "\">" +
				"<infEvento Id =\"ID210210" + Chave + "01\">";
				XML += "<cOrgao>91</cOrgao>";
				XML += "<tpAmb>" + Ambiente.ToString() + "</tpAmb>";
				XML += "<CNPJ>" + CNPJ + "</CNPJ>";
				XML += "<chNFe>" + Chave + "</chNFe>";
				XML += "<dhEvento>" + DataEvento + "</dhEvento>";
				XML += "<tpEvento>210210</tpEvento>";
				XML += "<nSeqEvento>1</nSeqEvento>";
				XML += "<verEvento>" + Versao + "</verEvento>";
				XML += "<detEvento versao=\"" + Versao + "\">";
				XML += "<descEvento>Ciencia da Operacao</descEvento>";
				XML += "</detEvento>";
				XML += "</infEvento>";
				XML += "</evento>";

				if (XML != string.Empty)
				{
					// Efetua Assinatura do arquivo
					var document = new XmlDocument();
					document.LoadXml(XML);

					var keyInfo = new KeyInfo();

					var key = (RSACryptoServiceProvider)Certificado.PrivateKey;
					keyInfo.AddClause(new KeyInfoX509Data(Certificado));

					var signedXml = new SignedXml(document);
					signedXml.SigningKey = key;
					signedXml.KeyInfo = keyInfo;

					var reference = new Reference();
					var att = document.GetElementsByTagName("infEvento")[0].Attributes;
					foreach(XmlAttribute attr in att)
					{
						if (attr.Name == "Id")
							reference.Uri = "#" + attr.InnerText;
					}
					reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
					reference.AddTransform(new XmlDsigC14NTransform(false));
					
					signedXml.AddReference(reference);
					signedXml.ComputeSignature();

					var XmlSignature = signedXml.GetXml();
					document.DocumentElement.AppendChild(document.ImportNode(XmlSignature, true));

					// Monta XML corpo assinado
					XML = document.InnerXml;
					// The signed evento is wrapped in an envEvento with idLote 1 only after
					// signing, as in ManifestarNFe.
					XML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
					"<envEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + Versao + "\">" +
					"<idLote>1</idLote>" + XML + "</envEvento>";

					document.LoadXml(XML);
					
					ServicePointManager.ServerCertificateValidationCallback = (se, cert, chain, sslerror) =>
					{
						return sslerror == SslPolicyErrors.None;
					};
					
					var cabec = new ErpConsumoRFB.RecepcaoEvento.nfeCabecMsg();
					cabec.cUF = "91";
					cabec.versaoDados = Versao;

					var Ws = new ErpConsumoRFB.RecepcaoEvento();
					Ws.nfeCabecMsgValue = cabec;
					Ws.Url = UrlManifesto;
					Ws.ClientCertificates.Add(Certificado);

					document.LoadXml(Ws.nfeRecepcaoEvento(document).OuterXml);
					// The response replaces the request in the same document, so this infEvento is
					// the server's, not the one that was sent.
					Status = Convert.ToInt32(document.GetElementsByTagName("infEvento")[0]["cStat"].InnerText);
				}
			}
			catch (Exception ex)
			{
				SendException.SendStackTrace(ex);
			}
			
            return Status;
		}
		#endregion
	}
}
