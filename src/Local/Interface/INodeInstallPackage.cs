using System;

namespace Local.Interface
{
    /// <summary>
    /// Installs npm packages into ./CloudFunctions.
    /// </summary>
    public interface INodeInstallPackage
    {
        void InstallPackages(Action<object> callback, string[] packages);
    }
}
