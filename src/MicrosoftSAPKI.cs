using System;
using System.Collections.Generic;
using IXVEVO.HPCM.Contract;
using IXVEVO.HPCM.Contract.Exception;
using log4net;

namespace HPCMMicrosoftPKI
{
    /// <summary>
    /// Standalone provider: enrolls against a standalone CA, so no certificate template is required
    /// or sent; only the CA server and CA name are read from the extended parameters.
    /// </summary>
    public class MicrosoftSAPKI : IPkiProvider, IPkiProviderInfo
    {
        private ILog Logger;
        private MicrosoftPKICertificateBase objMicrosoftPKICertificateBase;
        private const string CertificateAuthorityServer = "CertificateAuthorityServer";
        private const string CertificateAuthorityName = "CertificateAuthorityName";
        private const string ProviderName = "MSStandalone";

        public MicrosoftSAPKI()
        {
            // One base instance per provider; it stores the CA details and the last result in
            // fields, so concurrent Enroll calls on the same provider share that state.
            objMicrosoftPKICertificateBase = new MicrosoftPKICertificateBase();
        }

        #region IPKIProviderInfo implementation

        /// <summary>
        /// Represents the list of extended parameters required for enrollment and status check operation
        /// </summary>
        public List<PkiExtendedParamters> ExtendedParameters
        {
            get
            {
                // A new list is built on each read, so callers may change it without affecting the
                // provider; the names must match the keys the base looks up.
                return new List<PkiExtendedParamters>
                {
                    new PkiExtendedParamters {Name = CertificateAuthorityServer, PkiParamterDataType = PkiParamDataType.String},
                    new PkiExtendedParamters {Name = CertificateAuthorityName, PkiParamterDataType = PkiParamDataType.String}
                };
            }
        }

        /// <summary>
        /// Represents authentication type required for RA client
        /// </summary>
        public AuthenticationType PKIAuthenticationType
        {
            get
            {
                // The RA client must authenticate with a client certificate for this provider.
                return AuthenticationType.ClientCertificate;
            }
        }

        /// <summary>
        /// Represents pki provider name
        /// </summary>
        public string PkiProviderName
        {
            get { return ProviderName; }
        }

        /// <summary>
        /// Ecncapsulates whether Microsoft MS provider can generate CSR
        /// </summary>
        public bool CanGenerateCsr
        {
            // The CSR must be supplied by the caller; this provider only submits it.
            get { return false; }
        }

        #endregion IPKIProviderInfo implementation

        #region IPKIProvider implementation

        /// <summary>
        /// Enroll method takes the Certificate enroll data and fetches the Certificate from Microsoft MS PKI CA.
        /// </summary>
        /// <param name="certificateEnrollData">Encapsulates certificate data required for enrollment</param>
        /// <returns>Certificate enroll result encapsulates the certificate which is fetched from the CA</returns>
        public CertificateEnrollResult Enroll(CertificateEnrollData certificateEnrollData)
        {
            CertificateEnrollResult objCertificateEnrollResult;
            // True selects standalone behaviour in the base: the template is neither required nor
            // sent.
            bool isMicrosoftSA = true;
            // Passes the current logger on each call, so Initialize must run before Enroll or the
            // base logs through a null logger.
            objMicrosoftPKICertificateBase.Initialize(Logger);
            try
            {
                // A null enroll data is turned into ParametersNotAvalibleException here, before
                // the base dereferences it.
                if (certificateEnrollData != null)
                {
                    objMicrosoftPKICertificateBase.EnrollCertificate(certificateEnrollData, isMicrosoftSA,out objCertificateEnrollResult);
                }
                else
                {
                    Logger.Error("Empty Certificate Enroll Data and Certicate signing request failed");
                    throw new ParametersNotAvalibleException("Certificate Enroll Data shouldn't be empty");
                }
                return objCertificateEnrollResult;
            }
            catch (ParametersNotAvalibleException exception)
            {
                Logger.Error("Requested parameters are unavailable, Exception = " + exception);
                throw new ParametersNotAvalibleException("Requested parameters are unavailable, Exception = " + exception);
            }
            catch (ServerUnavailableException e)
            {
                Logger.Error("Failure in Connecting to the Certificate Server, Server Unavailable" + e);
                throw new ServerUnavailableException("Failure in Connecting to the Certificate Server, Server Unavailable", e);
            }
            catch (Exception e)
            {
                Logger.Error("Failure in fetching the Certificate" + e);
                throw new CertificateEnrollFaultException("Failure in fetching the Certificate", e);
            }
        }

        /// <summary>
        /// Logger
        /// </summary>
        /// <param name="logger"></param>
        public void Initialize(ILog logger)
        {
            this.Logger = logger;
        }

        #endregion IPKIProvider implementation

    }
}
