// Заменитель System.Deployment.Application.ApplicationDeployment (ClickOnce) для Mono,
// где System.Deployment.dll пуст. Программа здесь не развёрнута через ClickOnce:
// IsNetworkDeployed всегда false, CurrentDeployment.CurrentVersion — версия сборки.
using System.Reflection;

namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        public static bool IsNetworkDeployed => false;

        public static ApplicationDeployment CurrentDeployment { get; } = new ApplicationDeployment();

        public Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version;
    }
}
