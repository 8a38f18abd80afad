// Stand-in for the exceptions of the contract assembly IXVEVO.HPCM.Contract that HPCMMicrosoftPKI throws;
// each has only the constructors that the plug-in calls.
namespace IXVEVO.HPCM.Contract.Exception
{
    /// <summary>
    /// Enrollment lacks enroll data, the CSR or an extended parameter.
    /// </summary>
    public class ParametersNotAvalibleException : System.Exception
    {
        public ParametersNotAvalibleException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The certificate server cannot be reached.
    /// </summary>
    public class ServerUnavailableException : System.Exception
    {
        public ServerUnavailableException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Enrollment with the CA failed.
    /// </summary>
    public class CertificateEnrollFaultException : System.Exception
    {
        public CertificateEnrollFaultException(string message)
            : base(message)
        {
        }

        public CertificateEnrollFaultException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The certificate server has no CA of that name.
    /// </summary>
    public class CertificateAuthorityNameException : System.Exception
    {
        public CertificateAuthorityNameException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The CA did not complete the request.
    /// </summary>
    public class SubmissionFailureIncompleteException : System.Exception
    {
        public SubmissionFailureIncompleteException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The CA denied the request.
    /// </summary>
    public class SubmissionFailureDeniedException : System.Exception
    {
        public SubmissionFailureDeniedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The CA failed the request.
    /// </summary>
    public class SubmissionFailureException : System.Exception
    {
        public SubmissionFailureException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The connection to the PKI's web service failed.
    /// </summary>
    public class WebServiceConnectionException : System.Exception
    {
        public WebServiceConnectionException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The request to the PKI timed out.
    /// </summary>
    public class RequestTimedOutException : System.Exception
    {
        /// <param name="retry">Whether the request may be tried again.</param>
        public RequestTimedOutException(bool retry, string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
