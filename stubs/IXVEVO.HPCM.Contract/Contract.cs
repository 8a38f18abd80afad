// Stand-in for the contract assembly IXVEVO.HPCM.Contract, which the certificate-management host
// hands to its PKI provider plug-ins. The host is not here; this holds only what HPCMMicrosoftPKI uses.
using System.Collections.Generic;
using log4net;

namespace IXVEVO.HPCM.Contract
{
    /// <summary>
    /// A PKI provider as the host calls it: it is given a logger, then enrolls certificates.
    /// </summary>
    public interface IPkiProvider
    {
        /// <summary>
        /// Enrolls the CSR in the enroll data with the CA, or collects a pending request.
        /// </summary>
        CertificateEnrollResult Enroll(CertificateEnrollData certificateEnrollData);

        /// <summary>
        /// Hands the provider the host's logger.
        /// </summary>
        void Initialize(ILog logger);
    }

    /// <summary>
    /// What the host reads to describe a PKI provider.
    /// </summary>
    public interface IPkiProviderInfo
    {
        /// <summary>
        /// The extended parameters that enrollment asks for.
        /// </summary>
        List<PkiExtendedParamters> ExtendedParameters { get; }

        /// <summary>
        /// How the RA client authenticates.
        /// </summary>
        AuthenticationType PKIAuthenticationType { get; }

        /// <summary>
        /// The provider's name.
        /// </summary>
        string PkiProviderName { get; }

        /// <summary>
        /// Whether the provider can generate the CSR itself.
        /// </summary>
        bool CanGenerateCsr { get; }
    }

    /// <summary>
    /// One extended parameter that a provider asks for.
    /// </summary>
    public class PkiExtendedParamters
    {
        public string Name { get; set; }

        public PkiParamDataType PkiParamterDataType { get; set; }
    }

    public enum PkiParamDataType
    {
        String
    }

    public enum AuthenticationType
    {
        ClientCertificate
    }

    public enum EnrollmentStatus
    {
        Success,
        Failed,
        Pending
    }

    /// <summary>
    /// What the host hands to Enroll.
    /// </summary>
    public class CertificateEnrollData
    {
        public string ClientRequestId { get; set; }

        public string PkiProviderName { get; set; }

        public string CsrString { get; set; }

        public Dictionary<string, string> ExtendedParams { get; set; }
    }

    /// <summary>
    /// What Enroll gives back to the host.
    /// </summary>
    public class CertificateEnrollResult
    {
        public CertificateEnrollResult(string clientRequestId)
        {
            ClientRequestId = clientRequestId;
            PkiResponseData = new Dictionary<string, string>();
        }

        public string ClientRequestId { get; set; }

        public string PkiProviderName { get; set; }

        public EnrollmentStatus Status { get; set; }

        public string Message { get; set; }

        public string SignedCertString { get; set; }

        public Dictionary<string, string> PkiResponseData { get; set; }
    }
}
