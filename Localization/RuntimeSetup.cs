namespace Localization {
    using System.Windows.Forms;

    internal static class RuntimeSetup
    {
        /// <summary>
        /// Must run before the first window is created.
        /// </summary>
        internal static void Configure()
        {
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
