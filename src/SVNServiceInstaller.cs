/*
 * Registers the program as a Windows service when an installer tool runs, which finds this class
 * through RunInstaller(true). The constructor adds a process installer that runs the service under
 * the Network Service account, and a service installer that sets its name and description and
 * makes it start automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Jalvimex.Subversion.ShadowCopy
{
    [RunInstaller(true)]
    public class SVNServiceInstaller : System.Configuration.Install.Installer
    {
        private ServiceInstaller serviceInstaller = new ServiceInstaller();
        private ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();

        public SVNServiceInstaller()
        {
            processInstaller.Account = ServiceAccount.NetworkService;

            serviceInstaller.DisplayName = "SVN Shadow Copy Service";
            serviceInstaller.ServiceName = "SVNShadowCopyService";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.Description = "Provides shadow copying services for the subversion repositories on the local computer.";

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
