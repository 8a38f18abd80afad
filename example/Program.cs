/*
 * Runs one enrollment from the command line the way a host would: it builds every public
 * IPkiProvider class of the HPCMMicrosoftPKI assembly, picks the one named by the first argument,
 * prints what that provider reports about itself, then enrolls the CSR file with it. Logging is
 * configured before Initialize, so the provider's log output reaches the console. Only the Enroll
 * call is guarded, and its result or exception becomes the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.HPCM.Contract;
using log4net;
using log4net.Config;

namespace HPCMMicrosoftPKI.Example
{
    /// <summary>
    /// Does the host's part: loads the providers of HPCMMicrosoftPKI, describes the one named, hands it a
    /// logger and enrolls a CSR with it.
    /// Arguments: provider name, CSR file, then Name=Value extended parameters.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: <provider name> <CSR file> [Name=Value ...]");
                return 1;
            }

            // As the host finds plug-ins: every public class of the assembly that implements IPkiProvider.
            List<IPkiProvider> providers = Assembly.Load("HPCMMicrosoftPKI").GetExportedTypes()
                .Where(type => type.IsClass && typeof(IPkiProvider).IsAssignableFrom(type))
                .Select(type => (IPkiProvider)Activator.CreateInstance(type))
                .ToList();
            // The name must match exactly, case included, and the first match wins. Every provider
            // found must also implement IPkiProviderInfo for this cast to succeed.
            IPkiProvider provider = providers.FirstOrDefault(p => ((IPkiProviderInfo)p).PkiProviderName == args[0]);
            if (provider == null)
            {
                Console.WriteLine("No provider named " + args[0] + "; the providers are: " + string.Join(", ", providers.Select(p => ((IPkiProviderInfo)p).PkiProviderName)));
                return 1;
            }
            IPkiProviderInfo info = (IPkiProviderInfo)provider;
            Console.WriteLine("Provider: " + info.PkiProviderName);
            Console.WriteLine("Authentication type: " + info.PKIAuthenticationType);
            Console.WriteLine("Can generate CSR: " + info.CanGenerateCsr);
            Console.WriteLine("Extended parameters: " + string.Join(", ", info.ExtendedParameters.Select(p => p.Name)));

            // BasicConfigurator attaches a console appender to the entry assembly's repository, so
            // the logger passed to Initialize writes to the console.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            provider.Initialize(LogManager.GetLogger(typeof(Program)));

            // Each trailing argument splits at its first '=' only, so "TemplateName=A=B" gives the
            // key TemplateName and the value "A=B". An argument without '=', or a repeated name,
            // throws here, outside the try.
            CertificateEnrollData enrollData = new CertificateEnrollData
            {
                ClientRequestId = Guid.NewGuid().ToString(),
                PkiProviderName = info.PkiProviderName,
                CsrString = File.ReadAllText(args[1]),
                ExtendedParams = args.Skip(2).Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1])
            };
            try
            {
                CertificateEnrollResult result = provider.Enroll(enrollData);
                Console.WriteLine("Status: " + result.Status);
                Console.WriteLine("Message: " + result.Message);
                foreach (KeyValuePair<string, string> pair in result.PkiResponseData)
                {
                    Console.WriteLine(pair.Key + ": " + pair.Value);
                }
                Console.WriteLine("SignedCertString: " + result.SignedCertString);
                // Returns 0 whenever Enroll returns, so a Pending or Failed status still exits
                // with 0.
                return 0;
            }
            catch (Exception exp)
            {
                // Prints one level of inner exception because the contract's exceptions carry the
                // underlying cause as their inner exception.
                Console.WriteLine(exp.GetType().Name + ": " + exp.Message);
                if (exp.InnerException != null)
                {
                    Console.WriteLine("Inner " + exp.InnerException.GetType().Name + ": " + exp.InnerException.Message);
                }
                return 1;
            }
        }
    }
}
