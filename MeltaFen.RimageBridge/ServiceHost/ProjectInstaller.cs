/*
 * Registers the bridge as a Windows service when run through the .NET installer tooling: the
 * RunInstaller attribute lets that tooling find this class, which hands it a process installer and
 * a service installer.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace MeltaFen.RimageBridge.ServiceHost
{
    [RunInstaller(true)]
    public sealed class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };

            // ServiceName must equal RimageBridgeService.WindowsServiceName so the installed
            // service matches the name the service sets for itself.
            ServiceInstaller serviceInstaller = new ServiceInstaller
            {
                ServiceName = "MeltaFenRimageBridge",
                DisplayName = "MeltaFen Rimage Bridge",
                Description = "Maintains the persistent connection to the Rimage Messaging Server and processes MeltaFen disc-publishing jobs from the filesystem queue.",
                StartType = ServiceStartMode.Automatic
            };

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
