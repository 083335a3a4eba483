// Stand-in for ClickOnce deployment (System.Deployment.Application), which Mono does not have:
// its System.Deployment.dll is empty. It declares only the members that Util.CheckForUpdates uses
// and answers as for a copy that ClickOnce did not install: IsNetworkDeployed is false, and
// CurrentDeployment throws InvalidDeploymentException. Used on builds outside Windows only.
namespace System.Deployment.Application
{
    using System;

    public class ApplicationDeployment
    {
        private ApplicationDeployment()
        {
        }

        public static bool IsNetworkDeployed
        {
            get { return false; }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidDeploymentException("Application identity is not set."); }
        }

        public UpdateCheckInfo CheckForDetailedUpdate()
        {
            throw new InvalidDeploymentException("Application identity is not set.");
        }

        public bool Update()
        {
            throw new InvalidDeploymentException("Application identity is not set.");
        }
    }

    public class UpdateCheckInfo
    {
        private UpdateCheckInfo()
        {
        }

        public bool UpdateAvailable { get; private set; }

        public bool IsUpdateRequired { get; private set; }

        public Version MinimumRequiredVersion { get; private set; }
    }

    public class DeploymentDownloadException : Exception
    {
        public DeploymentDownloadException(string message) : base(message)
        {
        }
    }

    public class InvalidDeploymentException : Exception
    {
        public InvalidDeploymentException(string message) : base(message)
        {
        }
    }
}
