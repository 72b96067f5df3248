/*
 * Asks the user to confirm a support session, then unpacks an embedded RustDesk client, its
 * configuration and its text files from the assembly's manifest resources into a per-user folder
 * and starts the client. The client binary is extracted only when it is absent, but its SHA-256 is
 * checked on every run before the other files are copied. A failed check or any other exception
 * ends in an error dialog rather than a crash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class SeldanoRustDeskLauncher
{
    private const string ClientResource = "rustdesk-1.5.0-x86_64.exe";
    /// <summary>
    /// Lowercase hex with no separators, which is the form VerifyClient builds; the comparison is
    /// ordinal, so case matters.
    /// </summary>
    private const string ClientSha256 = "8555777215510d83d2d61c9dc984e4fcc838bd7e79f9d18a42585431f5e8bb47";
    private const string ClientFile = "rustdesk-1.5.0-x86_64.exe";

    [STAThread]
    private static void Main()
    {
        DialogResult answer = MessageBox.Show(
            "Start RustDesk voor een supportsessie die u met Seldano hebt afgesproken?\n\nDe verbinding start pas nadat u de inkomende sessie zelf bevestigt. Er wordt geen permanente toegang ingesteld.",
            "Seldano Support",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information
        );

        // Any answer other than Yes exits before anything is written to disk.
        if (answer != DialogResult.Yes)
        {
            return;
        }

        try
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string supportDir = Path.Combine(localAppData, "Seldano", "RustDeskSupport");
            string profileDir = Path.Combine(supportDir, "profile");
            string configDir = Path.Combine(profileDir, "RustDesk", "config");
            // CreateDirectory also creates the missing parent folders and does nothing if they
            // already exist.
            Directory.CreateDirectory(configDir);

            string executable = Path.Combine(supportDir, ClientFile);
            // An existing executable is reused. A stale or altered copy therefore fails the hash
            // check on every run until the folder is deleted, which is what the error message
            // suggests.
            if (!File.Exists(executable))
            {
                CopyResource(ClientResource, executable);
            }
            VerifyClient(executable);
            // These files are overwritten on every run, so local edits to them do not persist.
            CopyResource("RustDesk2.toml", Path.Combine(configDir, "RustDesk2.toml"));
            CopyResource("LICENCE", Path.Combine(supportDir, "LICENCE"));
            CopyResource("README-NL.txt", Path.Combine(supportDir, "README-NL.txt"));

            // Point %APPDATA% at the private profile so the client uses the bundled configuration.
            Environment.SetEnvironmentVariable("APPDATA", profileDir, EnvironmentVariableTarget.Process);

            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = executable;
            start.WorkingDirectory = supportDir;
            start.UseShellExecute = true;
            // Main returns without waiting for the client to exit.
            Process.Start(start);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "RustDesk kon niet worden gestart. Verwijder eventueel de map %LOCALAPPDATA%\\Seldano\\RustDeskSupport en probeer opnieuw.\n\n" + ex.Message,
                "Seldano Support",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }
    }

    private static void CopyResource(string name, string destination)
    {
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (input == null)
            {
                // GetManifestResourceStream returns null for an unknown resource name, so the null
                // is turned into an exception that Main reports.
                throw new InvalidOperationException("Pakketbestand ontbreekt: " + name);
            }
            // FileMode.Create truncates an existing file, and FileShare.None makes the copy fail
            // if the file is open elsewhere.
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
            }
        }
    }

    private static void VerifyClient(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream input = File.OpenRead(path))
        {
            // BitConverter yields "AB-CD-…" text; removing the dashes and lowercasing it gives the
            // form of ClientSha256.
            string actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            if (!string.Equals(actual, ClientSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("De RustDesk-client is beschadigd of gewijzigd (SHA-256 komt niet overeen).");
            }
        }
    }
}
