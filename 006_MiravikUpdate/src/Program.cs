/*
 * Entry point of the updater: it reads the product name and the --silentWhenNoUpdate switch from
 * the arguments and allows one running instance per install directory and user through a named
 * mutex. It then builds the update window. In silent mode the window is disposed without being
 * shown when it reports neither an update nor a check error.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Miravik.Update.Update;
using System.Security.Principal;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Threading;

namespace Miravik.Update
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool silentWhenNoUpdate = args.Any(arg => string.Equals(arg, "--silentWhenNoUpdate", StringComparison.OrdinalIgnoreCase));
            // The first argument not starting with "--" names the product, defaulting to 易造价; if
            // MelraTec.vsto is present, PreferredProduct overrides it with 易造价.
            string projectName = args.FirstOrDefault(arg => !string.IsNullOrWhiteSpace(arg) && !arg.StartsWith("--")) ?? "易造价";
            string installDirectory = AppDomain.CurrentDomain.BaseDirectory;
            projectName = UpdateInstancePolicy.PreferredProduct(projectName, File.Exists(Path.Combine(installDirectory, "MelraTec.vsto")));
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            using (Mutex mutex = UpdateInstancePolicy.TryAcquire(UpdateInstancePolicy.MutexName(installDirectory, Type.GetType("Mono.Runtime") == null ? identity.User.Value : identity.Name)))
            {
                // Another instance holds the mutex, so this one exits without showing anything.
                if (mutex == null)
                    return;

                try
                {
                    RunUpdate(projectName, silentWhenNoUpdate);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private static void RunUpdate(string projectName, bool silentWhenNoUpdate)
        {
            Console.WriteLine("传入的项目名称为：" + projectName);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Update.SoftwareUpdatePage.SoftwareUpdatePage form = new Update.SoftwareUpdatePage.SoftwareUpdatePage(projectName);
            // Both flags are read before the form is run, so in silent mode the window appears
            // only when there is an update or an error to report.
            if (silentWhenNoUpdate && !form.HasUpdate && !form.HasUpdateCheckError)
            {
                form.Dispose();
                return;
            }
            Application.Run(form);
        }
    }

    internal static class UpdateInstancePolicy
    {
        internal static string PreferredProduct(string requestedProduct, bool costInstalled)
        {
            return costInstalled ? "易造价" : requestedProduct;
        }

        internal static string MutexName(string installDirectory, string userIdentity)
        {
            // The path is made absolute, stripped of a trailing separator and upper-cased, so
            // different spellings of one directory hash alike. The SHA-256 hex keeps path
            // characters out of the name, and the Local\ prefix scopes the mutex to the session.
            string material = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant() + "|" + userIdentity;
            using (SHA256 sha256 = SHA256.Create())
                return "Local\\Miravik.OfficeUpdate." + BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "");
        }

        internal static Mutex TryAcquire(string name)
        {
            Mutex mutex = new Mutex(false, name);
            try
            {
                try
                {
                    // WaitOne(0) does not block; an abandoned mutex still counts as acquired,
                    // because the calling thread then owns it.
                    if (mutex.WaitOne(0))
                        return mutex;
                }
                catch (AbandonedMutexException)
                {
                    return mutex;
                }
                // Not acquired: the handle is disposed and null tells Main that another instance
                // is running.
                mutex.Dispose();
                return null;
            }
            catch
            {
                mutex.Dispose();
                throw;
            }
        }
    }
}
