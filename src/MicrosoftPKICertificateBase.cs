using IXVEVO.HPCM.Contract;
using IXVEVO.HPCM.Contract.Exception;
using log4net;
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Runtime.InteropServices;

namespace HPCMMicrosoftPKI
{
    /// <summary>
    /// Shared enrollment logic for both providers: submits a CSR to a Microsoft CA through the
    /// CertCli COM interface, or collects a pending certificate by request id. Results are held in
    /// instance fields between calls.
    /// </summary>
    internal class MicrosoftPKICertificateBase
    {
        private const int CR_OUT_CHAIN = 0x100; // bit will cause full chain to be built
        private const int CA_SIGNATURE_CERTIFICATE = 0;        // Signature Certificate
        private const int CA_EXCHANGE_CERTIFICATE = 1;        // Key Exch Certificate
        #region From Certbcli.h

        // Disposition values returned by GetDisposition():

        private const int CR_DISP_INCOMPLETE = 0;        // request did not complete
        private const int CR_DISP_ERROR = 0x00000001;        // request failed
        private const int CR_DISP_DENIED = 0x00000002;        // request was denied
        private const int CR_DISP_ISSUED = 0x00000003;        // cert issued
        private const int CR_DISP_ISSUED_OUT_OF_BAND = 0x00000004;        // cert was issued separately
        private const int CR_DISP_UNDER_SUBMISSION = 0x00000005;        // taken under submission
        private const int CR_DISP_REVOKED = 0x00000006;        // cert was revoked

        private const int CCP_DISP_INVALID_SERIALNBR = 0x00000007;        // parse of CCat failed
        private const int CCP_DISP_CONFIG = 0x00000008;        // could not load external test policy lib 
        private const int CCP_DISP_DB_FAILED = 0x00000009;        // unable to save CCatalog in database


        private const int CR_IN_BASE64HEADER = 0;        // "-----BEGIN CERTIFICATE-----"
        private const int CR_IN_BASE64 = 0x1;              // just base64 w/o hdrs	

        private const int CR_IN_BINARY = 0x2;              // just binary encoded

        /**if we can figure out and encodes the input**/
        private const int CR_IN_ENCODEANY = 0xff;

        private const int CR_OUT_BASE64HEADER = 0;              // "-----BEGIN CERTIFICATE-----"
        private const int CR_OUT_BASE64 = 0x1;          // just base64 encoded certificate

        private const int CR_OUT_BINARY = 0x2;              // just binary

        // Request Input Format

        private const int CR_IN_FORMATANY = 0;           // we should try to figure it out 
        private const int CR_IN_PKCS10 = 0x100;         // CertSrv will build the cert from PKCS10 encoding
        private const int CR_IN_KEYGEN = 0x200;         // CertSrv will build the cert from PKCS10 hybrid
        private const int CR_IN_PKCS7 = 0x300;         // CertSrv will exchange cert from PKCS7 encoding

        private const int CR_IN_CMC = 0x400;         // Request is in CRYPT_CMC_DATA encoded format.

        private const int AT_KEYEXCHANGE = 1;
        private const int CRYPT_EXPORTABLE = 0x00000001;

        #endregion

        private const string CRYPTOGRAHIC_SERVICE_PROVIDER = "Microsoft Enhanced Cryptographic Provider v1.0";

        private string certificateAuthorityServer;
        private string certificateAuthorityName;
        private string signedCertificateString;
        private int requestId;
        private string certRequest;
        private string templateName;

        private ILog Logger;

        private const string CertificateAuthorityServer = "CertificateAuthorityServer";
        private const string CertificateAuthorityName = "CertificateAuthorityName";
        private const string TemplateName = "TemplateName";
        private const string CertificateRequestId = "CertificateRequestId";

        /// <summary>
        /// Method communicates with MS PKI using MS APIs and fetches the Certificate 
        /// </summary>
        /// <param name="request"></param>
        /// <param name="certificateServer"></param>
        /// <param name="certFormat"></param>
        /// <param name="attribute"></param>
        /// <param name="certificate"></param>
        /// <param name="requestId"></param>
        /// <returns></returns>
        internal int SubmitCertRequestAndGetCertificate(
            string request,
            string certificateServer,
            int certFormat,
            string attribute,
            out string certificate,
            out int requestId)
        {

            // A fresh COM request object per submission, so disposition and request id refer only
            // to this request.
            NETcertcli.CCertRequest objRequest = new NETcertcli.CCertRequestClass();
            requestId = 0;
            certificate = string.Empty;
            // The request encoding is left for Certificate Services to detect; certFormat is the
            // CR_OUT_* form of the certificate returned.
            int disposition = objRequest.Submit(CR_IN_ENCODEANY, request, attribute, certificateServer);
            if (disposition == CR_DISP_ISSUED)
            {
                certificate = objRequest.GetCertificate(certFormat);
                // The request id is read only when issued or pending; any other disposition throws
                // with the CA's message and last status.
                requestId = objRequest.GetRequestId();
            }
            else if (CR_DISP_UNDER_SUBMISSION == disposition)
            {
                requestId = objRequest.GetRequestId();
            }
            else
            {
                string message;
                int errCode = objRequest.GetLastStatus();
                message = objRequest.GetDispositionMessage();
                throw new SubmissionFailureException("The certificate request submission failed: " + message + ", Last status: " + errCode.ToString());
            }

            return disposition;
        }

        /// <summary>
        /// Method tries to communicate with MS PKI for pending certificate requests
        /// </summary>
        /// <param name="certificateServer"></param>
        /// <param name="requestId"></param>
        /// <param name="signedCertificateString"></param>
        /// <returns></returns>
        public bool RetrievePendingCertificateJetdirectCsr(string certificateServer, int requestId, out string signedCertificateString)
        {
            signedCertificateString = string.Empty;
            int disposition = CR_DISP_ERROR;
            try
            {
                // Error code -2147023174 (0x800706BA) is the RPC server unavailable status; other
                // COM errors are rethrown to the caller unchanged.
                disposition = CheckPendingCertRequest(requestId, certificateServer, CR_OUT_BASE64, out signedCertificateString);
            }
            catch (COMException exp)
            {
                if (exp.ErrorCode == -2147023174)
                {
                    throw new ServerUnavailableException("The certificate server is unavailable: [" + certificateServer + "] This could be because that certificate server name is not a valid computer name or it cannot be accessed.", exp);
                }
                throw;
            }
            catch (ArgumentException argExp)
            {
                throw new CertificateAuthorityNameException("The Certificate Authority part of the certificate server is invalid: [" + certificateServer + "]", argExp);
            }

            // Pending, denied and incomplete results throw inside CheckPendingCertRequest, so
            // false here comes from a pending request.
            return (disposition == CR_DISP_ISSUED);

        }
        /// <summary>
        /// Returns the disposition only for issued or under submission; incomplete, denied and
        /// every other status throw with the CA's message and last status.
        /// </summary>
        internal int CheckPendingCertRequest(int requestId, string certificateServer, int certFormat, out string certificate)
        {
            NETcertcli.CCertRequest request = new NETcertcli.CCertRequestClass();
            certificate = string.Empty;
            // Collects a request previously left pending by the CA, using the id from the earlier
            // submission.
            int disposition = request.RetrievePending(requestId, certificateServer);

            if (disposition == CR_DISP_ISSUED)
            {
                // Successfully issued. Build out the response.

                certificate = request.GetCertificate(certFormat);

            }
            else
            {
                if (CR_DISP_INCOMPLETE == disposition)
                {
                    string message;
                    int errCode = request.GetLastStatus();
                    message = request.GetDispositionMessage();
                    throw new SubmissionFailureIncompleteException("The certificate request submission was incomplete: " + message + ", Last status: " + errCode.ToString());
                }
                else if (CR_DISP_DENIED == disposition)
                {
                    string message;
                    int errCode = request.GetLastStatus();
                    message = request.GetDispositionMessage();
                    throw new SubmissionFailureDeniedException("The certificate request submission was denied: " + message + ", Last status: " + errCode.ToString());
                }
                else if (CR_DISP_UNDER_SUBMISSION != disposition)
                {
                    string message;
                    int errCode = request.GetLastStatus();
                    message = request.GetDispositionMessage();
                    throw new SubmissionFailureException("The certificate request submission failed: " + message + ", Last status: " + errCode.ToString());
                }
            }


            return disposition;
        }

        /// <summary>
        /// Method tries to fetch the Certificate from MS CA using MS PKI APIs
        /// </summary>
        /// <param name="certificateServer"></param>
        /// <param name="csr"></param>
        /// <param name="templateName"></param>
        /// <param name="signedCertificate"></param>
        /// <param name="requestId"></param>
        /// <param name="certRequest"></param>
        /// <returns></returns>
        internal bool GetJetdirectIdentityCertUsingJetdirectRequest(string certificateServer, string csr, string templateName, out string signedCertificate, out int requestId, out string certRequest)
        {
            int disposition;
            try
            {
                //try to parse the request and submit
                certRequest = csr;
                // Null template means standalone: no attribute is sent. For enterprise, spaces are
                // removed so a display name such as "Web Server" is sent as "WebServer".
                if (templateName == null) {
                    disposition = SubmitCertRequestAndGetCertificate(csr, certificateServer, CR_OUT_BASE64, null, out signedCertificate, out requestId);
                }
                else {
                    templateName = templateName.Replace(" ", "");
                    string attribute = "CertificateTemplate:" + templateName;
                    disposition = SubmitCertRequestAndGetCertificate(csr, certificateServer, CR_OUT_BASE64, attribute, out signedCertificate, out requestId);
                }
            }
            catch (COMException exp)
            {
                if (exp.ErrorCode == -2147023174)
                {
                    Logger.Error("The certificate server is unavailable: [" + certificateServer + "] This could be because that certificate server name is not a valid computer name or it cannot be accessed.", exp);
                    throw new ServerUnavailableException("The certificate server is unavailable: [" + certificateServer + "] This could be because that certificate server name is not a valid computer name or it cannot be accessed.", exp);
                }
                Logger.Error("Failure in fetching the certificate from the server", exp);
                // Other COM errors are logged and rethrown to the caller unchanged.
                throw exp;
            }
            catch (SecurityNegotiationException exp)
            {
                Logger.Error("This exception might occur when network service does not have access to the RA Certificate private key, Exception = " + exp);
                throw new WebServiceConnectionException("Failure while connecting to Microsoft PKI", exp);
            }
            catch (FaultException exp)
            {
                Logger.Error("Certificate Enrollment request to Microsoft PKI failed, Exception = " + exp);
                throw new CertificateEnrollFaultException("Certificate Enrollment request to Microsoft PKI failed", exp);
            }
            catch (TimeoutException exp)
            {
                Logger.Error("The certificate profile request timed out, Exception = " + exp);
                throw new RequestTimedOutException(false, "The certificate profile request timed out", exp);
            }
            catch (CertificateEnrollFaultException faultException)
            {
                Logger.Error("Failure in fetching the certificate profile details from Microsoft PKI" + faultException);
                throw new CertificateEnrollFaultException("Failure in fetching the certificate profile details from Microsoft PKI", faultException);
            }
            catch (ArgumentException argExp)
            {
                Logger.Error("The Certificate Authority part of the certificate server is invalid: [" + certificateServer + "]", argExp);
                throw new CertificateAuthorityNameException("The Certificate Authority part of the certificate server is invalid: [" + certificateServer + "]", argExp);
            }
            
            // Only issued returns true; under submission returns false with a nonzero request id
            // that the caller stores for later retrieval.
            return (disposition == CR_DISP_ISSUED);
        }

        /// <summary>
        /// Enroll method takes the Certificate enroll data and fetches the Certificate from Microsoft PKI CA.
        /// For MS enterprise provider paramters such as TemplateName and CA server name and name are required and 
        /// for Microsoft StandAlone provider paramters which are required for enrollment are CA server name and CA name.
        /// </summary>
        /// <param name="certificateEnrollData">Encapsulates certificate data required for enrollment</param>
        /// <returns>Certificate enroll result encapsulates the certificate which is fetched from the CA</returns>
        internal void EnrollCertificate(CertificateEnrollData certificateEnrollData, bool isMicrosoftSA, out CertificateEnrollResult result)
        {
            // Checks run before any call to the CA; an empty dictionary is treated the same as a
            // missing one.
            if (certificateEnrollData.ExtendedParams == null || certificateEnrollData.ExtendedParams.Count() <= 0)
            {
                Logger.Error("Extended Parameters shouldn't be null");
                throw new ParametersNotAvalibleException("Extended Parameters shouldn't be null");
            }
            certificateEnrollData.ExtendedParams.TryGetValue(CertificateAuthorityServer, out certificateAuthorityServer);
            certificateEnrollData.ExtendedParams.TryGetValue(CertificateAuthorityName, out certificateAuthorityName);
            certificateEnrollData.ExtendedParams.TryGetValue(TemplateName, out templateName);
            // TemplateName is mandatory only for the enterprise provider; CA name, CA server and
            // CSR are always required.
            if (string.IsNullOrEmpty(certificateAuthorityName) || string.IsNullOrEmpty(certificateAuthorityServer) || string.IsNullOrEmpty(certificateEnrollData.CsrString) || (!isMicrosoftSA && (string.IsNullOrEmpty(templateName) )))
            {
                throw new ParametersNotAvalibleException("Requested extended parameters are unavailable");
            }

            // Certificate Services expects the config string as "server\CA name", e.g. "ca01" and
            // "Corp CA" give "ca01\Corp CA".
            string certificateServer = certificateAuthorityServer + "\\" + certificateAuthorityName;
            string requestIdStringTemp = "";
            certificateEnrollData.ExtendedParams.TryGetValue(CertificateRequestId, out requestIdStringTemp);
            // The result starts as Failed and becomes Success or Pending only after the CA call
            // returns without throwing.
            result = new CertificateEnrollResult(certificateEnrollData.ClientRequestId);
            if (!string.IsNullOrEmpty(certificateEnrollData.PkiProviderName))
            {
                result.PkiProviderName = certificateEnrollData.PkiProviderName;
            }
            result.Status = EnrollmentStatus.Failed;
            try
            {
                //If a request id is present, retrieve the pending certificate, otherwise submit the signing request
                if (!string.IsNullOrEmpty(requestIdStringTemp))
                {
                    int requestIdTemp;
                    // A non-numeric id parses to 0 and is still sent to the CA.
                    int.TryParse(requestIdStringTemp, out requestIdTemp);
                    if (!string.IsNullOrEmpty(certificateAuthorityServer) && !string.IsNullOrEmpty(certificateAuthorityName))
                    {
                        RetrievePendingCertificateJetdirectCsr(certificateServer, requestIdTemp, out signedCertificateString);
                    }
                    else
                    {
                        throw new ParametersNotAvalibleException("Can't process certificate signing request with empty server details");
                    }
                    // If the request is still pending, no certificate comes back, so this call
                    // fails rather than reporting Pending again.
                    if (string.IsNullOrEmpty(signedCertificateString))
                    {
                        Logger.Error("Cannot retrieve certificate from pending request, Signed certificate from PKI is empty");
                        throw new CertificateEnrollFaultException("Cannot retrieve certificate from pending request, Signed certificate from PKI is empty");
                    }
                    result.Status = EnrollmentStatus.Success;
                    result.Message = "Enrollment Success";
                    Logger.Debug("Microsoft - Enrollment Success for Request - " + certificateEnrollData.ClientRequestId);
                }
                else
                {
                    if(isMicrosoftSA)
                    {
                        // For standalone the template is cleared even if supplied, so no
                        // CertificateTemplate attribute reaches the CA.
                        templateName = null;
                    }
                    // CRLF line breaks are removed from the CSR before submission.
                    string formattedCSR = certificateEnrollData.CsrString.Replace("\r\n", string.Empty);
                    if (!string.IsNullOrEmpty(certificateAuthorityServer) && !string.IsNullOrEmpty(certificateAuthorityName))
                    {
                        GetJetdirectIdentityCertUsingJetdirectRequest(certificateServer, formattedCSR, templateName, out signedCertificateString, out requestId, out certRequest);
                    }
                    else
                    {
                        throw new ParametersNotAvalibleException("Requested parameters are unavailable");
                    }
                    result.Status = EnrollmentStatus.Success;
                    result.Message = "Enrollment Success";
                    if (!string.IsNullOrEmpty(signedCertificateString))
                    {
                        Logger.Debug("Microsoft - Enrollment Success for Request -- " + certificateEnrollData.ClientRequestId);
                    }
                    // An empty certificate after a successful submit means the CA queued the
                    // request; the request id is returned so a later call can collect it.
                    if (string.IsNullOrEmpty(signedCertificateString))
                    {
                        result.PkiResponseData.Add(CertificateRequestId, requestId.ToString());
                        result.Status = EnrollmentStatus.Pending;
                        result.Message = "Enrollment Pending";
                        Logger.Debug("Microsoft - Enrollment Pending for Request --- " + certificateEnrollData.ClientRequestId);
                    }
                }

                // Holds the issued certificate, or empty when pending.
                result.SignedCertString = signedCertificateString;
            }
            catch (ParametersNotAvalibleException exp)
            {
                Logger.Error("Requested parameters are unavailable unavailable, Exception = " + exp);
                throw exp;
            }
        }

        /// <summary>
        /// Logger
        /// </summary>
        /// <param name="logger">Logger Instance</param>
        public void Initialize(ILog logger)
        {
            this.Logger = logger;
        }
    }
}
