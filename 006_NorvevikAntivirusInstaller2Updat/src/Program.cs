/*
 * Installs or removes Windows app packages through PackageManager and reports the outcome as an
 * exit code: 0 on success, 1 for an unknown command or too few arguments, 2 when any step throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace Norvevik.Antivirus.Installer2.Updater;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 0) return 1;
        var command = args[0].ToLowerInvariant();

        try
        {
            var manager = new PackageManager();

            if (command == "add" && args.Length >= 3)
            {
                // Argument order is add <packageUri> <externalLocationUri>; a malformed URI throws
                // and yields exit code 2.
                var externalLocationUri = new Uri(args[2]);
                var packageUri = new Uri(args[1]);
                var options = new AddPackageOptions
                {
                    ExternalLocationUri = externalLocationUri
                };

                await manager.AddPackageByUriAsync(packageUri, options);
                return 0;
            }

            if (command == "remove" && args.Length >= 2)
            {
                var packageName = args[1];

                // An empty user SID targets the current user; every matching package is removed,
                // and finding none still returns 0.
                IEnumerable<Package> packages = manager.FindPackagesForUser(string.Empty, packageName);
                foreach (var pkg in packages)
                {
                    await manager.RemovePackageAsync(pkg.Id.FullName);
                }

                return 0;
            }

            return 1;
        }
        catch
        {
            return 2;
        }
    }
}
