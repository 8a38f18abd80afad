// Stand-in for NETcertcli, the interop of Windows' certcli.dll, and for the Microsoft CA behind it;
// neither runs here. This is a small working CA on this machine: each CA is a folder NETcertcli/<CA name>
// in the temp folder, holding its RSA key (made on first use), its requests and the certificates it
// issued. A file `policy` says `issue` (the default), `pend` or `deny`; a file `templates` makes it an
// enterprise CA, which denies a request whose CertificateTemplate attribute names none of its lines.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace NETcertcli
{
    /// <summary>
    /// Certificate Services request: submits a request to a CA, or collects a pending one, and reads the
    /// outcome.
    /// </summary>
    public interface CCertRequest
    {
        int Submit(int flags, string request, string attributes, string config);

        int RetrievePending(int requestId, string config);

        string GetCertificate(int flags);

        int GetRequestId();

        int GetLastStatus();

        string GetDispositionMessage();
    }

    /// <summary>
    /// Talks to the CAs of this machine; config is "server\CA name".
    /// </summary>
    public class CCertRequestClass : CCertRequest
    {
        private const int CR_DISP_ERROR = 0x00000001;
        private const int CR_DISP_DENIED = 0x00000002;
        private const int CR_DISP_ISSUED = 0x00000003;
        private const int CR_DISP_UNDER_SUBMISSION = 0x00000005;

        private const int RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);
        private const int NTE_BAD_SIGNATURE = unchecked((int)0x80090006);
        private const int CRYPT_E_ASN1_BADTAG = unchecked((int)0x8009310B);
        private const int CERTSRV_E_NO_REQUEST = unchecked((int)0x80094002);
        private const int CERTSRV_E_ADMIN_DENIED_REQUEST = unchecked((int)0x80094014);
        private const int CERTSRV_E_UNSUPPORTED_CERT_TYPE = unchecked((int)0x80094800);

        private const string TemplateAttribute = "CertificateTemplate:";

        private string folder;
        private string certificateAuthorityName;
        private int requestId;
        private int lastStatus;
        private string dispositionMessage = string.Empty;
        private string certificate = string.Empty;

        /// <summary>
        /// Submits a PKCS#10 request, base64 with or without its BEGIN/END lines, and returns the
        /// disposition; the request keeps the CA's next id.
        /// </summary>
        public int Submit(int flags, string request, string attributes, string config)
        {
            OpenCertificateAuthority(config);
            Pkcs10CertificationRequest csr;
            bool verified;
            try
            {
                csr = new Pkcs10CertificationRequest(Convert.FromBase64String(Regex.Replace(request, "-----[^-]*-----", string.Empty)));
                verified = csr.Verify();
            }
            catch (Exception exp)
            {
                throw new COMException("The request could not be decoded: " + exp.Message, CRYPT_E_ASN1_BADTAG);
            }
            if (!verified)
            {
                throw new COMException("The request's signature does not verify", NTE_BAD_SIGNATURE);
            }

            requestId = Directory.GetFiles(folder, "*.req").Length + 1;
            File.WriteAllBytes(RequestFile(".req"), csr.GetEncoded());
            string templatesFile = Path.Combine(folder, "templates");
            if (File.Exists(templatesFile))
            {
                string template = (attributes ?? string.Empty).Split('\n').Select(a => a.Trim())
                    .Where(a => a.StartsWith(TemplateAttribute, StringComparison.OrdinalIgnoreCase))
                    .Select(a => a.Substring(TemplateAttribute.Length)).FirstOrDefault();
                if (!File.ReadAllLines(templatesFile).Select(t => t.Trim()).Contains(template))
                {
                    return Deny(CERTSRV_E_UNSUPPORTED_CERT_TYPE, "The requested certificate template is not supported by this CA: " + template);
                }
            }
            return ApplyPolicy(csr);
        }

        /// <summary>
        /// Collects request requestId: issued gives its certificate, denied stays denied, and a pending
        /// request takes the CA's policy now.
        /// </summary>
        public int RetrievePending(int requestId, string config)
        {
            OpenCertificateAuthority(config);
            this.requestId = requestId;
            if (File.Exists(RequestFile(".cer")))
            {
                certificate = File.ReadAllText(RequestFile(".cer"));
                return CR_DISP_ISSUED;
            }
            if (File.Exists(RequestFile(".denied")))
            {
                string[] denial = File.ReadAllText(RequestFile(".denied")).Split('\n', 2);
                lastStatus = int.Parse(denial[0]);
                dispositionMessage = denial[1];
                return CR_DISP_DENIED;
            }
            if (!File.Exists(RequestFile(".req")))
            {
                lastStatus = CERTSRV_E_NO_REQUEST;
                dispositionMessage = "The CA has no request " + requestId;
                return CR_DISP_ERROR;
            }
            return ApplyPolicy(new Pkcs10CertificationRequest(File.ReadAllBytes(RequestFile(".req"))));
        }

        /// <summary>
        /// The issued certificate, base64 without header lines.
        /// </summary>
        public string GetCertificate(int flags)
        {
            return certificate;
        }

        public int GetRequestId()
        {
            return requestId;
        }

        public int GetLastStatus()
        {
            return lastStatus;
        }

        public string GetDispositionMessage()
        {
            return dispositionMessage;
        }

        /// <summary>
        /// Finds the CA folder that config names; another server is unreachable, an unknown CA name is
        /// an invalid argument.
        /// </summary>
        private void OpenCertificateAuthority(string config)
        {
            int split = config.IndexOf('\\');
            string server = split < 0 ? string.Empty : config.Substring(0, split);
            if (!server.Equals("localhost", StringComparison.OrdinalIgnoreCase) && !server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                throw new COMException("The RPC server is unavailable: [" + server + "]", RPC_S_SERVER_UNAVAILABLE);
            }
            certificateAuthorityName = config.Substring(split + 1);
            folder = Path.Combine(Path.GetTempPath(), "NETcertcli", certificateAuthorityName);
            if (!Directory.Exists(folder))
            {
                throw new ArgumentException("The server has no CA named [" + certificateAuthorityName + "]", nameof(config));
            }
        }

        private string RequestFile(string extension)
        {
            return Path.Combine(folder, requestId + extension);
        }

        /// <summary>
        /// Issues, pends or denies the current request as the CA's policy file says.
        /// </summary>
        private int ApplyPolicy(Pkcs10CertificationRequest csr)
        {
            string policyFile = Path.Combine(folder, "policy");
            string policy = File.Exists(policyFile) ? File.ReadAllText(policyFile).Trim() : "issue";
            if (policy == "pend")
            {
                dispositionMessage = "Taken under submission";
                return CR_DISP_UNDER_SUBMISSION;
            }
            if (policy == "deny")
            {
                return Deny(CERTSRV_E_ADMIN_DENIED_REQUEST, "Denied by the policy of CA " + certificateAuthorityName);
            }

            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(requestId));
            generator.SetIssuerDN(new X509Name("CN=" + certificateAuthorityName));
            generator.SetSubjectDN(csr.GetCertificationRequestInfo().Subject);
            generator.SetPublicKey(csr.GetPublicKey());
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            X509Certificate issued = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", LoadKey().Private));
            certificate = Convert.ToBase64String(issued.GetEncoded());
            File.WriteAllText(RequestFile(".cer"), certificate);
            dispositionMessage = "Issued";
            return CR_DISP_ISSUED;
        }

        private int Deny(int status, string message)
        {
            lastStatus = status;
            dispositionMessage = message;
            File.WriteAllText(RequestFile(".denied"), status + "\n" + message);
            return CR_DISP_DENIED;
        }

        /// <summary>
        /// The CA's key pair, made and kept in its folder on first use.
        /// </summary>
        private AsymmetricCipherKeyPair LoadKey()
        {
            string keyFile = Path.Combine(folder, "key");
            if (!File.Exists(keyFile))
            {
                RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
                keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
                using (StreamWriter writer = File.CreateText(keyFile))
                {
                    new PemWriter(writer).WriteObject(keyGenerator.GenerateKeyPair());
                }
            }
            using (StreamReader reader = File.OpenText(keyFile))
            {
                return (AsymmetricCipherKeyPair)new PemReader(reader).ReadObject();
            }
        }
    }
}
