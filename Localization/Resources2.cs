namespace Localization {
    using System.Drawing;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// The tray icons and the CA certificate, embedded from the resources folder.
    /// </summary>
    internal static class Resources2
    {
        internal static Icon shield
        {
            get { return new Icon(Open("shield.ico")); }
        }

        internal static Icon shield2
        {
            get { return new Icon(Open("shield2.ico")); }
        }

        internal static byte[] TorlevikShieldCA
        {
            get
            {
                using (Stream stream = Open("TorlevikShieldCA.cer"))
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    return copy.ToArray();
                }
            }
        }

        private static Stream Open(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }
    }
}
