/*
 * Lists where an install comes from, including a no-network case.
 */
namespace TelleBex
{
    internal enum InstallFrom
    {
        NoNetwork,
        Unc,
        Web
    }
}
