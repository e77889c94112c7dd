using System;
using System.Security.Cryptography.X509Certificates;

namespace EduroamConnect
{
    // ---------------------------------------------------------------- kök sertifikalar
    internal class CertSpec
    {
        public string Name { get; set; }
        public string Resource { get; set; }
        public string Thumbprint { get; set; }
    }

    internal static class Cfg
    {
        // The root(s) that the university's RADIUS server certificate chains to. PLACEHOLDER: the
        // real root could not be had; res/dralaro-root.cer is a self-signed stand-in, whose
        // thumbprint also stands in res/profile.xml.
        public static readonly CertSpec[] Certs =
        {
            new CertSpec { Name = "dralaro.edu.tr kök sertifikası", Resource = "dralaro-root.cer", Thumbprint = "902A44E97F513E510924ED1168ED7C8995CA5FEF" },
        };
    }

    internal static class Certs
    {
        public static bool Installed(CertSpec c)
        {
            return InStore(c, StoreLocation.LocalMachine) || InStore(c, StoreLocation.CurrentUser);
        }

        // Throws without the right to write the machine's store.
        public static void AddMissingToMachine()
        {
            foreach (CertSpec c in Cfg.Certs)
                if (!InStore(c, StoreLocation.LocalMachine)) Add(c, StoreLocation.LocalMachine);
        }

        public static string Ensure(CertSpec c, bool admin, Action<Action> ui)
        {
            if (Installed(c)) return "zaten kurulu.";
            if (admin)
            {
                Add(c, StoreLocation.LocalMachine);
                return "bilgisayarın kök sertifikalarına eklendi.";
            }
            // Windows asks the user before a root enters the user's store, so the add runs on the
            // UI thread; a refusal throws there.
            Exception error = null;
            ui(delegate
            {
                try { Add(c, StoreLocation.CurrentUser); }
                catch (Exception e) { error = e; }
            });
            if (error != null) throw new UserError(c.Name + " kurulamadı: " + error.Message);
            return "kullanıcı hesabınızın kök sertifikalarına eklendi.";
        }

        private static bool InStore(CertSpec c, StoreLocation where)
        {
            using (X509Store store = new X509Store(StoreName.Root, where))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, false).Count > 0;
            }
        }

        private static void Add(CertSpec c, StoreLocation where)
        {
            using (X509Store store = new X509Store(StoreName.Root, where))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(Res.Bytes(c.Resource)));
            }
            Log.Write("kok sertifika eklendi " + where + ": " + c.Resource);
        }
    }
}
