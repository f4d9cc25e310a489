/*
 * Stops the worker, runs the file install, then runs product preparation only when that install
 * succeeded; any other exit code from either step becomes an exception.
 */
using System;

namespace Cyrilia.WhatsApp.SetupBootstrapper;

internal static class InstallationWorkflow {
    public static void Run(Action stopWorker, Func<int> installFiles, Func<int> prepareProduct) {
        stopWorker();
        int fileExit = installFiles();
        switch (fileExit) {
            case 0:
            // 1641 and 3010 mean success with a restart started or required.
            case 1641:
            case 3010:
                int productExit = prepareProduct();
                if (productExit != 0)
                    throw new InvalidOperationException(
                        $"Product/Worker installation failed with exit code {productExit}.");

                break;

            default:
                throw new InvalidOperationException(
                    $"MSI installation failed with exit code {fileExit}.");
        }
    }
}
