/*
 * Drives MicrosoftEnterprisePKI and MicrosoftSAPKI through Enroll against a CA kept as a folder
 * under the temp path. Each test steers that CA by writing its `policy` or `templates` file before
 * or between calls. xUnit builds a new instance per test, so each test gets its own CA folder,
 * removed on Dispose, and its request ids start at 1. One CSR, made once for the class, is shared,
 * and issued results are checked by decoding the certificate's subject and issuer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.HPCM.Contract;
using IXVEVO.HPCM.Contract.Exception;
using log4net;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace HPCMMicrosoftPKI.Tests
{
    /// <summary>
    /// Calls the providers as the host does, against a CA of the NETcertcli stand-in that each test makes
    /// under a name of its own.
    /// </summary>
    public class ProviderTests : IDisposable
    {
        private const string Subject = "CN=printer01.example.com";
        /// <summary>
        /// Static, so the 2048-bit key and CSR are generated once rather than per test; the CA
        /// strips the PEM BEGIN/END lines before decoding.
        /// </summary>
        private static readonly string Csr = MakeCsr();

        private readonly string caName = "Test CA " + Guid.NewGuid().ToString("N");
        private readonly string caFolder;

        public ProviderTests()
        {
            caFolder = Path.Combine(Path.GetTempPath(), "NETcertcli", caName);
            // The CA rejects a config whose folder is missing, so it must exist before any Enroll;
            // an empty folder issues by default and lists no templates.
            Directory.CreateDirectory(caFolder);
        }

        public void Dispose()
        {
            Directory.Delete(caFolder, true);
        }

        [Fact]
        public void EnterpriseIssuesAtOnceWithAListedTemplateOnly()
        {
            // The CA now compares the request's CertificateTemplate attribute with these trimmed
            // lines; the test expects "Web Server" to be issued, while "Code Signing" is denied
            // and reaches the host as a fault wrapping SubmissionFailureException.
            File.WriteAllText(Path.Combine(caFolder, "templates"), "User\nWebServer\n");
            MicrosoftEnterprisePKI provider = Provider(new MicrosoftEnterprisePKI());

            CertificateEnrollResult result = provider.Enroll(EnrollData(provider, Csr, "localhost", caName, "Web Server"));

            Assert.Equal(EnrollmentStatus.Success, result.Status);
            AssertIssued(result);

            CertificateEnrollFaultException fault = Assert.Throws<CertificateEnrollFaultException>(() => provider.Enroll(EnrollData(provider, Csr, "localhost", caName, "Code Signing")));
            Assert.IsType<SubmissionFailureException>(fault.InnerException);
        }

        [Fact]
        public void StandalonePendsThenCollects()
        {
            // Under "pend" the CA stores request 1 without issuing it, and the provider is
            // expected to report Pending with the id in PkiResponseData.
            File.WriteAllText(Path.Combine(caFolder, "policy"), "pend");
            MicrosoftSAPKI provider = Provider(new MicrosoftSAPKI());
            CertificateEnrollData enrollData = EnrollData(provider, Csr, "localhost", caName);
            enrollData.ExtendedParams.Add("TemplateName", "Web Server");

            CertificateEnrollResult pending = provider.Enroll(enrollData);
            Assert.Equal(EnrollmentStatus.Pending, pending.Status);
            Assert.Empty(pending.SignedCertString);

            // Collecting applies the CA's current policy to a request with no certificate or
            // denial file, so switching to issue first makes request 1 be issued now.
            File.WriteAllText(Path.Combine(caFolder, "policy"), "issue");
            enrollData.ExtendedParams.Add("CertificateRequestId", pending.PkiResponseData["CertificateRequestId"]);
            CertificateEnrollResult collected = provider.Enroll(enrollData);

            Assert.Equal(EnrollmentStatus.Success, collected.Status);
            AssertIssued(collected);
        }

        [Theory]
        [InlineData("no enroll data")]
        [InlineData("empty CSR")]
        [InlineData("no CA name")]
        [InlineData("no template")]
        public void MissingParametersAreRefused(string missing)
        {
            MicrosoftEnterprisePKI provider = Provider(new MicrosoftEnterprisePKI());
            CertificateEnrollData enrollData = missing == "no enroll data" ? null : EnrollData(provider,
                missing == "empty CSR" ? string.Empty : Csr,
                "localhost",
                missing == "no CA name" ? null : caName,
                missing == "no template" ? null : "WebServer");

            Assert.Throws<ParametersNotAvalibleException>(() => provider.Enroll(enrollData));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("1")]
        public void AnotherServerIsUnavailable(string requestId)
        {
            MicrosoftSAPKI provider = Provider(new MicrosoftSAPKI());
            // This host is neither localhost nor the machine name, so the CA fails its server
            // check before reading the CA name or id; null tests submitting, "1" collecting.
            CertificateEnrollData enrollData = EnrollData(provider, Csr, "ca01.example.invalid", caName);
            AddRequestId(enrollData, requestId);

            Assert.Throws<ServerUnavailableException>(() => provider.Enroll(enrollData));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("1")]
        public void UnknownCertificateAuthorityNameFails(string requestId)
        {
            MicrosoftSAPKI provider = Provider(new MicrosoftSAPKI());
            // The machine name passes the server check, but no folder carries this CA name, so the
            // CA throws ArgumentException.
            CertificateEnrollData enrollData = EnrollData(provider, Csr, Environment.MachineName, caName + " missing");
            AddRequestId(enrollData, requestId);

            CertificateEnrollFaultException fault = Assert.Throws<CertificateEnrollFaultException>(() => provider.Enroll(enrollData));
            Assert.IsType<CertificateAuthorityNameException>(fault.InnerException);
        }

        [Theory]
        [InlineData("deny", typeof(SubmissionFailureDeniedException))]
        [InlineData("pend", typeof(CertificateEnrollFaultException))]
        public void CollectingAnUnissuedRequestFails(string policy, Type cause)
        {
            // Pending writes no denial file, so collecting applies the new policy: "deny" records
            // a denial, while "pend" leaves the request under submission, which collecting is
            // expected to treat as a fault.
            File.WriteAllText(Path.Combine(caFolder, "policy"), "pend");
            MicrosoftSAPKI provider = Provider(new MicrosoftSAPKI());
            CertificateEnrollData enrollData = EnrollData(provider, Csr, "localhost", caName);
            string requestId = provider.Enroll(enrollData).PkiResponseData["CertificateRequestId"];

            File.WriteAllText(Path.Combine(caFolder, "policy"), policy);
            AddRequestId(enrollData, requestId);

            CertificateEnrollFaultException fault = Assert.Throws<CertificateEnrollFaultException>(() => provider.Enroll(enrollData));
            Assert.IsType(cause, fault.InnerException);
        }

        private static T Provider<T>(T provider) where T : IPkiProvider
        {
            provider.Initialize(LogManager.GetLogger(typeof(ProviderTests)));
            return provider;
        }

        /// <summary>
        /// Enroll data whose extended parameters are the provider's own, in its order, given these values;
        /// a null value leaves that parameter out.
        /// </summary>
        private static CertificateEnrollData EnrollData(IPkiProviderInfo provider, string csr, params string[] values)
        {
            return new CertificateEnrollData
            {
                ClientRequestId = Guid.NewGuid().ToString(),
                PkiProviderName = provider.PkiProviderName,
                CsrString = csr,
                ExtendedParams = provider.ExtendedParameters.Zip(values)
                    .Where(parameter => parameter.Second != null)
                    .ToDictionary(parameter => parameter.First.Name, parameter => parameter.Second)
            };
        }

        private static void AddRequestId(CertificateEnrollData enrollData, string requestId)
        {
            if (requestId != null)
            {
                enrollData.ExtendedParams.Add("CertificateRequestId", requestId);
            }
        }

        private void AssertIssued(CertificateEnrollResult result)
        {
            // The CA returns bare base64 without header lines; the issuer check ties the
            // certificate to this test's own CA.
            X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(result.SignedCertString));
            Assert.Equal(Subject, certificate.Subject);
            Assert.Equal("CN=" + caName, certificate.Issuer);
        }

        private static string MakeCsr()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair key = generator.GenerateKeyPair();
            // Signed with the request's own private key, so the CA's signature check passes. The
            // line breaks added by InsertLineBreaks are whitespace that Convert.FromBase64String
            // ignores.
            Pkcs10CertificationRequest request = new Pkcs10CertificationRequest("SHA256WithRSA", new X509Name(Subject), key.Public, null, key.Private);
            return "-----BEGIN CERTIFICATE REQUEST-----\r\n"
                + Convert.ToBase64String(request.GetEncoded(), Base64FormattingOptions.InsertLineBreaks)
                + "\r\n-----END CERTIFICATE REQUEST-----\r\n";
        }
    }
}
