// Stand-in for the Tftp.Net library: the switch for protocol trace lines (see README).
namespace Tftp.Net.Trace
{
    public static class TftpTrace
    {
        /// <summary>
        /// When true, every packet sent and received and every transfer's end are written to
        /// System.Diagnostics.Trace.
        /// </summary>
        public static bool Enabled { get; set; }

        internal static void Write(string text)
        {
            if (Enabled)
                System.Diagnostics.Trace.WriteLine("[TFTP] " + text);
        }
    }
}
