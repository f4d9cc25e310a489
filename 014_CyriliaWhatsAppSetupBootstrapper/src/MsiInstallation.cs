/*
 * Builds the msiexec command line for a package, choosing between a plain install and a full
 * repair. It reads the ProductCode property from the package's own database through msi.dll and
 * asks Windows Installer for that product's state on this machine. Reinstall properties are added
 * only when the product is already installed. A nonzero return from any database call, or an
 * unrecognised state, is raised as an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Cyrilia.WhatsApp.SetupBootstrapper;

internal static class MsiInstallation {
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string path, nint persist, out uint database);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(uint view, uint record);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(uint view, out uint record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint capacity);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string? productCode);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(uint handle);

    public static string CreateArguments(string msiPath, string installRoot) {
        string productCode;
        productCode = ReadProductCode(msiPath);
        return CreateArguments(msiPath, installRoot, ShouldRepair(MsiQueryProductState(productCode)));
    }

    internal static string CreateArguments(string msiPath, string installRoot, bool repair) {
        string arguments = $"/i \"{msiPath}\" /passive /norestart WIXUI_EXITDIALOGOPTIONALCHECKBOX=0 " +
            $"VELOPACK_INSTALLDIR=\"{installRoot}\"";
        // REINSTALL=ALL with REINSTALLMODE=amus forces every file to be rewritten, and rewrites
        // machine and user registry data and shortcuts.
        return repair ? arguments + " REINSTALL=ALL REINSTALLMODE=amus" : arguments;
    }

        /// <summary>
        /// 5 means installed, so the install becomes a repair. -1 (unknown), 1 (advertised) and 2
        /// (absent) lead to a normal install. Anything else aborts.
        /// </summary>
        internal static bool ShouldRepair(int state) => state switch {
            5 => true,
            -1 or 1 or 2 => false,
            _ => throw new InvalidOperationException(
                $"Windows Installer could not determine the target product state (code {state}).")
        };
        internal static string ReadProductCode(string msiPath) {
        uint database = 0;
        uint view = 0;
        uint record = 0;
        try {
            Check(MsiOpenDatabase(msiPath, 0, out database));
            Check(MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` " + "WHERE `Property` = 'ProductCode'", out view));
            Check(MsiViewExecute(view, 0));
            Check(MsiViewFetch(view, out record));
            // A braced GUID is 38 characters, so 39 leaves room for the terminator. The capacity
            // is passed in and overwritten with the length, and a longer value makes the call fail
            // and Check throw.
            var value = new StringBuilder(39);
            uint capacity = (uint)value.Capacity;
            Check(MsiRecordGetString(record, 1, value, ref capacity));
            if (!Guid.TryParseExact(value.ToString(), "B", out var productCode))
                throw new InvalidOperationException("The MSI product identity is invalid.");
            // Re-emitting the parsed GUID gives the upper-case braced form whatever casing the
            // package stored.
            return productCode.ToString("B").ToUpperInvariant();
        } finally {
            // Handles are closed in reverse order of opening; zero means that handle was never
            // obtained.
            if (record != 0) MsiCloseHandle(record);
            if (view != 0) MsiCloseHandle(view);
            if (database != 0) MsiCloseHandle(database);
        }
    }

    private static void Check(uint result) {
        if (result != 0)
            throw new InvalidOperationException(
                $"Unable to read the MSI product identity (Windows Installer code {result}).");
    }
}
